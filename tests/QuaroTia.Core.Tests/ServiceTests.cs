/*
 * Checks three services against the host machine: the drive listing, the integrity-score
 * arithmetic, and that licensing stays in demo mode. The licence test points XDG_CONFIG_HOME at a
 * fresh temp folder, so only the key file written here is seen. It starts a local Python stub
 * server and hands its port to LicenseService through the service's environment variable.
 */
using System;
using System.Diagnostics;
using System.IO;
using QuaroTia.Core.Models;
using QuaroTia.Core.Services;
using Xunit;

namespace QuaroTia.Core.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ListsReadyDrivesWithTheirSizes()
        {
            // On this host the root "/" must appear as a ready drive with a size and a display
            // name starting "/ (".
            Assert.Contains(new DriveInfoService().GetAllDrives(), d => d.Letter == "/" && d.SizeBytes > 0 && d.DisplayName.StartsWith("/ ("));
        }

        [Fact]
        public void IntegrityScoreAddsCarvedSizeAndDeletedBonusesUpToHundred()
        {
            var features = new AdvancedFeaturesService();
            // The cases step up one bonus at a time: a 10-byte existing file scores 60, a
            // 5000-byte deleted one 80, and the same file marked carved reaches the cap of 100.
            Assert.Equal(60, features.CalculateIntegrityScore(new ScanResult { Status = "Existing", Size = 10 }));
            Assert.Equal(80, features.CalculateIntegrityScore(new ScanResult { Status = "Deleted - Recoverable", Size = 5000, IsDeleted = true }));
            Assert.Equal(100, features.CalculateIntegrityScore(new ScanResult { Status = "Deleted - Recoverable (Carved)", Size = 5000, IsDeleted = true }));
        }

        [Fact]
        public void LicenceStaysInDemoModeWithoutKeyAndWithRefusedKey()
        {
            string appData = Volumes.NewDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            // Walks up from the test binary until the solution file appears, to locate the stub
            // script.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "QuaroTia.slnx"))) root = Path.GetDirectoryName(root);

            var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(root, "stubs", "license-server", "server.py"));
            psi.ArgumentList.Add("0");
            using var server = Process.Start(psi);
            try
            {
                // The stub's first output line is taken as its port.
                Environment.SetEnvironmentVariable(LicenseService.ServerVariable, "http://127.0.0.1:" + server.StandardOutput.ReadLine());
                var license = new LicenseService();
                Assert.False(license.ValidateLocalLicense());

                Directory.CreateDirectory(Path.Combine(appData, "QuaroTia"));
                // A well-formed key the stub refuses must still leave the service unlicensed.
                File.WriteAllText(Path.Combine(appData, "QuaroTia", "license.key"), "QTIA-0000-0000-0000");
                Assert.False(license.ValidateLocalLicense());
                Assert.False(license.IsLicensed);
            }
            finally
            {
                // Runs even when an assertion fails, so no server or server setting leaks into
                // later tests.
                server.Kill();
                Environment.SetEnvironmentVariable(LicenseService.ServerVariable, null);
            }
        }
    }
}
