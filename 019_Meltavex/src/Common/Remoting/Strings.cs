namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// Texts shown by this namespace (the ClickOnce download question of Deployment).
  /// </summary>
  internal static class Strings
  {
    /// <summary>
    /// Question asked before an optional ClickOnce group is downloaded; {0} is the group name.
    /// </summary>
    internal static string R_Deployment0001
    {
      get { return "The optional component \"{0}\" has not been downloaded yet. Do you want to download it now?"; }
    }

    /// <summary>
    /// Caption of that question.
    /// </summary>
    internal static string R_Deployment0002
    {
      get { return "Download optional component"; }
    }
  }
}
