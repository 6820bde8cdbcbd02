/*
 * Self test that fails once for each restart request. A request is a file whose path is the
 * representative assembly's full path followed by ".RestartRequest".
 */
using System;
using System.IO;

using Meltavex.Common.Configuration;

namespace Meltavex.Diagnostics.Service.Support
{
    internal class RestartFileSelfTest : ISelfTest
    {
        public readonly string RestartFileName;
        private const string _RestartFileExtension = ".RestartRequest";

        public RestartFileSelfTest()
        {
            var assemblyFile = new FileInfo(Settings.RepresentativeAssembly.Location);
            RestartFileName = assemblyFile.FullName + _RestartFileExtension;
        }

        void ISelfTest.RunTest()
        {
            if (!File.Exists(RestartFileName))
                return;

            // The file is removed before the throw, so the next run passes unless a new request
            // file appears.
            File.Delete(RestartFileName);
            throw new Exception("A restart request file was found and removed.");
        }
    }
}
