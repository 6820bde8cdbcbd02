using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Meltavex.Instrumentation;
using Meltavex.Remote.Client;
using Meltavex.SiteManagement.PreAuthorizedSetup;
using Meltavex.Stubs.Telbevex;
using Meltavex.Tests.Remoting;
using Microsoft.Win32;
using Serilog;
using Xunit;

namespace Meltavex.Tests.Programs
{
    /// <summary> TELBEVEX, the vendor's activation server: stubs/Telbevex (Telbevex.exe) started on a free port. </summary>
    public sealed class TelbevexServer : IDisposable
    {
        public readonly int Port = WcfHost.FreePort();
        readonly Process _process;

        public TelbevexServer()
        {
            _process = WizardTests.Start(new Uri(typeof(RefusingInstallationStore).Assembly.CodeBase).LocalPath, Port.ToString());
            var started = _process.StandardOutput.ReadLineAsync();
            if (!started.Wait(30000) || started.Result?.StartsWith("TELBEVEX stand-in at") != true)
            {
                Dispose();
                throw new InvalidOperationException("Telbevex.exe did not start: " + (started.IsCompleted ? started.Result : null));
            }
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            if (!_process.WaitForExit(5000))
                _process.Kill();
        }
    }

    // The wizard's forms are run in this process under the test run's X display (xvfb-run), one GUI thread per test.
    public class WizardTests : IClassFixture<TelbevexServer>
    {
        readonly TelbevexServer _telbevex;
        static readonly string WizardFolder = Path.GetDirectoryName(typeof(FormStep1).Assembly.Location);

        public WizardTests(TelbevexServer telbevex) { _telbevex = telbevex; }

        /// <summary> Starts a program (under mono here) with redirected standard input and output. </summary>
        public static Process Start(string exe, string arguments)
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            return Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
        }

        static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        /// <summary> Clicks a button from the form's message loop (a click may open a modal dialog). </summary>
        static void Click(Form form, string button) => form.BeginInvoke((Action)(() => ((Button)Find(form, button)).PerformClick()));

        /// <summary>
        /// Runs `start` (which opens the wizard's message loop) on a GUI thread; every 200 ms `step` gets the open forms there and
        /// returns true once it has closed the wizard. Logging, the remoting client and what the wizard writes under HKLM\Software\Meltavex
        /// are put back after it.
        /// </summary>
        static void RunForms(Action start, Func<Form[], bool> step)
        {
            var (logging, logger) = (Logging.Default, Log.Logger);
            Exception error = null;
            bool done = false;
            EventHandler idle = null;
            idle = (s, e) =>
            {
                Application.Idle -= idle;
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s2, e2) =>
                {
                    try
                    {
                        if (!done && step(Application.OpenForms.Cast<Form>().ToArray()))
                        {
                            done = true;
                            timer.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        error = error ?? ex;
                        done = true;
                        timer.Stop();
                        Application.Exit();
                    }
                };
                timer.Start();
            };
            Application.Idle += idle;
            // Registry handles to Software\Meltavex are not closed here: on Mono, closing one handle of a key closes every handle of
            // it, such as the one CompanySettings keeps for the process.
            var meltavex = Registry.LocalMachine.CreateSubKey(@"Software\Meltavex");
            string[] before = meltavex.GetValueNames().Concat(meltavex.GetSubKeyNames()).ToArray();
            var thread = new Thread(() => start()) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            try
            {
                thread.Start();
                Assert.True(thread.Join(60000), "the wizard did not close");
                if (error != null)
                    throw new Exception("wizard step failed", error);
            }
            finally
            {
                Application.Idle -= idle;
                RemotingHelper.Current.Close(); // Program.Main turned on the WCF client
                Log.CloseAndFlush();
                (Logging.Default, Log.Logger) = (logging, logger);
                File.Delete(Path.Combine(WizardFolder, "PreAuthorizedSetup.log.txt"));
                var telbevex = meltavex.OpenSubKey("TELBEVEX", true);
                telbevex?.DeleteValue("Address Hint", false);
                telbevex?.DeleteValue("Port Hint", false);
                foreach (var value in meltavex.GetValueNames().Except(before, StringComparer.OrdinalIgnoreCase))
                    meltavex.DeleteValue(value);
                foreach (var key in meltavex.GetSubKeyNames().Except(before, StringComparer.OrdinalIgnoreCase))
                    meltavex.DeleteSubKeyTree(key);
            }
        }

        /// <summary> Runs the wizard's Program.Main (034) with the arguments. </summary>
        static void RunWizard(string[] args, Func<Form[], bool> step)
        {
            RunForms(() => typeof(FormStep1).Assembly.EntryPoint.Invoke(null, new object[] { args }), step);
        }

        // With no arguments the options come from Options.xml beside the program (TELBEVEX address and port, free space);
        // the drive list shows this machine's drives; Next with no key asks TELBEVEX to authorize the machine, and the stand-in's
        // refusal (InvalidPasswordException across WCF) is shown by FormError as the code words it.
        [Fact]
        public void NextWithoutKeyShowsTheRefusalOfTelbevex()
        {
            string optionsFile = Path.Combine(WizardFolder, "Options.xml");
            File.WriteAllText(optionsFile, $"<Options><MinFreeSpaceBytes>1</MinFreeSpaceBytes><Address>127.0.0.1</Address><Port>{_telbevex.Port}</Port></Options>");
            string message = null, details = null, drives = null;
            try
            {
                RunWizard(new string[0], forms =>
                {
                    var error = forms.OfType<FormError>().SingleOrDefault();
                    var step1 = forms.OfType<FormStep1>().SingleOrDefault();
                    if (error != null)
                    {
                        (message, details) = (Find(error, "lblMessage").Text, Find(error, "txtDetails").Text);
                        Click(error, "btnOk");
                    }
                    else if (message != null)
                    {
                        step1.BeginInvoke((Action)step1.Close);
                        return true;
                    }
                    else if (step1 != null && Find(step1, "btnNext").Enabled && drives == null)
                    {
                        drives = Find(step1, "lblSelectedDrive_info").Text;
                        Click(step1, "btnNext");
                    }
                    return false;
                });
            }
            finally
            {
                File.Delete(optionsFile);
            }

            Assert.StartsWith("Free Space Available: ", drives);
            Assert.True("Installation Failed: Invalid activation key" == message, details);
            Assert.Contains(RefusingInstallationStore.Refusal, details);
        }

        // A key given on the command line (one line there: CommandLineParser refuses a token holding a line break) that is
        // framed and well-formed but not signed by the vendor is refused on load; the free-space rule then refuses this machine's drive for a minimum beyond it.
        [Fact]
        public void UnsignedKeyIsRefusedAndTooLittleFreeSpaceBlocksNext()
        {
            string lut = "<InstallationLUT><ActivationKey>K-1</ActivationKey><SiteCode>NR-TEST</SiteCode><ProductName>ImageShare Client</ProductName></InstallationLUT>";
            string key = "---BEGIN ACTIVATION KEY--- " + Convert.ToBase64String(Encoding.UTF8.GetBytes(lut)) + " ---END ACTIVATION KEY---";
            string message = null, spaceError = null;
            RunWizard(new[] { "--key=" + key, "--storage", long.MaxValue.ToString() }, forms =>
            {
                var error = forms.OfType<FormError>().SingleOrDefault();
                var step1 = forms.OfType<FormStep1>().SingleOrDefault();
                if (error != null)
                {
                    message = Find(error, "lblMessage").Text;
                    Click(error, "btnOk");
                }
                else if (step1 != null && message != null && Find(step1, "lblFreeSpaceError").Visible)
                {
                    spaceError = Find(step1, "lblFreeSpaceError").Text;
                    Assert.False(Find(step1, "btnNext").Enabled);
                    step1.BeginInvoke((Action)step1.Close);
                    return true;
                }
                return false;
            });

            Assert.Equal("Failed to get installation information: Invalid activation key.\n\nUnable to extract a signature from the specified file.",
                message.Replace(Environment.NewLine, "\n"));
            Assert.StartsWith("Not enough space in ", spaceError);
        }

        // Behind the licence, so opened on its own: step 2 lists this machine's printers and saves the number of copies
        // (and a printer, where there is one) under HKLM\Software\Meltavex\Default Printer.
        [Fact]
        public void PrinterConfigurationShowsThePrintersAndSavesTheChoice()
        {
            string[] printers = null;
            (int copies, string name) saved = (0, null);
            RunForms(() =>
            {
                Application.Run(new FormPrinterConfiguration(null, new Options()));
                saved = (PreAuthorizedSetupSettings.PrinterNumberOfCopies, PreAuthorizedSetupSettings.DefaultPrinterName);
            }, forms =>
            {
                var step2 = forms.OfType<FormPrinterConfiguration>().Single();
                printers = ((ComboBox)Find(step2, "cmbPrinters")).Items.Cast<string>().ToArray();
                ((NumericUpDown)Find(step2, "numCopies")).Value = 3;
                Click(step2, "btnNext"); // saves, then ends the wizard
                return true;
            });

            Assert.Equal(PrinterSettings.InstalledPrinters.Cast<string>(), printers);
            Assert.Equal((3, printers.FirstOrDefault()), saved);
        }
    }

    public class ExtractorTests
    {
        static readonly string Extractor = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ExtractorTests).Assembly.CodeBase).LocalPath),
            "PreAuthorizedSetupExtractor.exe");

        // The extractor unpacks its embedded wizard beside itself, keeping a file that is already there, and starts
        // PreAuthorizedSetup.exe with its own arguments: the wizard's log shows the key it was given being read.
        [Fact]
        public void ExtractorUnpacksAndStartsTheWizardWithItsArguments()
        {
            string folder = Path.Combine(Path.GetTempPath(), "meltavex-extractor-" + Guid.NewGuid().ToString("N"));
            string unpacked = Path.Combine(folder, "PreAuthorizedSetup");
            string log = Path.Combine(unpacked, "PreAuthorizedSetup.log.txt");
            try
            {
                Directory.CreateDirectory(unpacked);
                File.WriteAllText(Path.Combine(unpacked, "CoreWCF.machine.config"), "kept");
                File.Copy(Extractor, Path.Combine(folder, "PreAuthorizedSetupExtractor.exe"));
                using (var extractor = WizardTests.Start(Path.Combine(folder, "PreAuthorizedSetupExtractor.exe"), "--key=not-a-key"))
                    Assert.True(extractor.WaitForExit(60000));

                Assert.True(File.Exists(Path.Combine(unpacked, "PreAuthorizedSetup.exe")));
                Assert.True(File.Exists(Path.Combine(unpacked, "Meltavex.dll")));
                Assert.Equal("kept", File.ReadAllText(Path.Combine(unpacked, "CoreWCF.machine.config")));
                var watch = Stopwatch.StartNew();
                while (!(File.Exists(log) && ReadShared(log).Contains("Invalid activation key format")) && watch.Elapsed < TimeSpan.FromSeconds(60))
                    Thread.Sleep(250);
                Assert.Contains("[ERR] Failed to get installation information: Invalid activation key format.", ReadShared(log));
            }
            finally
            {
                // The wizard it started waits on its error dialog: it is ended by its process id (found by its folder).
                foreach (var process in Directory.GetDirectories("/proc"))
                    if (int.TryParse(Path.GetFileName(process), out int id) && File.Exists(process + "/cmdline"))
                        try
                        {
                            if (File.ReadAllText(process + "/cmdline").Contains(unpacked))
                                Process.GetProcessById(id).Kill();
                        }
                        catch (Exception)
                        {
                            // the process ended meanwhile
                        }
                Thread.Sleep(500);
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        // Error path: when it cannot unpack (a file stands where its folder goes), it writes Setup.log.txt beside itself.
        [Fact]
        public void ExtractorWritesSetupLogWhenItCannotUnpack()
        {
            string folder = Path.Combine(Path.GetTempPath(), "meltavex-extractor-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "PreAuthorizedSetup"), "");
                File.Copy(Extractor, Path.Combine(folder, "PreAuthorizedSetupExtractor.exe"));
                using (var extractor = WizardTests.Start(Path.Combine(folder, "PreAuthorizedSetupExtractor.exe"), ""))
                    Assert.True(extractor.WaitForExit(60000));

                Assert.StartsWith("Setup failed to run. Error message: ", File.ReadAllText(Path.Combine(folder, "Setup.log.txt")));
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        static string ReadShared(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(stream).ReadToEnd();
        }
    }
}
