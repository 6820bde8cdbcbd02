/*
 * Starts a Windows Forms setup wizard whose settings come from the command line or from an
 * Options.xml file beside the executable. Main turns on file logging, resolves the options,
 * configures remoting, and then passes the options to the first form. When command-line arguments
 * parse, they take precedence over the file. Otherwise the file's values or the defaults are used.
 * Address and Port are copied into PreAuthorizedSetupSettings before any form runs.
 */
using CommandLine;
using Meltavex.Configuration;
using static Meltavex.Instrumentation.Logging;
using Meltavex.Remote.Client;
using Meltavex.Remote.Client.Wcf;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Meltavex.SiteManagement.PreAuthorizedSetup
{
    internal static partial class Program
    {
        const string optionsFilename = "Options.xml";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            EnableFileLogging();

            var options = ParseOptions(args);

            RemotingHelper.Current.UseWcf(false, true, false);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FormStep1(options));
        }

        private static Options GetCommandLineOptions(string[] args)
        {
            // With no arguments this returns null, so ParseOptions falls back to the file.
            if (args.Length == 0) return null;

            using (var parser = new Parser(with =>
            {
                with.CaseSensitive = false;
                with.HelpWriter = Console.Error;
            }))
            {
                // Stays null when parsing fails, so a bad command line falls back to the file
                // options after help text is written to standard error.
                Options options = null;
                parser.ParseArguments<Options>(args)
                    .WithParsed(o => options = o)
                    .WithNotParsed(o => options = null);

                return options;
            }
        }

        private static Options ParseOptions(string[] args)
        {
            Options commandLineOptions = GetCommandLineOptions(args);
            Options fileOptions = GetFileOptions();

            // The file was still read in this case; this only logs that its contents are ignored.
            if (commandLineOptions != null && fileOptions != null)
            {
                Default.Verbose("Command line arguments take precedence. Configuration file was found but will not be used.");
            }

            //command line values should have higher priority
            if (commandLineOptions == null)
            {
                // If the file is absent or fails to load, GetFileOptions returns a fresh Options,
                // so Address and Port keep their defaults, for example port 443.
                commandLineOptions = fileOptions ?? new Options();
            }

            //remoting infrastructure has to use these settings (before completion screen)
            PreAuthorizedSetupSettings.Address = commandLineOptions.Address;
            // This must happen before Application.Run, since the remoting layer reads these
            // settings.
            PreAuthorizedSetupSettings.Port = commandLineOptions.Port;

            return commandLineOptions;
        }

        private static Options GetFileOptions()
        {
            // The file is looked up next to the executing assembly, not in the current working
            // directory.
            var optionsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), optionsFilename);

            var options = new Options();
            //This method only logs a warning on exceptions since this is an optional setting file.
            if (File.Exists(optionsFilePath))
            {
                try
                {
                    using (var fileStream = new FileStream(optionsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        var xmlSerializer = new XmlSerializer(options.GetType());
                        options = (Options)xmlSerializer.Deserialize(fileStream);
                    }
                }
                catch (Exception ex)
                {
                    // Failures only log a warning, and options keeps its default instance, so a
                    // malformed file is treated like a missing one.
                    Default.Warning("Failed to deserialize " + optionsFilePath, ex);
                }
            }

            return options;
        }
    }

    /// <summary>
    /// One class serves both XmlSerializer, which maps elements by member name, and the
    /// command-line parser, which maps the short and long option names.
    /// </summary>
    [Serializable]
    public class Options
    {
        [XmlElement]
        [Option('k', "key", HelpText = "Pre-Authorized key.")]
        public string PreAuthorizedKey { get; set; }

        [XmlElement]
        [Option('s', "storage", HelpText = "Storage space required in bytes")]
        public long? MinFreeSpaceBytes { get; set; }

        [XmlElement]
        [Option('w', "wcf", Default = false, HelpText = "True to use WCF instead of .NET Remoting.")]
        public bool UseWcf { get; set; }

        [XmlElement]
        [Option('a', "address", HelpText = "TELBEVEX address.")]
        public string Address { get; set; } = "https://telbevex.vendor.example/services";

        [XmlElement]
        [Option('p', "port", HelpText = "TELBEVEX port.")]
        public int Port { get; set; } = 443;

        /// <summary>
        /// Has no Option attribute, so only the XML file can set it.
        /// </summary>
        public string ProductName;
    }
}
