using System.Net.Http;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using SoldaNex.Services;
using Xunit;

namespace SoldaNex.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time and share this session, which several tests
    /// stop and restart.
    /// </summary>
    [Collection("Revit")]
    public class SessionTests
    {
        private readonly RevitSession revit;
        public SessionTests(RevitSession revit) { this.revit = revit; }

        [Fact]
        public void RibbonIconsAreEmbeddedAndHelpFallsBackOnline()
        {
            // GetManifestResourceStream returns null for a missing name, so an icon that isn't
            // embedded fails at the Read below.
            foreach (string name in new[] { "SoldaNex.Resources.RibbonIcon.png", "SoldaNex.Resources.RibbonIconSmall.png" })
            using (Stream icon = typeof(App).Assembly.GetManifestResourceStream(name))
            {
                var signature = new byte[8];
                Assert.Equal(8, icon.Read(signature, 0, 8));
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, signature);
            }
            // A null result is the case the test name calls falling back online.
            Assert.Null(App.FindBundledHelpFile());
        }

        [Fact]
        public void HealthAnswersUntilShutdownThenThePortCloses()
        {
            // /health is sent without the secret and must still answer.
            JObject health = JObject.Parse(revit.Send(HttpMethod.Get, "/health", withSecret: false).Content.ReadAsStringAsync().Result);
            Assert.Equal("healthy", (string)health["status"]);
            Assert.Equal(MachineIdentity.GetMachineId(), (string)health["currentMachineFingerprint"]);
            Assert.Equal("2025", (string)health["revitVersion"]);
            Assert.Equal(revit.Server.PairingNonce, (string)health["pairingNonce"]);
            Assert.Equal(SessionManager.InstanceId, (string)health["serverInstanceId"]);

            try
            {
                // Revit calls OnShutdown on its main thread.
                var app = new App();
                Assert.Equal(Result.Succeeded, revit.OnMain(() => app.OnShutdown(null)));
                // After shutdown nothing may answer on the port.
                Assert.False(revit.Answers());
                // View events are unhooked: the cached view no longer follows the active view.
                revit.UiApp.ActiveUIDocument.ActiveView = (View)revit.Doc.GetElement(new ElementId(301));
                Assert.Equal("Level 1", RevitHandler.GetCachedActiveViewName());
            }
            finally
            {
                // Restore the original view and restart the server, so that later tests in the
                // collection find a running session.
                revit.UiApp.ActiveUIDocument.ActiveView = (View)revit.Doc.GetElement(new ElementId(300));
                revit.Start();
            }
            Assert.True(revit.Answers());
        }

        [Fact]
        public void ProtectedEndpointsNeedTheSessionSecret()
        {
            Assert.Equal(401, (int)revit.Send(HttpMethod.Get, "/revit-info", withSecret: false).StatusCode);
            Assert.Equal(401, (int)revit.Send(HttpMethod.Post, "/execute-python", "{\"pythonCode\":\"print(1)\"}", withSecret: false).StatusCode);
            // The same request succeeds once the secret is sent, so the 401s come only from the
            // missing secret.
            Assert.Equal(200, (int)revit.Send(HttpMethod.Get, "/revit-info").StatusCode);
        }

        [Fact]
        public void PairingChecksNonceAndMachineThenSavesTheDeviceToken()
        {
            // The nonce is checked before the fingerprint. Each failed attempt must leave nothing
            // saved for the successful pairing below.
            JObject wrongNonce = revit.Pair("alice", nonce: "guessed");
            Assert.False((bool)wrongNonce["success"]);
            Assert.Equal("Unauthorized: invalid nonce", (string)wrongNonce["message"]);

            JObject otherMachine = revit.Pair("alice", fingerprint: "another-machine");
            Assert.False((bool)otherMachine["success"]);
            Assert.Equal("Unauthorized: token not bound to this machine", (string)otherMachine["message"]);

            JObject paired = revit.Pair("alice", takeOver: true);
            Assert.True((bool)paired["success"]);
            DeviceTokenConfig saved = new ConfigService().LoadDeviceToken();
            Assert.Equal("alice", SessionManager.GetTokenSubject(saved.Token));
            // ToUniversalTime keeps the comparison independent of the machine's time zone.
            Assert.Equal(new DateTime(2030, 3, 17, 17, 46, 40, DateTimeKind.Utc), saved.TokenExpiresAt.Value.ToUniversalTime());
            Assert.Equal(revit.Backend.BaseUrl, saved.BackendUrl);
            Assert.True(RelayClient.IsEnabled());
            Assert.Equal("alice", SessionManager.LiveRelaySubject);
        }

        [Fact]
        public void RibbonButtonBeforeBootstrapShowsATaskDialogAndFails()
        {
            TextWriter console = Console.Out;
            var shown = new StringWriter();
            // Cleanup runs on the main thread and tears the session down, so the command below
            // finds no server.
            revit.OnMain(SessionManager.Cleanup);
            try
            {
                // TaskDialog text reaches Console here, so redirecting Console captures what the
                // user would see.
                Console.SetOut(shown);
                string message = "";
                Result result = new LaunchCommand().Execute(new ExternalCommandData(revit.UiApp), ref message, new ElementSet());
                Assert.Equal(Result.Failed, result);
            }
            finally
            {
                // Console is restored before the restart so restart output isn't mixed into the
                // captured dialog text.
                Console.SetOut(console);
                revit.Start();
            }
            Assert.Contains("[TaskDialog] SoldaNex Error: Could not open the SoldaNex dashboard", shown.ToString());
            Assert.Contains("has not started", shown.ToString());
        }
    }
}
