using System;

namespace Meltavex.Database.Management
{
    /// <summary>
    /// Restricts the maintenance operation history; a value left null does not restrict it.
    /// </summary>
    [Serializable]
    public class OperationFilter
    {
        public int? OperationID { get; set; }
        public string Operation { get; set; }
        public DateTime? StartBeginUTC { get; set; }
        public DateTime? StartEndUTC { get; set; }
        public bool? Success { get; set; }
    }
}
