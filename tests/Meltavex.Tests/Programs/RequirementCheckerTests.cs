using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Meltavex.SiteManagement.Installation;
using Xunit;

namespace Meltavex.Tests.Programs
{
    public class RequirementCheckerTests
    {
        /// <summary> Runs the checker's MainClass.Main (032) with the arguments and returns what it printed. </summary>
        static string Check(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assembly.Load("Meltavex.SiteManagement.Installation").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        // `help` lists the validators.
        [Fact]
        public void HelpListsTheValidators()
        {
            Assert.Equal(new[] { "Available system requirements:", "Minimum Physical Memory", "Minimum CLR Version", "Minimum IIS Version",
                "Minimum .Net Framework Version", "Minimum .Net Runtime Version" },
                Check("help").Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // Each `Name:value` is judged for this machine: nothing printed when met, else the validator's message; a value that
        // cannot be read, an argument without a colon and an unknown name each get their own message. The .NET runtime rows need a
        // dotnet host on the PATH (the one running these tests): it lists this machine's runtimes on Windows and on Mono alike.
        [Theory]
        [InlineData("Minimum Physical Memory:1M", "")]
        [InlineData("Minimum Physical Memory:1024T", "The requirement Minimum Physical Memory has not been met.")]
        [InlineData("Minimum Physical Memory:lots", "The requirement Minimum Physical Memory could not be verified.")]
        [InlineData("Minimum CLR Version:4.0", "")]
        [InlineData("Minimum .Net Runtime Version:1.0", "")]
        [InlineData("Minimum .Net Runtime Version:99.0", "The requirement Minimum .Net Runtime Version has not been met.")]
        [InlineData("Minimum .Net Runtime Version:Microsoft.NETCore.App:1.0", "")]
        [InlineData("Minimum IIS Version", "Incorrectly formatted arguments. Pass 'help' for more info")]
        [InlineData("Maximum Physical Memory:1G", "The system requirement 'Maximum Physical Memory' is not supported in this version of Site Management.")]
        public void EachRequirementIsJudgedForThisMachine(string argument, string expected)
        {
            Assert.Equal(expected, Check(argument).Trim());
        }

        // The RAM requirement is an amount in the code's own memory format (as the machine statistics write TotalPhysicalMemory):
        // a number with a unit letter (binary multiples, any case), or plain bytes.
        [Theory]
        [InlineData("4G", 4294967296d)]
        [InlineData(" 1.5m ", 1572864d)]
        [InlineData("2048", 2048d)]
        public void RamRequirementIsAnAmountWithAUnitLetterOrBytes(string argument, double bytes)
        {
            Assert.Equal(bytes, MinimumRAMValidator.ParseMemoryAmount(argument));
        }

        // HashComparer: a hash typed in any of its three forms (Base64, BitConverter's "C9-3A-…", space-separated hex in groups of
        // four bytes or byte by byte) compares equal to the same hash, and a hash differing in one bit does not.
        [Fact]
        public void HashComparerReadsEachFormOfAHash()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("NDP472-KB4054530-x86-x64-AllOS-ENU.exe"));
            string base64 = HashComparer.GetBase64EncodedString(hash);

            Assert.True(HashComparer.AreHashesEquivilent(HashComparer.GetBitConverterFormattedString(hash), base64));
            Assert.True(HashComparer.AreHashesEquivilent(HashComparer.GetPrettyString(hash), base64));
            Assert.True(HashComparer.AreHashesEquivilent(string.Join(" ", hash.Select(b => b.ToString("X2"))), base64));
            hash[31] ^= 1;
            Assert.False(HashComparer.AreHashesEquivilent(HashComparer.GetPrettyString(hash), base64));
        }
    }
}
