using System;

namespace Meltavex.Database.Management
{
    /// <summary>
    /// One row of the maintenance operation history. EndUtc and Succeeded stay null while the
    /// operation runs or when it never finished.
    /// </summary>
    [Serializable]
    public class MaintenanceOperation
    {
        public MaintenanceOperation(int operationID, DateTime startUtc, DateTime? endUtc, string operation, bool? succeeded)
        {
            OperationID = operationID;
            StartUtc = startUtc;
            EndUtc = endUtc;
            Operation = operation;
            Succeeded = succeeded;
        }

        public int OperationID { get; }
        public DateTime StartUtc { get; }
        public DateTime? EndUtc { get; }
        public string Operation { get; }
        public bool? Succeeded { get; }
    }
}
