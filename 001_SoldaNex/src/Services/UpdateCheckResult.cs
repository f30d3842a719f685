using Newtonsoft.Json;

namespace SoldaNex.Services
{
    /// <summary>
    /// The backend's answer to an update check: the newest add-in and the newest Python packages,
    /// each with its download and SHA-256.
    /// </summary>
    public class UpdateCheckResult
    {
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public string PythonPackagesVersion { get; set; }
        public string PythonPackagesDownloadUrl { get; set; }
        public string PythonPackagesSha256 { get; set; }
    }

    /// <summary>
    /// pending.json: a staged add-in update. SoldaNexUpdater reads it back by these exact keys.
    /// </summary>
    public class PendingUpdateInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("targetPath")]
        public string TargetPath { get; set; }
        [JsonProperty("manifestTargetDir")]
        public string ManifestTargetDir { get; set; }
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// packages-pending.json: staged Python packages. SoldaNexUpdater reads it back by these exact keys.
    /// </summary>
    public class PendingPackagesInfo
    {
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("targetPath")]
        public string TargetPath { get; set; }
        [JsonProperty("versionFilePath")]
        public string VersionFilePath { get; set; }
        [JsonProperty("sha256")]
        public string Sha256 { get; set; }
    }
}
