using System;
using System.Deployment.Application;
using System.Windows.Forms;

namespace Meltavex.Common.Remoting
{
  /// <summary>
  /// Provides utility methods for working with .NET's application deployment model.
  /// </summary>
  public class Deployment
  {
    /// <summary>
    /// Use this to detirmine the server/hostname and port the application was launched with via .NET's application deployment model
    /// </summary>
    /// <param name="sourceName"></param>
    /// <param name="hostAddress">The server component of the ClickOnce .application URI, such as "http://demo:1/service" </param>
    /// <param name="port">The port component of the ClickOnce .application URI, such as "http://demo:1/service"</param>
    /// <returns>True or false, based on if a value was found for hostAddress and port</returns>
    public static bool DetectHostInfo(out string sourceName, out string hostAddress, out ushort port)
    {
      // Mono's System.Deployment is empty (no ClickOnce there): ApplicationDeployment is only touched in a separate method.
      if (Type.GetType("Mono.Runtime") != null)
      {
        // Every output is cleared before returning false, as the out parameters require.
        sourceName = hostAddress = null;
        port = 0;
        return false;
      }
      return DetectClickOnceHostInfo(out sourceName, out hostAddress, out port);
    }

    private static bool DetectClickOnceHostInfo(out string sourceName, out string hostAddress, out ushort port)
    {
      bool found = false;

      sourceName = null;
      hostAddress = null;
      port = 0;

      if (ApplicationDeployment.IsNetworkDeployed)
      {
        Uri uri = ApplicationDeployment.CurrentDeployment.UpdateLocation;

        if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        {
          // The uri is something like http://demo:1/demo2/demo3/app.application
          // We want to take just the part before app.application (normally getLeftPart will include the app.application part too)
          var rawAddress = uri.GetLeftPart(UriPartial.Path);
          // The following chain of commands will remove the app.application at the end which could be of any name
          rawAddress = rawAddress.Substring(0, rawAddress.ToLower().LastIndexOf('/'));
          rawAddress = rawAddress.Substring(0, rawAddress.ToLower().LastIndexOf('/'));
          hostAddress = rawAddress.Substring(0, rawAddress.ToLower().LastIndexOf('/')) + "/services";

          // Now find the port
          port = (ushort)uri.Port;
          found = true;
        }
        else if (uri.Scheme == Uri.UriSchemeFile && uri.IsUnc)
        {
          // For a UNC share, only the host is used, and the port is fixed at 4000.
          hostAddress = uri.Host;

          port = 4000;
          found = true;
        }

        if (found)
        {
          // Only set on success; in both cases it is the host of the update location.
          sourceName = uri.Host;
        }
      }

      return found;
    }


    /// <summary>
    /// Delegate type matching the signature of DownloadClickOnceGroup.
    /// </summary>
    /// <param name="groupName">Name of the ClickOnce download group</param>
    /// <param name="required">True/False.  Whether or not the group is required</param>
    public delegate bool DownloadClickOncegroupDelegate(string groupName, bool required);

    /// <summary>
    /// Allow the caller to request that ClickOnce downloads the specified feature group in the background.
    /// </summary>
    /// <param name="groupName">Name of the download group to request</param>
    /// <param name="required">True or False, indicating if the ClickOnce group is requried.  If false, the user is asked before downloading and a failed download results in an Exception getting thrown.</param>
    /// <returns>True or False, indicating if a download was actually performed or not</returns>
    public static bool DownloadClickOnceGroup(string groupName, bool required)
    {
      bool downloaded = false;
      // Required groups download without asking. Optional groups download only after the user
      // answers Yes.
      bool ignoreRequired = required;
      if (ApplicationDeployment.IsNetworkDeployed)
      {
        ApplicationDeployment deploy = ApplicationDeployment.CurrentDeployment;

        try
        {
          if (!deploy.IsFileGroupDownloaded(groupName))
          {
            if (!required)
            {
              // A temporary topmost owner form keeps the question in front of other windows.
              using (var f = new Form())
              {
                f.TopMost = true;
              ignoreRequired = DialogResult.Yes == MessageBox.Show(f, String.Format(Strings.R_Deployment0001, groupName), Strings.R_Deployment0002, MessageBoxButtons.YesNo);
              }
            }
            if (ignoreRequired)
            {
              deploy.DownloadFileGroup(groupName);
              downloaded = true;
            }
          }
        }
        catch (DeploymentException de)
        {
          // Deployment failures are swallowed for required groups and rethrown for optional ones.
          // After a rethrow, the base group below is not attempted.
          if (!required)
          {
            throw de;
          }
        }
        // A name like "Reports-Extra" also pulls in "Reports" as required. The cut stops at the
        // first dash, so the recursion goes only one level deep. The result is true if either
        // download ran.
        int indexOfDash = groupName.IndexOf('-');
        if (indexOfDash > -1)
        {
          groupName = groupName.Substring(0, indexOfDash);
          downloaded = DownloadClickOnceGroup(groupName, true) || downloaded;
        }
      }
      return downloaded;
    }
  }
}
