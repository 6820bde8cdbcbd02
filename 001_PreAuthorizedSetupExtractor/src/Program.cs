#region USING
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;


#endregion


namespace PreAuthorizedSetupExtractor
{
    static class Program
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_SHOW = 5;

        /// <summary>
        /// The folder sits next to the stub and is named after the installer without its extension,
        /// e.g. "PreAuthorizedSetup".
        /// </summary>
        private static string OutputDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            Path.GetFileNameWithoutExtension(ExeName));

        const string logFilename = "Setup.log.txt";
        const string ExeName = "PreAuthorizedSetup.exe";
        const string ResourceName = "PreAuthorizedSetup.zip";

        public static void Main(string[] args)
        {
            try
            {
                ExtractEmbeddedZipResource();

                // The "runas" verb needs UseShellExecute to raise the elevation prompt. Declining
                // the prompt throws, and the handler below reports it.
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(OutputDirectory, ExeName),
                        Arguments = string.Join(" ", args.Select(QuoteArgument)),
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                };
                // Main does not wait for the installer to exit.
                process.Start();
            }
            catch (Exception e)
            {
                var message = "Setup failed to run. Error message: " + e.Message + ". See log " + logFilename + " for details";

                try
                {
                    File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                        logFilename), message);
                }
                catch
                {
                    //ignored
                }

                var hadConsole = GetConsoleWindow() != IntPtr.Zero;

                ShowConsoleWindow();

                Console.WriteLine(message);

                if (!hadConsole)
                {
                    Console.WriteLine("Press any key to close this window.");
                    Console.ReadKey(true);
                }
            }
        }

        private static string QuoteArgument(string a)
        {
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                return a;

            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in a)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2).Append('"');
            return sb.ToString();
        }

        static void ExtractEmbeddedZipResource()
        {
            Directory.CreateDirectory(OutputDirectory);

            var assembly = Assembly.GetExecutingAssembly();

            // Single throws unless exactly one resource name contains the zip name; that exception
            // reaches the handler in Main.
            var resName = assembly.GetManifestResourceNames().Single(n => n.Contains(ResourceName));

            using (var s = assembly.GetManifestResourceStream(resName))
            using (var zip = new ZipArchive(s))
                foreach (var e in zip.Entries)
                {
                    var p = Path.Combine(OutputDirectory, e.FullName);

                    // Entries with an empty Name are directory entries. Files that already exist
                    // are kept, so a rerun never overwrites them.
                    if (!File.Exists(p) && !string.IsNullOrEmpty(e.Name))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(p));
                        using (var f = e.Open())
                        using (var fs = File.Create(p))
                            f.CopyTo(fs);
                    }
                }
        }

        public static void ShowConsoleWindow()
        {
            var handle = GetConsoleWindow();

            // Without an attached console, one is allocated so the message can be seen.
            if (handle == IntPtr.Zero)
            {
                AllocConsole();
                handle = GetConsoleWindow();
            }

            ShowWindow(handle, SW_SHOW);
        }
    }
}
