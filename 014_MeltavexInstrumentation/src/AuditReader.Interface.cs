/*
 * Reads audit records by filter or by reference ID, and lists applications per product.
 */
using System;

namespace Meltavex.Instrumentation
{
    public interface IAuditReader : IItemReader<AuditInfo, AuditInfoFilter>
    {
        string[] GetApplications(string productName);
        AuditInfo[] GetByReferenceID(Int64 referenceID);
    }
}
