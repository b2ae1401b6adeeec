/*
 * Runs Licenser.exe under Mono as a separate process against LicensedAssembly.dll and checks what
 * it prints, the license files it writes into an install folder and the log it leaves in a temp
 * folder. Each test gets two fresh random folders: the install one goes on the command line, the
 * temp one goes through the environment, and ReadLicense decodes the written files.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace NationalInstruments.LicenseEngine.Tests
{
    public class LicenserTests : IDisposable
    {
        /// <summary>
        /// Licenser chooses release or eval output from this first argument; any other value is
        /// refused, as RefusalsPrintTheirMessageAndWriteNoLicense shows.
        /// </summary>
        private const string ReleaseGuid = "BFD1C07B-FB06-4165-B643-B600D23BF7F1";
        private const string EvalGuid = "701865A5-5D3D-4D4A-A504-8677F13A796F";
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LicensedAssembly = Path.Combine(BinDir, "LicensedAssembly.dll");

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with its own empty
        /// folders, which Dispose removes with their contents.
        /// </summary>
        private readonly string _temp = CreateFolder();
        private readonly string _installDir = CreateFolder();

        public void Dispose()
        {
            Directory.Delete(_temp, true);
            Directory.Delete(_installDir, true);
        }

        private static string CreateFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        // Starts Licenser as a user does and returns what it prints; every run, refused or not, exits with 0.
        private string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "Licenser.exe") + "\" " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.Environment["MONO_IOMAP"] = "all";
            // Licenser writes MSLicErrorLog.txt under the temp folder it finds here, which is why
            // the release test reads the log from _temp.
            info.Environment["temp"] = _temp;
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, so a full pipe buffer cannot leave
                // both processes waiting on each other.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private string ReadLicense(string fileName)
        {
            // License files hold the Base64 of the ASCII text that LicenserHelper.Encrypt
            // produces, so decoding gives back the plain license string.
            return Encoding.ASCII.GetString(Convert.FromBase64String(File.ReadAllText(Path.Combine(_installDir, fileName))));
        }

        [Fact]
        public void ReleaseModeWritesEachProvidersLicenseFile()
        {
            // A successful run prints nothing, and each provider in the assembly gets the file
            // named by its FileName, with text from its release ring.
            Assert.Equal("", Run(ReleaseGuid, LicensedAssembly, _installDir));

            Assert.Equal("GraphRelease28.9,NationalInstruments,MeasurementStudio", ReadLicense("Graph.lic"));
            Assert.Equal("KnobRelease28.9,NationalInstruments,MeasurementStudio", ReadLicense("Knob.lic"));
            string log = File.ReadAllText(Path.Combine(_temp, "MSLicErrorLog.txt"));
            Assert.Contains("Successfully licensed GraphLicenseProvider", log);
            Assert.Contains("Successfully licensed KnobLicenseProvider", log);
        }

        [Fact]
        public void EvalModeAddsTheDateAfterTheVersion()
        {
            Run(EvalGuid, LicensedAssembly, _installDir);

            Match match = Regex.Match(ReadLicense("Graph.lic"), @"^GraphEval28\.9\[(.+)\],NationalInstruments,MeasurementStudio$");
            Assert.True(match.Success);
            // Parse throws if the bracketed text is not a date, and that exception fails the test.
            DateTime.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void RefusalsPrintTheirMessageAndWriteNoLicense()
        {
            Assert.Contains("Proper usage [GUID] [LicenseAssemblyPath] [InstallDir]", Run(ReleaseGuid, LicensedAssembly));
            // A random GUID matches neither mode id.
            Assert.Contains("is not recognized", Run(Guid.NewGuid().ToString(), LicensedAssembly, _installDir));
            // The Common assembly does not reference itself, so Licenser refuses it as input.
            Assert.Contains("does not reference NationalInstruments.Common",
                Run(ReleaseGuid, Path.Combine(BinDir, "NationalInstruments.Common.dll"), _installDir));
            Assert.Contains("Install directory does not exist", Run(ReleaseGuid, LicensedAssembly, Path.Combine(_installDir, "missing")));

            // None of the four refusals may leave anything in the install folder.
            Assert.Empty(Directory.GetFileSystemEntries(_installDir));
        }

        [Fact]
        public void ReadOnlyLicenseFileIsLeftUnchanged()
        {
            string licenseFile = Path.Combine(_installDir, "Graph.lic");
            File.WriteAllText(licenseFile, "old");
            File.SetAttributes(licenseFile, FileAttributes.ReadOnly);

            // Licenser reports the read-only file and keeps its old content instead of overwriting
            // it.
            Assert.Contains("is readonly", Run(ReleaseGuid, LicensedAssembly, _installDir));
            Assert.Equal("old", File.ReadAllText(licenseFile));
        }
    }
}
