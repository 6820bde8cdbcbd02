/*
 * Removes the newest installed Erlang. It stops the epmd and erl processes, runs that version's
 * uninstaller with /S and waits for the uninstaller process to exit. If the root folder still
 * exists afterwards, it deletes that folder. A failure while running the uninstaller is only
 * reported and not rethrown, so folder removal is still attempted.
 */
using RabbitMQ.InstallationSupport.Commands;
using RabbitMQ.InstallationSupport.Shell;
using System;
using System.Linq;

namespace RabbitMQ.InstallationSupport.Scenarios
{
    public class UninstallErlangScenario : IScenario
    {
        private readonly string _erlangSilentUninstallerProcessName = "Un_A";
        private readonly TimeSpan _processTimeout = TimeSpan.FromSeconds(60);
        SoftwareType IScenario.SoftwareType => SoftwareType.Erlang;

        void IScenario.Run()
        {
            var shell = Current.Shell;

            shell.Report("Uninstall Erlang");

            // Version is a reference type, so Max over an empty sequence yields null, and the
            // check below turns that into an early return.
            var installedErlangVersion = Current.VersionManager.GetInstalledErlangVersions()
                .Max();

            if (installedErlangVersion is null)
            {
                shell.Report("Erlang is not found.");
                return;
            }

            try
            {
                shell.KillProcessByName("epmd");
                shell.KillProcessByName("erl");

                var erlangUninstallerCommand = new ErlangUninstallerCommand(installedErlangVersion);
                // Run throws when the executable is missing or the exit code is nonzero, and
                // either case lands in the catch below.
                shell.Run(erlangUninstallerCommand, "/S");
                shell.Report("Await Erlang uninstaller to finish");
                // Waits up to 60 seconds for each process with that name, one after another. If no
                // such process is running it returns at once.
                Current.Shell.WaitForProcessToFinishByName(_erlangSilentUninstallerProcessName, _processTimeout);
            }
            catch (Exception ex)
            {
                shell.Report("Unable to run Erlang uninstaller, skipping uninstaller running step. " + ex.Message);
            }

            // The folder depends on the version: major 25 and later use the shared Erlang OTP
            // folder, and older majors use their own erl-<version> folder.
            var erlangRootFolder = Current.FileSystem.GetErlangRootFolder(installedErlangVersion);
            if (Current.FileSystem.DirectoryExists(erlangRootFolder))
            {
                Current.Logger.Warning("Not all files of the previous version have been deleted from Erlang folder.");

                Current.Shell.Report("Deleting existing Erlang root folder...");

                //The main reasons of directory removal failure are the following processes are still occupying it even after uninstaller is finished.
                Current.Shell.KillProcessByName("erl");
                // The processes are killed again here because the uninstaller may have been
                // skipped or may have left them running.
                Current.Shell.KillProcessByName("epmd");

                // This recursive delete is outside the try, so any IO or access exception ends the
                // scenario with that exception.
                Current.FileSystem.DeleteDirectory(erlangRootFolder, recursive: true);
            }
        }
    }
}
