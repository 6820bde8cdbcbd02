namespace Meltavex.Security
{
	/// <summary>
	/// The available autologin states
	/// </summary>
	/// <remarks>
	/// If a web client sends the autologin request, and the security
	/// setting is EnabledByMachines, the web client's IP address will be
	/// compared against the autologon machines, and autologin will only
	/// be enabled for them.  For other autologin clients (such as the
	/// video console), when autologin is set to EnabledByMachines, the
	/// machines are compared against the registered autologin machine
	/// names.
	/// </remarks>
        [System.Runtime.Serialization.DataContractAttribute()]
    	public enum AutoLoginStates
	{
                /// <summary>
                /// Autologin is enabled.
                /// </summary>
		[System.Runtime.Serialization.EnumMember()]
		Enabled,
                /// <summary>
                /// Autologin is disabled.
                /// </summary>
		[System.Runtime.Serialization.EnumMember()]
		Disabled,
                /// <summary>
                /// Autologin is enabled only for the machines configured for autologin
                /// </summary>
		[System.Runtime.Serialization.EnumMember()]
		EnabledByMachine,
		[System.Runtime.Serialization.EnumMember()]
		UserBased,
	}
}
