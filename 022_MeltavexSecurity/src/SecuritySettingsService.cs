/*
 * Exposes password rules, site and authenticating-system identifiers, pre-authorization details,
 * auto-login state, tenant filtering and single sign-on client configuration through a remotable
 * object. It is backed by the static source from SecuritySettingsProvider.Current. Every getter
 * forwards with no authorization call, and only the auto-login setter asks the current
 * authorization provider for the ManageUsers permission before forwarding.
 */
namespace Meltavex.Security {

    using System;
    using Meltavex.Security.Extensions;

    public class SecuritySettingsService : MarshalByRefObject, ISecuritySettings {

        /// <summary>
        /// Assigned once at type initialization and shared by all instances.
        /// </summary>
        private static ISecuritySettings _SecuritySettings = SecuritySettingsProvider.Current;

        int ISecuritySettings.GetMinimumPasswordLength() {
            return _SecuritySettings.GetMinimumPasswordLength();
        }

        int ISecuritySettings.GetMaximumPasswordLength() {
            return _SecuritySettings.GetMaximumPasswordLength();
        }

        String ISecuritySettings.GetPasswordStrengthRegularExpression() {
            return _SecuritySettings.GetPasswordStrengthRegularExpression();
        }

        String ISecuritySettings.GetPasswordRequirementsDescription() {
            return _SecuritySettings.GetPasswordRequirementsDescription();
        }

        String ISecuritySettings.GetSiteCode() {
            return _SecuritySettings.GetSiteCode();
        }

        Guid ISecuritySettings.GetAuthenticatingSystemID() {
            return _SecuritySettings.GetAuthenticatingSystemID();
        }

        PreAuthorizationInfo ISecuritySettings.GetPreAuthorizationInfo(string userOrMachineName, bool isMachine) {
            return _SecuritySettings.GetPreAuthorizationInfo(userOrMachineName, isMachine);
        }
        AutoLoginStates ISecuritySettings.GetAutoLoginState() {
            return _SecuritySettings.GetAutoLoginState();
        }
        void ISecuritySettings.SetAutoLoginState(AutoLoginStates state) {
            // The permission check comes before the write, so the stored auto-login state is
            // untouched if the check throws.
            AuthorizationProvider.Current.AuthorizeAppPermission<Permission>(Permission.ManageUsers);
            _SecuritySettings.SetAutoLoginState(state);
        }

        /// <summary>
        /// This property and GetApplyTenantFilter below each forward separately to the same source.
        /// </summary>
        bool ISecuritySettings.ApplyTenantFilter => _SecuritySettings.ApplyTenantFilter;

        bool ISecuritySettings.GetApplyTenantFilter() {
            return _SecuritySettings.GetApplyTenantFilter();
        }

        SSOClientConfig[] ISecuritySettings.GetSSOConfigurations() {
            return _SecuritySettings.GetSSOConfigurations();
        }
    }
}
