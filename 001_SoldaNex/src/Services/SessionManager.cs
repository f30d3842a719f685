using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Autodesk.Revit.UI;

namespace SoldaNex.Services
{
    /// <summary>
    /// The add-in's session in this Revit process: the local server with its Revit handlers, the cloud
    /// relay once paired, and the update check. Bootstrapped once Revit is up, cleaned up at shutdown.
    /// </summary>
    public static class SessionManager
    {
        private const int Port = 8080;
        private const string DashboardUrl = "https://dashboard.frontend.example/";

        private static readonly object sessionLock = new object();
        private static PythonExecutionServer server;
        private static RelayClient relay;

        // Formatted as App formats the add-in's version.
        private static readonly string AddinVersion =
            typeof(SessionManager).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        private static readonly string AddinDir = Path.GetDirectoryName(typeof(SessionManager).Assembly.Location);

        /// <summary>One id per Revit process, reported in /health.</summary>
        public static string InstanceId { get; } = Guid.NewGuid().ToString("N");

        /// <summary>The account (token subject) the running relay is signed in to; null while no relay runs.</summary>
        public static string LiveRelaySubject
        {
            get
            {
                RelayClient current = relay;
                return current != null && current.IsRunning ? GetTokenSubject(current.Token) : null;
            }
        }

        public static string GetTokenSubject(string token) => JwtUtil.ReadClaim(token, "sub");

        public static void Bootstrap(UIApplication uiApp)
        {
            lock (sessionLock)
            {
                if (server != null) return;

                var revitHandler = new RevitHandler(uiApp);
                var captureHandler = new ViewCaptureEventHandler();
                var started = new PythonExecutionServer(ExternalEvent.Create(revitHandler), ExternalEvent.Create(captureHandler));
                started.DevicePaired += OnDevicePaired;
                server = started;
                // Start awaits the listener loop, so it runs off Revit's thread.
                Task.Run(() => started.Start(Port));

                DeviceTokenConfig device = new ConfigService().LoadDeviceToken();
                if (device != null)
                    StartRelay(device.Token, device.BackendUrl);
            }

            string revitYear = uiApp.Application.VersionNumber;
            UpdateService.CleanStaleDllStaging(AddinVersion);
            Task.Run(async () =>
            {
                UpdateCheckResult result = await UpdateService.CheckForUpdateAsync(revitYear, AddinVersion);
                await UpdateService.DownloadAndStageUpdateAsync(result, AddinDir, revitYear);
                await UpdateService.CheckAndStagePythonPackagesAsync(result);
            });
        }

        /// <summary>Opens the dashboard with the local port and this session's secret in the address fragment.</summary>
        public static void OpenDashboard()
        {
            PythonExecutionServer current = server
                ?? throw new InvalidOperationException("SoldaNex has not started yet. Wait until Revit has finished loading, then try again.");
            Process.Start(DashboardUrl + "#port=" + Port + "&session=" + Uri.EscapeDataString(current.SessionSecret));
        }

        public static void Cleanup()
        {
            lock (sessionLock)
            {
                relay?.Stop();
                relay = null;
                server?.Stop();
                server = null;
            }
            RevitHandler.Cleanup();
            MinimalPythonExecutor.ShutdownSession();

            if (UpdateService.IsStagedUpdateNewerThan(AddinVersion) || UpdateService.IsPackagesPendingReady())
                UpdateService.LaunchUpdaterOnShutdown(AddinDir);
        }

        private static void OnDevicePaired(string token, string backendUrl)
        {
            // exp is seconds since 1970 (UTC).
            long.TryParse(JwtUtil.ReadClaim(token, "exp"), out long exp);
            new ConfigService().SaveDeviceToken(token, DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime, backendUrl);
            lock (sessionLock)
            {
                StartRelay(token, backendUrl);
            }
        }

        private static void StartRelay(string token, string backendUrl)
        {
            relay?.Stop();
            relay = null;
            if (server == null || string.IsNullOrEmpty(backendUrl)) return;
            relay = new RelayClient(server, token, backendUrl);
            relay.Start();
        }
    }
}
