using System;
using System.IO;
using System.Net.Http;
using System.Text;

namespace QuaroTia.Core.Services
{
    /// <summary>
    /// Licence state: licensed only when a key is stored in the user's application-data
    /// folder (QuaroTia\license.key) and the licence server confirms it. The server's
    /// address comes from QUAROTIA_LICENSE_SERVER; without it, or without an answer, the
    /// program stays in demo mode.
    /// </summary>
    public class LicenseService
    {
        public const string ServerVariable = "QUAROTIA_LICENSE_SERVER";

        public bool IsLicensed { get; private set; }

        public bool ValidateLocalLicense()
        {
            IsLicensed = false;
            try
            {
                string keyFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuaroTia", "license.key");
                string server = Environment.GetEnvironmentVariable(ServerVariable);
                if (!File.Exists(keyFile) || string.IsNullOrWhiteSpace(server)) return false;

                string key = File.ReadAllText(keyFile).Trim();
                if (key.Length == 0) return false;

                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
                using (var response = http.PostAsync(server.TrimEnd('/') + "/validate",
                           new StringContent(key, Encoding.UTF8, "text/plain")).GetAwaiter().GetResult())
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Trim();
                    IsLicensed = response.IsSuccessStatusCode && body == "valid";
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[License] " + ex.Message);
            }
            return IsLicensed;
        }
    }
}
