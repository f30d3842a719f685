/*
 * Checks a backend for a newer add-in release, downloads and verifies the release bundle and an
 * optional Python-packages bundle, and stages both under one per-user local folder for an external
 * updater to install. CheckForUpdateAsync's result feeds DownloadAndStageUpdateAsync and
 * CheckAndStagePythonPackagesAsync, and LaunchUpdaterOnShutdown hands the updater the staging root
 * those two fill. Each staged part ends with a JSON marker file written last, and the Is*Ready
 * methods test only for those markers. The network and file methods catch their own exceptions and
 * log to the debug output rather than throw.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoldaNex.Services
{
    public static class UpdateService
    {
        /// <summary>
        /// One shared client serves every request; its ten-minute timeout covers the bundle
        /// downloads, while the update check imposes its own 20-second limit.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Staging root passed as a whole to the updater; the add-in part (pending.json, files) and
        /// the packages part (packages-pending.json, python-packages) both live beneath it.
        /// </summary>
        private static readonly string StagingRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaNex", "pending-update");

        private static readonly string PendingJsonPath = Path.Combine(StagingRoot, "pending.json");
        private static readonly string FilesDir = Path.Combine(StagingRoot, "files");
        private static readonly string BundleZipPath = Path.Combine(StagingRoot, "bundle.zip");

        private static readonly string PackagesPendingJsonPath = Path.Combine(StagingRoot, "packages-pending.json");
        private static readonly string PackagesDir = Path.Combine(StagingRoot, "python-packages");
        /// <summary>
        /// Installed Python packages and their version text sit in the roaming application-data
        /// folder, outside the staging root; staging only records them as targets in
        /// packages-pending.json.
        /// </summary>
        private static readonly string UserPackagesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SoldaNex", "python-packages");
        private static readonly string UserPackagesVersionFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SoldaNex", "python-packages-version.txt");

        /// <summary>
        /// Fixed identifier written into every generated manifest.
        /// </summary>
        private const string AddInId = "2E1BA2C0-03EB-434F-87B9-631EDEBA051F";
        /// <summary>
        /// Used as python_dir.txt's content when the current add-in folder has no such file.
        /// </summary>
        private const string DefaultPythonDir = @"C:\ProgramData\SoldaNex\python";

        /// <summary>
        /// Queries the backend for a newer release. Returns null when the plugin is already
        /// up-to-date or when the update server is unreachable (silent failure — Revit must
        /// continue loading even if the check fails).
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(string revitYear, string currentVersion)
        {
            try
            {
                string backendUrl = GetBackendUrl();
                string encodedVersion = Uri.EscapeDataString(currentVersion);
                // Only the version is escaped; revitYear goes into the query as given.
                string url = $"{backendUrl}/api/updates/check?revitYear={revitYear}&currentVersion={encodedVersion}";
                System.Diagnostics.Debug.WriteLine($"[SoldaNex Update] Request -> GET {url}");

                // The token cancels the request after 20 seconds, well below the client's
                // ten-minute timeout; the resulting cancellation exception lands in the catch and
                // yields null.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    HttpResponseMessage response = await HttpClient.GetAsync(url, cts.Token).ConfigureAwait(false);
                    int status = (int)response.StatusCode;
                    if (!response.IsSuccessStatusCode)
                    {
                        System.Diagnostics.Debug.WriteLine($"[SoldaNex Update] Response <- HTTP {status} ({response.ReasonPhrase}) — update server returned non-success, treating as no update");
                        return null;
                    }

                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    System.Diagnostics.Debug.WriteLine($"[SoldaNex Update] Response <- HTTP {status}, body: {json}");

                    // A body that fails to deserialize throws into the catch and also yields null.
                    return JsonConvert.DeserializeObject<UpdateCheckResult>(json);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SoldaNex Update] Check failed: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Removes the staged add-in files unless a staged version exists and is strictly newer
        /// than the installed one. Example: pending 1.3, installed 1.3 gives not newer, so files
        /// and pending.json are deleted; pending 1.4 is kept. A missing or unreadable pending.json
        /// gives null and also leads to deletion; the Python-packages staging is not touched here.
        /// </summary>
        public static void CleanStaleDllStaging(string currentVersion)
        {
            try
            {
                string pv = GetPendingVersion();
                if (!string.IsNullOrWhiteSpace(pv)
                    && IsNewerVersion(pv, currentVersion)) return;

                bool changed = false;
                if (Directory.Exists(FilesDir)) { Directory.Delete(FilesDir, true); changed = true; }
                if (File.Exists(PendingJsonPath)) { File.Delete(PendingJsonPath); changed = true; }
                if (changed)
                    Debug.WriteLine($"[SoldaNex Update] Cleaned DLL staging (installed: {currentVersion}, pending: {pv ?? "none"}).");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SoldaNex Update] Warning: failed to clean DLL staging: {ex.Message}");
            }
        }

        public static async Task CheckAndStagePythonPackagesAsync(UpdateCheckResult result)
        {
            // Nothing to stage unless the server sent both a version and a download URL.
            if (result == null || string.IsNullOrWhiteSpace(result.PythonPackagesVersion) || string.IsNullOrWhiteSpace(result.PythonPackagesDownloadUrl))
            {
                return;
            }

            try
            {
                // With no version file yet, any parseable server version above 0.0.0 counts as
                // newer.
                string currentVersion = "0.0.0";
                if (File.Exists(UserPackagesVersionFile))
                    currentVersion = File.ReadAllText(UserPackagesVersionFile).Trim();

                // An unparseable version on either side counts as not newer, so nothing is staged.
                if (!IsNewerVersion(result.PythonPackagesVersion, currentVersion))
                {
                    Debug.WriteLine($"[SoldaNex Update] Python packages are up-to-date (current: {currentVersion}, available: {result.PythonPackagesVersion}).");
                    return;
                }

                Debug.WriteLine($"[SoldaNex Update] Python packages update available: {result.PythonPackagesVersion}. Staging...");

                // Old package staging is removed before downloading, so an earlier pending marker
                // cannot outlive a failed or rejected download.
                if (Directory.Exists(PackagesDir)) Directory.Delete(PackagesDir, recursive: true);
                if (File.Exists(PackagesPendingJsonPath)) File.Delete(PackagesPendingJsonPath);
                Directory.CreateDirectory(StagingRoot);

                byte[] zipBytes = await HttpClient.GetByteArrayAsync(result.PythonPackagesDownloadUrl).ConfigureAwait(false);
                
                // Verification runs only when a hash was supplied; on mismatch the method returns
                // with the package staging already cleared, so nothing is left pending.
                if (!string.IsNullOrWhiteSpace(result.PythonPackagesSha256))
                {
                    string actualHash = ComputeSha256Hex(zipBytes);
                    if (!actualHash.Equals(result.PythonPackagesSha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.WriteLine($"[SoldaNex Update] SHA-256 mismatch on python-packages zip. Skipping.");
                        return;
                    }
                }

                string zipPath = Path.Combine(StagingRoot, "packages-bundle.zip");
                File.WriteAllBytes(zipPath, zipBytes);
                Directory.CreateDirectory(PackagesDir);
                // ExtractToDirectory throws if an entry already exists, which the earlier deletion
                // of PackagesDir prevents.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, PackagesDir);
                File.Delete(zipPath);

                // The marker is written last; its presence is what IsPackagesPendingReady and
                // IsAnyUpdatePendingReady treat as a ready package stage.
                var pending = new PendingPackagesInfo
                {
                    Version = result.PythonPackagesVersion,
                    TargetPath = UserPackagesDir,
                    VersionFilePath = UserPackagesVersionFile,
                    Sha256 = result.PythonPackagesSha256
                };
                File.WriteAllText(PackagesPendingJsonPath, JsonConvert.SerializeObject(pending, Formatting.Indented));
                Debug.WriteLine($"[SoldaNex Update] Python packages staged successfully.");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SoldaNex Update] Failed to stage Python packages: {ex.Message}");
                // Rollback of a partial package stage; a second failure here is swallowed.
                try
                {
                    if (Directory.Exists(PackagesDir)) Directory.Delete(PackagesDir, recursive: true);
                    if (File.Exists(PackagesPendingJsonPath)) File.Delete(PackagesPendingJsonPath);
                }
                catch { }
            }
        }

        public static bool IsPackagesPendingReady() => File.Exists(PackagesPendingJsonPath);
        /// <summary>
        /// True if either marker exists, without any version check.
        /// </summary>
        public static bool IsAnyUpdatePendingReady() => File.Exists(PendingJsonPath) || File.Exists(PackagesPendingJsonPath);

        public static void LaunchUpdaterOnShutdown(string addinDir)
        {
            try
            {
                string updaterPath = Path.Combine(addinDir, "SoldaNexUpdater.exe");
                if (!File.Exists(updaterPath))
                {
                    Debug.WriteLine($"[SoldaNex Update] SoldaNexUpdater.exe not found at {updaterPath} — skipping.");
                    return;
                }

                // The updater gets this process's id and the staging root, quoted because the
                // local application-data path can contain spaces.
                int revitPid = Process.GetCurrentProcess().Id;
                string stagingArg = $"\"{StagingRoot}\"";

                var psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = $"--revit-pid {revitPid} --staging-path {stagingArg}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // The started process is neither awaited nor tracked.
                Process.Start(psi);
                Debug.WriteLine($"[SoldaNex Update] SoldaNexUpdater launched.");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SoldaNex Update] Failed to launch SoldaNexUpdater: {ex.Message}");
            }
        }
        /// <summary>
        /// Stages the add-in bundle: clears old add-in staging, downloads, optionally verifies the
        /// SHA-256, extracts into files, adds a generated manifest and python_dir.txt, then writes
        /// pending.json. Any exception removes the partial add-in staging through CleanStaging.
        /// </summary>
        public static async Task DownloadAndStageUpdateAsync(UpdateCheckResult result, string currentAddinDir, string revitYear)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.DownloadUrl))
            {
                return;
            }

            try
            {
                Debug.WriteLine($"[SoldaNex Update] Downloading {result.DownloadUrl} ...");

                // Clearing files and pending.json before the download means a failure cannot leave
                // an older marker pointing at replaced files.
                Directory.CreateDirectory(StagingRoot);
                if (Directory.Exists(FilesDir)) Directory.Delete(FilesDir, recursive: true);
                if (File.Exists(PendingJsonPath)) File.Delete(PendingJsonPath);

                byte[] zipBytes = await HttpClient.GetByteArrayAsync(result.DownloadUrl).ConfigureAwait(false);
                Debug.WriteLine($"[SoldaNex Update] Downloaded {zipBytes.Length} bytes.");

                // A blank Sha256 skips verification entirely; a mismatch discards the add-in
                // staging.
                if (!string.IsNullOrWhiteSpace(result.Sha256))
                {
                    string actualHash = ComputeSha256Hex(zipBytes);
                    if (!actualHash.Equals(result.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.WriteLine($"[SoldaNex Update] SHA-256 mismatch. Expected: {result.Sha256}, Actual: {actualHash}. Rejecting.");
                        CleanStaging();
                        return;
                    }
                    Debug.WriteLine($"[SoldaNex Update] SHA-256 verified.");
                }

                // The bundle goes to disk because ZipFile extracts from a path; it is deleted
                // right after extraction.
                File.WriteAllBytes(BundleZipPath, zipBytes);

                Directory.CreateDirectory(FilesDir);
                System.IO.Compression.ZipFile.ExtractToDirectory(BundleZipPath, FilesDir);
                File.Delete(BundleZipPath);

                // Install target is the per-user add-in folder for the given year: for revitYear Y
                // the DLL path is roaming application
                // data\Autodesk\Revit\Addins\Y\SoldaNex\SoldaNex.dll, and the manifest references
                // that absolute path.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string perUserYearDir = Path.Combine(appData, "Autodesk", "Revit", "Addins", revitYear);
                string perUserNexusDir = Path.Combine(perUserYearDir, "SoldaNex");
                string perUserDllPath  = Path.Combine(perUserNexusDir, "SoldaNex.dll");

                // The manifest is generated here and overwrites any SoldaNex.addin that came in
                // the bundle.
                string addinContent = GenerateAddinManifest(perUserDllPath);
                File.WriteAllText(Path.Combine(FilesDir, "SoldaNex.addin"), addinContent, Encoding.UTF8);

                // The current install's Python location is carried into the new files, trimmed,
                // falling back to DefaultPythonDir.
                string sourcePythonDirTxt = Path.Combine(currentAddinDir, "python_dir.txt");
                string pythonDirContent = File.Exists(sourcePythonDirTxt) ? File.ReadAllText(sourcePythonDirTxt).Trim() : DefaultPythonDir;
                File.WriteAllText(Path.Combine(FilesDir, "python_dir.txt"), pythonDirContent, Encoding.UTF8);

                // ManifestTargetDir is the year folder, one level above TargetPath; pending.json
                // is written last, so IsPendingUpdateReady and GetPendingVersion only see a stage
                // whose files were fully written.
                var pending = new PendingUpdateInfo
                {
                    Version = result.LatestVersion,
                    TargetPath = perUserNexusDir,
                    ManifestTargetDir = perUserYearDir,
                    Sha256 = result.Sha256
                };
                File.WriteAllText(PendingJsonPath, JsonConvert.SerializeObject(pending, Formatting.Indented));

                Debug.WriteLine($"[SoldaNex Update] Staged successfully for {result.LatestVersion}.");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SoldaNex Update] Failed to download/stage update: {ex.Message}");
                CleanStaging();
            }
        }

        /// <summary>
        /// Returns manifest XML with the DLL's absolute path and the fixed AddInId inserted as
        /// given.
        /// </summary>
        private static string GenerateAddinManifest(string absoluteDllPath)
        {
            return
$@"<?xml version=""1.0"" encoding=""utf-8""?>
<RevitAddIns>
  <AddIn Type=""Application"">
    <Name>Application SoldaNex</Name>
    <Assembly>{absoluteDllPath}</Assembly>
    <FullClassName>SoldaNex.App</FullClassName>
    <AddInId>{AddInId}</AddInId>
    <VendorId>SoldaNex</VendorId>
  </AddIn>
</RevitAddIns>
";
        }

        public static bool IsPendingUpdateReady() => File.Exists(PendingJsonPath);

        /// <summary>
        /// Reads Version from pending.json; returns null when the file is absent, unreadable or has
        /// no version.
        /// </summary>
        public static string GetPendingVersion()
        {
            try
            {
                if (!File.Exists(PendingJsonPath)) return null;
                PendingUpdateInfo info = JsonConvert.DeserializeObject<PendingUpdateInfo>(File.ReadAllText(PendingJsonPath));
                return info?.Version;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same test CleanStaleDllStaging uses to decide whether to keep staged files.
        /// </summary>
        public static bool IsStagedUpdateNewerThan(string currentVersion)
        {
            string pv = GetPendingVersion();
            return !string.IsNullOrWhiteSpace(pv) && IsNewerVersion(pv, currentVersion);
        }

        /// <summary>
        /// Strict greater-than on System.Version after normalising both sides; false if either
        /// fails to parse. Example: 1.10 vs 1.9 gives true because components compare numerically;
        /// 1.2.0 vs 1.2 gives true because an absent build number ranks below 0.
        /// </summary>
        private static bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            Version parsedLatest, parsedCurrent;
            if (Version.TryParse(NormalizeVersion(latestVersion), out parsedLatest) &&
                Version.TryParse(NormalizeVersion(currentVersion), out parsedCurrent))
            {
                return parsedLatest > parsedCurrent;
            }
            return false;
        }

        /// <summary>
        /// Version.TryParse needs at least two components, so a lone number gets ".0" appended: "3"
        /// becomes "3.0"; null or blank becomes "0.0". Suffixed strings such as "1.2-beta" still
        /// fail to parse.
        /// </summary>
        private static string NormalizeVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return "0.0";
            var parts = version.Split('.');
            return parts.Length >= 2 ? version : version + ".0";
        }

        /// <summary>
        /// Lowercase hex, two characters per byte (64 for SHA-256); callers compare it
        /// case-insensitively against the server value.
        /// </summary>
        internal static string ComputeSha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static void CleanStaging()
        {
            try
            {
                // The add-in's part only: Python packages staged beside it stay pending.
                if (Directory.Exists(FilesDir)) Directory.Delete(FilesDir, recursive: true);
                if (File.Exists(PendingJsonPath)) File.Delete(PendingJsonPath);
                // File.Delete does not throw when the zip is already gone.
                File.Delete(BundleZipPath);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[SoldaNex Update] Warning: failed to clean staging: {ex.Message}");
            }
        }

        /// <summary>
        /// Precedence: SOLDANEX_BACKEND_URL if non-empty, then a local development server when
        /// SOLDANEX_DEV_MODE is "true" in any case or "1", else the built-in default.
        /// </summary>
        private static string GetBackendUrl()
        {
            string envUrl = Environment.GetEnvironmentVariable("SOLDANEX_BACKEND_URL");
            if (!string.IsNullOrEmpty(envUrl)) return envUrl;
            
            string isDev = Environment.GetEnvironmentVariable("SOLDANEX_DEV_MODE");
            if (string.Equals(isDev, "true", StringComparison.OrdinalIgnoreCase) || isDev == "1")
            {
                return "http://localhost:5000";
            }

            return "https://updates-backend.example";
        }
    }
}
