using System.Diagnostics;
using Backend;
using Newtonsoft.Json.Linq;
using SoldaNex.Services;
using Xunit;

namespace SoldaNex.Tests
{
    [Collection("Revit")]
    public class UpdateTests
    {
        /// <summary>
        /// These are the shared per-user paths the update service and updater use. Tests in the
        /// collection clean them up themselves.
        /// </summary>
        private static readonly string LocalData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaNex");
        private static readonly string Staging = Path.Combine(LocalData, "pending-update");
        private static readonly string UpdateLog = Path.Combine(LocalData, "update.log");
        private readonly RevitSession revit;
        public UpdateTests(RevitSession revit) { this.revit = revit; }

        /// <summary>
        /// Each file's content is its own relative path. With no files the directory is never
        /// created, and only a fresh unique path comes back.
        /// </summary>
        private static string Folder(params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), "soldanex-test-" + Guid.NewGuid().ToString("N"));
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), file);
            }
            return dir;
        }

        /// <summary>
        /// Polls up to 200 times at 100 ms, about 20 s. The last check after the loop gives the
        /// result.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// A missing log reads as empty, so Contains assertions fail instead of throwing.
        /// </summary>
        private static string Log() => File.Exists(UpdateLog) ? File.ReadAllText(UpdateLog) : "";

        [Fact]
        public void BootstrapStagesANewerReleaseAndShutdownStartsTheUpdater()
        {
            revit.Backend.Addin = new Offer("9.9.9", Folder("SoldaNex.dll"));
            revit.Backend.Packages = new Offer("2.0.0", Folder("numpy/__init__.py"));
            try
            {
                revit.Restart();
                // Staging runs in the background after bootstrap. Once packages-pending.json
                // exists, pending.json is read without waiting.
                Assert.True(WaitFor(() => File.Exists(Path.Combine(Staging, "packages-pending.json"))));
                foreach (string file in new[] { "SoldaNex.dll", "SoldaNex.addin", "python_dir.txt" })
                    Assert.True(File.Exists(Path.Combine(Staging, "files", file)), file);
                Assert.True(File.Exists(Path.Combine(Staging, "python-packages", "numpy", "__init__.py")));
                JObject pending = JObject.Parse(File.ReadAllText(Path.Combine(Staging, "pending.json")));
                // Sequence equality, so the property order in pending.json is checked too.
                Assert.Equal(new[] { "version", "targetPath", "manifestTargetDir", "sha256" }, pending.Properties().Select(p => p.Name));
                Assert.Equal("9.9.9", (string)pending["version"]);
                Assert.EndsWith(Path.Combine("Autodesk", "Revit", "Addins", "2025", "SoldaNex"), (string)pending["targetPath"]);
                Assert.Equal("2.0.0", (string)JObject.Parse(File.ReadAllText(Path.Combine(Staging, "packages-pending.json")))["version"]);

                // This restart's shutdown launches the updater. The log names this process's PID
                // because the test process hosts Revit.
                revit.Restart();
                string started = $"SoldaNexUpdater started. Revit PID: {Process.GetCurrentProcess().Id}";
                Assert.True(WaitFor(() => Log().Contains(started)), Log());
            }
            finally
            {
                revit.Backend.Addin = revit.Backend.Packages = null;
                // Mono cannot wait for another process to exit, so the updater may already be at work.
                try { Directory.Delete(Staging, true); } catch (IOException) { }
            }
        }

        [Fact]
        public void NothingNewerOrABadChecksumStagesNothing()
        {
            revit.Backend.Addin = new Offer("0.9.0", Folder("SoldaNex.dll"));
            try
            {
                // An offer of 0.9.0 against an installed 1.0.0 is not newer, so no result comes
                // back.
                Assert.Null(UpdateService.CheckForUpdateAsync("2025", "1.0.0").Result);

                // The version check still reports this offer. Staging with this checksum, for both
                // the add-in and the packages, must leave nothing ready.
                var offer = new Offer("9.9.9", Folder("SoldaNex.dll")) { Sha256 = new string('0', 64) };
                revit.Backend.Addin = revit.Backend.Packages = offer;
                UpdateCheckResult result = UpdateService.CheckForUpdateAsync("2025", "1.0.0").Result;
                Assert.Equal("9.9.9", result.LatestVersion);
                UpdateService.DownloadAndStageUpdateAsync(result, RevitSession.Dir, "2025").Wait();
                UpdateService.CheckAndStagePythonPackagesAsync(result).Wait();
                Assert.False(UpdateService.IsAnyUpdatePendingReady());
                Assert.False(Directory.Exists(Path.Combine(Staging, "files")));
            }
            finally
            {
                revit.Backend.Addin = revit.Backend.Packages = null;
            }
        }

        private static Process RunUpdater(string arguments)
        {
            var updater = Process.Start(new ProcessStartInfo(Path.Combine(RevitSession.Dir, "SoldaNexUpdater.exe"), arguments) { UseShellExecute = false });
            // A hung updater fails the test after 60 s.
            Assert.True(updater.WaitForExit(60000));
            return updater;
        }

        [Fact]
        public void UpdaterAppliesTheStagedFilesAfterRevitExited()
        {
            string staging = Folder("files/SoldaNex.dll", "files/SoldaNex.addin", "files/Settings/Settings.xml", "python-packages/numpy/__init__.py");
            string target = Folder("Settings/Settings.xml");
            // These folders are never created, so the updater must create them when it copies.
            string manifests = Folder(), packages = Folder(), versionFile = Path.Combine(Folder(), "packages-version.txt");
            // Both staging and target hold Settings.xml. The assertion below requires the user's
            // copy to survive.
            File.WriteAllText(Path.Combine(target, "Settings", "Settings.xml"), "the user's settings");
            File.WriteAllText(Path.Combine(staging, "pending.json"), new JObject { ["version"] = "9.9.9", ["targetPath"] = target, ["manifestTargetDir"] = manifests, ["sha256"] = "" }.ToString());
            File.WriteAllText(Path.Combine(staging, "packages-pending.json"), new JObject { ["version"] = "2.0.0", ["targetPath"] = packages, ["versionFilePath"] = versionFile }.ToString());
            // The PID of a process that has already exited, so the updater does not wait for
            // Revit.
            Process exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false });
            exited.WaitForExit();

            Assert.Equal(0, RunUpdater($"--revit-pid {exited.Id} --staging-path \"{staging}\"").ExitCode);
            Assert.True(File.Exists(Path.Combine(target, "SoldaNex.dll")));
            Assert.Equal("the user's settings", File.ReadAllText(Path.Combine(target, "Settings", "Settings.xml")));
            // The .addin manifest goes to the manifest folder, never to the target.
            Assert.True(File.Exists(Path.Combine(manifests, "SoldaNex.addin")));
            Assert.False(File.Exists(Path.Combine(target, "SoldaNex.addin")));
            Assert.True(File.Exists(Path.Combine(packages, "numpy", "__init__.py")));
            Assert.Equal("2.0.0", File.ReadAllText(versionFile));
            Assert.Contains("DLL update v9.9.9 applied successfully.", Log());
            Assert.False(Directory.Exists(staging));

            // pending.json without its files: nothing is claimed, and the staging stays.
            string broken = Folder("pending.json");
            File.WriteAllText(Path.Combine(broken, "pending.json"), new JObject { ["version"] = "8.8.8", ["targetPath"] = target, ["manifestTargetDir"] = manifests }.ToString());
            Assert.Equal(0, RunUpdater($"--revit-pid {exited.Id} --staging-path \"{broken}\"").ExitCode);
            Assert.DoesNotContain("v8.8.8 applied successfully", Log());
            Assert.True(File.Exists(Path.Combine(broken, "pending.json")));

            // With no arguments the updater exits with 1.
            Assert.Equal(1, RunUpdater("").ExitCode);
        }
    }
}
