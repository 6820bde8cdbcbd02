/*
 * Enumerations for the instrumentation service names, error severity levels and the kinds of
 * record a reference can point to; ReferenceType members carry EnumMember for data contract
 * serialization.
 */
using System.Runtime.Serialization;

namespace Meltavex.Instrumentation
{
    // -------------------------------------------------------------------------
    public enum ServiceNames
    {
        /// <summary>
        /// Members take implicit values 0 to 4 in declaration order, so reordering them changes
        /// their numeric values.
        /// </summary>
        AuditService,
        EventService,
        StatisticService,
        DiagnosticService,
        ServiceManagerService,
    }
    // -------------------------------------------------------------------------

    // -------------------------------------------------------------------------
    public enum ErrorSeverity
    {
        Critical = 1,
        Severe = 3,
        Medium = 4,
        /// <summary>
        /// Warning shares the value 4 with Medium, and Minor and Low below share 5, so each pair
        /// compares equal and cannot be told apart once held as a number.
        /// </summary>
        Warning = 4,
        Minor = 5,
        Low = 5,
    }
    // -------------------------------------------------------------------------

    // -------------------------------------------------------------------------
    public enum ReferenceType
    {
        [EnumMember]
        PacsPatient,
        [EnumMember]
        RisPatient,
        [EnumMember]
        Physician,
        [EnumMember]
        Study,
        [EnumMember]
        Order,
        [EnumMember]
        Procedure,
        [EnumMember]
        Report,
        [EnumMember]
        Fax,
        [EnumMember]
        BillingAccountStatement
    }
    // -------------------------------------------------------------------------
}
