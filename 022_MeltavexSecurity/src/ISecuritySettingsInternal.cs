/*
 * Adds typed setting lookup by name plus read-only encryption, password storage format and MFA
 * values.
 */
namespace Meltavex.Security
{
    public interface ISecuritySettingsInternal : ISecuritySettings
    {
        T GetSecuritySetting<T>(string settingName);
        string EncryptionKey { get; }
        string EncryptionIV { get; }
        int PasswordStorageFormat { get; }

        int MfaState { get; }
    }
}
