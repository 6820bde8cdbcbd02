/*
 * Declares the marker attribute C# recognizes on types meant only for use inside their own
 * assembly.
 */
namespace Microsoft.CodeAnalysis
{
    [System.AttributeUsage(
        System.AttributeTargets.Class | System.AttributeTargets.Struct | System.AttributeTargets.Delegate | System.AttributeTargets.Enum | System.AttributeTargets.Interface,
        AllowMultiple = false, Inherited = false)]
    internal sealed class EmbeddedAttribute : System.Attribute
    {
        public EmbeddedAttribute() { }
    }
}
