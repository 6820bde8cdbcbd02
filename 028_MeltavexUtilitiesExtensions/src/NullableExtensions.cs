/*
 * Treats a nullable bool as true only when it has a value and that value is true.
 */
namespace Meltavex.Utilities.Extensions
{
    public static class NullableExtensions
    {
        public static bool IsTrue(this bool? value)
        {
            return value.HasValue && value.Value;
        }

        public static bool IsNullOrFalse(this bool? value)
        {
            // Null counts as false here, the exact opposite of IsTrue.
            return (!value.HasValue || value == false);
        }
    }
}
