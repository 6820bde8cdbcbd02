/*
 * Permission categories a tool can carry: none, cardio or orthopedic.
 */
namespace Meltavex.Common.Configuration
{
    public enum PermissionType : int
    {
        None = 0,
        Cardio = 1,
        Orthopedic = 2
    }
}
