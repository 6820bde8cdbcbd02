/*
 * Declares a lookup that loads a PermissionSet by its name.
 */
namespace Meltavex.Security
{
    public interface IPermissionSetLoader
    {
        PermissionSet LoadPermissionSet(string name);
    }
}
