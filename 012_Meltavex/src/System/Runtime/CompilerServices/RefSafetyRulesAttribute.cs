/*
 * Declares the module-level attribute through which C# records the ref safety rules version that
 * applies; Version holds it.
 */
using System;

using AttributeTargets = System.AttributeTargets;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
