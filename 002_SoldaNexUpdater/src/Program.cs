/*
 * Applies staged add-in and Python package updates once a given Revit process has exited, reading
 * everything from a staging folder named on the command line. Main waits for that process, then
 * handles two independent sections, each driven by a flat JSON descriptor: DLL and manifest files
 * copied into the target and AddIns folders, and a package tree copied into its target folder. The
 * descriptors are read with a regex-based string extractor, not a JSON library. A successful DLL
 * update also rewrites the installer's uninstall registry entry, and the whole staging folder is
 * deleted only when at least one section succeeded. Every step is logged to stdout and to
 * update.log under local application data.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace SoldaNex.Updater
{
    internal class Program
    {
        // Absolute log path: LocalApplicationData = %LocalAppData%  (Windows renders as AppData\Local in Explorer)
        // Must match the File Explorer statement:  %appdata%\..\Local\SoldaNex\update.log
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SoldaNex", "update.log");

        // Inno Setup uninstall key (AppId = {2E1BA2C0-03EB-434F-87B9-631EDEBA051F})
        private const string UninstallRegKey =
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{2E1BA2C0-03EB-434F-87B9-631EDEBA051F}_is1";

        /// <summary>
        /// Exit codes: 1 for missing arguments, 2 for any exception escaping the steps below,
        /// otherwise 0, even when both sections were skipped. A section returning false does not
        /// stop the other, but an exception thrown while copying goes straight to the catch and
        /// skips everything after it.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                var opts = ParseArgs(args);
                // Null means either the PID or the staging path was absent or invalid.
                if (opts == null)
                {
                    Console.Error.WriteLine("Usage: SoldaNexUpdater.exe --revit-pid <pid> --staging-path <path>");
                    return 1;
                }

                Log($"SoldaNexUpdater started. Revit PID: {opts.RevitPid}, Staging: {opts.StagingPath}");
                // Copying starts only after this returns, whether the process exited, the
                // 10-minute wait ran out, or the PID was already gone.
                WaitForRevit(opts.RevitPid);

                // Gates cleanup, so when nothing was applied the staging folder and both
                // descriptor files stay on disk.
                bool anythingApplied = false;

                // ── 1. Apply DLL update (if pending) ─────────────────────────────
                string pendingJsonPath = Path.Combine(opts.StagingPath, "pending.json");
                if (File.Exists(pendingJsonPath))
                {
                    var pending = ParsePendingJson(File.ReadAllText(pendingJsonPath));
                    if (pending == null || string.IsNullOrWhiteSpace(pending.TargetPath))
                    {
                        Log("pending.json is invalid or missing TargetPath — skipping DLL update.");
                    }
                    else if (string.IsNullOrWhiteSpace(pending.ManifestTargetDir))
                    {
                        Log("pending.json is missing ManifestTargetDir — skipping DLL update.");
                    }
                    else
                    {
                        Log($"Applying DLL update v{pending.Version}");
                        Log($"  DLL target  : {pending.TargetPath}");
                        Log($"  Manifest dir: {pending.ManifestTargetDir}");
                        // ApplyUpdate returns false only when the staged files folder is missing,
                        // and the registry is touched only after it returns true.
                        if (ApplyUpdate(opts.StagingPath, pending))
                        {
                            Log($"DLL update v{pending.Version} applied successfully.");
                            UpdateUninstallRegistryVersion(pending.Version);
                            anythingApplied = true;
                        }
                    }
                }
                else
                {
                    Log("pending.json not found — no DLL update to apply.");
                }

                // ── 2. Apply Python packages update (if pending) ──────────────────
                string packagesPendingPath = Path.Combine(opts.StagingPath, "packages-pending.json");
                if (File.Exists(packagesPendingPath))
                {
                    var packages = ParsePackagesPendingJson(File.ReadAllText(packagesPendingPath));
                    if (packages == null || string.IsNullOrWhiteSpace(packages.TargetPath))
                    {
                        Log("packages-pending.json is invalid or missing TargetPath — skipping packages update.");
                    }
                    else
                    {
                        Log($"Applying Python packages update v{packages.Version}");
                        Log($"  Packages target: {packages.TargetPath}");
                        if (ApplyPythonPackagesUpdate(opts.StagingPath, packages))
                        {
                            Log($"Python packages update v{packages.Version} applied successfully.");
                            anythingApplied = true;
                        }
                    }
                }
                else
                {
                    Log("packages-pending.json not found — no Python packages update to apply.");
                }

                // ── 3. Cleanup ────────────────────────────────────────────────────
                if (anythingApplied)
                {
                    // Deletes the whole staging root, including the other section's files: if the
                    // DLL update succeeded but the packages folder was missing, the staged
                    // packages are removed too.
                    CleanupStagingRoot(opts.StagingPath);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Log($"FATAL: {ex}");
                return 2;
            }
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process has that ID, which is treated
        /// the same as an exit. The timeout is 600000 ms.
        /// </summary>
        private static void WaitForRevit(int pid)
        {
            try
            {
                var revitProc = Process.GetProcessById(pid);
                Log($"Waiting for Revit (PID {pid}) to exit...");
                // Timeout after 10 minutes — proceed anyway if Revit is stuck on a dialog.
                bool exited = revitProc.WaitForExit((int)TimeSpan.FromMinutes(10).TotalMilliseconds);
                if (!exited)
                    Log("Warning: Revit did not exit within 10 minutes. Proceeding anyway.");
                else
                    Log("Revit has exited.");
            }
            catch (ArgumentException)
            {
                // Process already gone — no need to wait.
                Log($"Revit PID {pid} is already gone — proceeding immediately.");
            }
        }

        /// <summary>
        /// Mirrors the staged files tree into TargetPath, with two exceptions: the preserved
        /// Settings file is never overwritten, and top-level .addin files go to ManifestTargetDir.
        /// Files are copied in enumeration order with overwrite, so a failure partway leaves the
        /// earlier files already replaced, and the exception reaches Main.
        /// </summary>
        private static bool ApplyUpdate(string stagingPath, PendingUpdateInfo pending)
        {
            string filesDir = Path.Combine(stagingPath, "files");
            if (!Directory.Exists(filesDir))
            {
                Log("Staged files directory not found: " + filesDir);
                return false;
            }

            // Ensure both directories exist.
            Directory.CreateDirectory(pending.TargetPath);
            Directory.CreateDirectory(pending.ManifestTargetDir);

            // We preserve the user's custom Settings.xml across updates
            string[] preservedFiles =
            {
                Path.Combine("Settings", "Settings.xml")
            };

            foreach (string filePath in Directory.GetFiles(filesDir, "*", SearchOption.AllDirectories))
            {
                // Example: filesDir C:\s\files and file C:\s\files\Settings\Settings.xml give
                // Settings\Settings.xml, which matches the preserved entry below.
                string relativePath = filePath.Substring(filesDir.Length).TrimStart(Path.DirectorySeparatorChar);
                
                // Skip preserved files to keep user's custom config
                if (Array.Exists(preservedFiles, p => relativePath.Equals(p, StringComparison.OrdinalIgnoreCase)))
                {
                    Log("  Skipped (preserved): " + relativePath);
                    continue;
                }

                // A .addin file with no subdirectory component belongs in Revit's
                // AddIns directory (pending.ManifestTargetDir), not alongside the DLL.
                string destPath;
                // SoldaNex.addin at the root goes to the manifest folder, while Sub\x.addin falls
                // to the else branch and lands under TargetPath\Sub.
                if (!relativePath.Contains(Path.DirectorySeparatorChar.ToString()) &&
                    relativePath.EndsWith(".addin", StringComparison.OrdinalIgnoreCase))
                {
                    destPath = Path.Combine(pending.ManifestTargetDir, relativePath);
                    Log($"  Manifest   : {relativePath} → {pending.ManifestTargetDir}");
                }
                else
                {
                    destPath = Path.Combine(pending.TargetPath, relativePath);
                    Log($"  Copied     : {relativePath}");
                }

                // Files in staged subfolders need their destination subfolders created first, or
                // File.Copy fails.
                string? destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir))
                    Directory.CreateDirectory(destDir);

                File.Copy(filePath, destPath, overwrite: true);
            }
            return true;
        }

        /// <summary>
        /// Copies the staged python-packages tree into TargetPath as is, with no preserved files or
        /// manifest routing. The version marker is written only after the copy loop ends, so an
        /// exception during copying leaves no new marker.
        /// </summary>
        private static bool ApplyPythonPackagesUpdate(string stagingPath, PendingPackagesInfo pending)
        {
            string packagesDir = Path.Combine(stagingPath, "python-packages");
            if (!Directory.Exists(packagesDir))
            {
                Log("Staged python-packages directory not found: " + packagesDir);
                return false;
            }

            Directory.CreateDirectory(pending.TargetPath);

            foreach (string filePath in Directory.GetFiles(packagesDir, "*", SearchOption.AllDirectories))
            {
                string relativePath = filePath.Substring(packagesDir.Length).TrimStart(Path.DirectorySeparatorChar);
                string destPath = Path.Combine(pending.TargetPath, relativePath);

                string? destDir = Path.GetDirectoryName(destPath);
                if (!string.IsNullOrEmpty(destDir))
                    Directory.CreateDirectory(destDir);

                File.Copy(filePath, destPath, overwrite: true);
                Log($"  Package    : {relativePath}");
            }

            // Write the version marker so SoldaNex will accept the packages.
            if (!string.IsNullOrWhiteSpace(pending.VersionFilePath))
            {
                string? versionDir = Path.GetDirectoryName(pending.VersionFilePath);
                if (!string.IsNullOrEmpty(versionDir))
                    Directory.CreateDirectory(versionDir);

                // The file holds just the version string, with no trailing newline.
                File.WriteAllText(pending.VersionFilePath, pending.Version);
                Log($"  Version file written: {pending.VersionFilePath} = {pending.Version}");
            }
            return true;
        }

        /// <summary>
        /// Writes DisplayVersion and DisplayName under HKLM. Opening it for writing can throw when
        /// the process lacks the rights, and any exception becomes a logged warning, so the DLL
        /// update still counts as applied.
        /// </summary>
        private static void UpdateUninstallRegistryVersion(string version)
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(UninstallRegKey, writable: true);
                if (key == null)
                {
                    Log("Uninstall registry key not found — skipping version display update.");
                    return;
                }
                key.SetValue("DisplayVersion", version);
                key.SetValue("DisplayName", "SoldaNex " + version);
                Log($"Updated Programs and Features display version to {version}.");
            }
            catch (Exception ex)
            {
                Log($"Warning: could not update uninstall registry version: {ex.Message}");
            }
        }

        /// <summary>
        /// Failures such as locked files are logged, not thrown, so Main still returns 0. The
        /// success message is logged even when the folder was already absent.
        /// </summary>
        private static void CleanupStagingRoot(string stagingPath)
        {
            try
            {
                if (Directory.Exists(stagingPath))
                    Directory.Delete(stagingPath, recursive: true);
                Log("Staging folder cleaned up.");
            }
            catch (Exception ex)
            {
                Log($"Warning: could not delete staging folder: {ex.Message}");
            }
        }

        /// <summary>
        /// Timestamps use local time. The log folder is created on every call, so logging works
        /// before anything else has set up the folder.
        /// </summary>
        private static void Log(string message)
        {
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            // Echo to stdout (visible only when run from a terminal), then write to the log file.
            Console.WriteLine(line);
            try
            {
                string? logDir = Path.GetDirectoryName(LogPath);
                if (!string.IsNullOrEmpty(logDir))
                    Directory.CreateDirectory(logDir);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
            catch
            {
                // Never let a log-write failure abort the update itself.
            }
        }

        /// <summary>
        /// The loop stops one short of the end so that args[i + 1] is always in range, which means
        /// a flag given as the last argument is ignored. Unknown arguments are skipped, and a
        /// repeated flag overwrites the earlier value. Example: --revit-pid 1234 --staging-path
        /// "C:\s" gives PID 1234 and path C:\s. A PID that fails to parse stays 0, so Main sees
        /// null.
        /// </summary>
        private static UpdaterOptions? ParseArgs(string[] args)
        {
            var opts = new UpdaterOptions();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--revit-pid" && int.TryParse(args[i + 1], out int pid))
                    opts.RevitPid = pid;
                else if (args[i] == "--staging-path")
                    opts.StagingPath = args[i + 1].Trim('"');
            }
            if (opts.RevitPid == 0 || string.IsNullOrWhiteSpace(opts.StagingPath))
                return null;
            return opts;
        }

        // Extracts a string value for `key` from a flat (non-nested) JSON string.
        private static string? JsonString(string json, string key)
        {
            // Matches: "key": "value"  (handles spaces around colon)
            var m = Regex.Match(json, $"\"{Regex.Escape(key)}\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            // The pattern takes the first "key": "value" pair, allowing backslash escapes inside
            // the quotes; a missing key or a non-string value returns null. During unescaping,
            // double backslashes become a temporary marker first and are restored last, so C:\\new
            // yields C:\new rather than C: followed by a newline and ew.
            if (!m.Success) return null;
            // Unescape standard JSON escape sequences.
            return m.Groups[1].Value
                .Replace("\\\\", "ºCKSLASH\0")
                .Replace("\\/", "/")
                .Replace("\\\"", "\"")
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\t", "\t")
                .Replace("ºCKSLASH\0", "\\");
        }

        /// <summary>
        /// An absent key gives a null property rather than a failure, so Main's checks on
        /// TargetPath and ManifestTargetDir decide validity. An exception during extraction gives
        /// null, which Main handles like a missing TargetPath.
        /// </summary>
        private static PendingUpdateInfo? ParsePendingJson(string json)
        {
            // The pending file is flat JSON — no nested objects — so a simple string-key
            // extractor is sufficient and avoids any .NET Framework version constraints.
            try
            {
                return new PendingUpdateInfo
                {
                    Version           = JsonString(json, "version"),
                    TargetPath        = JsonString(json, "targetPath"),
                    ManifestTargetDir = JsonString(json, "manifestTargetDir"),
                    Sha256            = JsonString(json, "sha256"),
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same scheme as ParsePendingJson. VersionFilePath may be null, which only skips writing
        /// the marker.
        /// </summary>
        private static PendingPackagesInfo? ParsePackagesPendingJson(string json)
        {
            try
            {
                return new PendingPackagesInfo
                {
                    Version         = JsonString(json, "version"),
                    TargetPath      = JsonString(json, "targetPath"),
                    VersionFilePath = JsonString(json, "versionFilePath"),
                    Sha256          = JsonString(json, "sha256"),
                };
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// RevitPid keeps its default of 0 when not supplied, and ParseArgs rejects that value.
    /// </summary>
    internal class UpdaterOptions
    {
        public int RevitPid { get; set; }
        public string StagingPath { get; set; }
    }

    /// <summary>
    /// Filled from pending.json; any property can be null when its key is missing or not a JSON
    /// string.
    /// </summary>
    internal class PendingUpdateInfo
    {
        public string Version           { get; set; }
        public string TargetPath        { get; set; }  // DLL files
        public string ManifestTargetDir { get; set; }  // .addin manifest
        public string Sha256            { get; set; }
    }

    /// <summary>
    /// Filled from packages-pending.json; Version is also the text written to VersionFilePath.
    /// </summary>
    internal class PendingPackagesInfo
    {
        public string Version         { get; set; }
        public string TargetPath      { get; set; }
        public string VersionFilePath { get; set; }
        public string Sha256          { get; set; }
    }
}
