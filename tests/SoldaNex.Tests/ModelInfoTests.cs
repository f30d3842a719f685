using System.Net.Http;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoldaNex.Tests
{
    [Collection("Revit")]
    public class ModelInfoTests
    {
        private readonly RevitSession revit;
        public ModelInfoTests(RevitSession revit) { this.revit = revit; }

        /// <summary>
        /// The fixed first eight bytes of every PNG file, so the capture must decode to a real
        /// image.
        /// </summary>
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Without a view name this still sends a body, an empty one, which must mean "the active
        /// view".
        /// </summary>
        private JObject Capture(string viewName = null)
            => revit.Call(HttpMethod.Post, "/capture-view", viewName == null ? "" : new JObject { ["viewName"] = viewName }.ToString());

        /// <summary>
        /// Counts capture files left in the temp folder; a capture must not leave one behind.
        /// </summary>
        private static int TempCaptures() => Directory.GetFiles(Path.GetTempPath(), "soldanex_capture_*").Length;

        [Fact]
        public void RevitInfoDescribesTheActiveModel()
        {
            JObject info = revit.Call(HttpMethod.Get, "/revit-info");
            Assert.Equal("Sample House", (string)info["documentTitle"]);
            Assert.Equal("/projects/Sample House.rvt", (string)info["documentPath"]);
            Assert.False((bool)info["isFamilyDocument"]);
            Assert.False((bool)info["isWorkshared"]);
            Assert.Equal("Metric", (string)info["units"]);
            Assert.Equal(2, (int)info["phaseCount"]);
            Assert.Equal(4, (int)info["viewCount"]);
            Assert.Equal(2, (int)info["levelCount"]);
            Assert.Equal(13, (int)info["elementCount"]);
            Assert.Equal("Level 1", (string)info["currentViewName"]);
            Assert.Equal("FloorPlan", (string)info["currentViewType"]);
            Assert.Equal("2025", (string)info["version"]);
            JToken link = Assert.Single(info["revitLinks"]);
            Assert.Equal("Structure.rvt", (string)link["name"]);
            Assert.True((bool)link["isLoaded"]);
            Assert.Equal(700, (long)link["elementId"]);

            // The context endpoint must answer without the session header.
            JObject context = JObject.Parse(revit.Send(HttpMethod.Get, "/revit-context", withSecret: false).Content.ReadAsStringAsync().Result);
            Assert.Equal("2025", (string)context["version"]);
            Assert.Equal("Sample House", (string)context["documentTitle"]);
        }

        [Fact]
        public void RefreshViewCatchesUpWithTheActiveView()
        {
            // Without the view events, only the raised refresh can bring the cache up to date.
            RevitHandler.UnsubscribeFromViewEvents();
            try
            {
                // Switches the view directly; with the events gone, the next assertion still sees
                // the cached "Level 1".
                revit.UiApp.ActiveUIDocument.ActiveView = (View)revit.Doc.GetElement(new ElementId(301));
                Assert.Equal("Level 1", (string)revit.Call(HttpMethod.Get, "/revit-info")["currentViewName"]);
                Assert.True((bool)revit.Call(HttpMethod.Post, "/refresh-view")["success"]);
                Assert.Equal("Level 2", (string)revit.Call(HttpMethod.Get, "/revit-info")["currentViewName"]);
            }
            finally
            {
                revit.UiApp.ActiveUIDocument.ActiveView = (View)revit.Doc.GetElement(new ElementId(300));
                // Back to the first view and a fresh session, so later tests start from the state
                // they expect.
                revit.Restart();
            }
        }

        [Fact]
        public void CaptureFindsTheActiveNamedOr3DView()
        {
            int before = TempCaptures();
            JObject active = Capture();
            Assert.True((bool)active["success"], (string)active["error"]);
            Assert.Equal("Level 1", (string)active["viewName"]);
            Assert.Equal(PngSignature, Convert.FromBase64String((string)active["imageBase64"]).Take(8).ToArray());

            // Matching ignores case and finds sheets by number, by number and name, or by part of
            // a name; "3D" and "Isometric" both reach "{3D}".
            Assert.Equal("Level 2", (string)Capture("level 2")["viewName"]);
            Assert.Equal("FLOOR PLAN", (string)Capture("A101")["viewName"]);
            Assert.Equal("FLOOR PLAN", (string)Capture("A101 - FLOOR PLAN")["viewName"]);
            Assert.Equal("FLOOR PLAN", (string)Capture("floor")["viewName"]);
            Assert.Equal("{3D}", (string)Capture("3D")["viewName"]);
            Assert.Equal("{3D}", (string)Capture("Isometric")["viewName"]);
            Assert.Equal(before, TempCaptures());

            // Two requests at once, while Revit is busy: each gets its own view.
            ManualResetEventSlim busy = revit.HoldMain();
            Task<JObject> level2 = Task.Run(() => Capture("Level 2"));
            Task<JObject> sheet = Task.Run(() => Capture("A101"));
            // Gives both requests time to be queued before the main thread is released.
            Thread.Sleep(1000);
            busy.Set();
            Assert.Equal("Level 2", (string)level2.Result["viewName"]);
            Assert.Equal("FLOOR PLAN", (string)sheet.Result["viewName"]);
        }

        [Fact]
        public void CaptureOfAnUnknownViewSuggestsCloseNames()
        {
            JObject missing = Capture("Levl 3");
            Assert.False((bool)missing["success"]);
            Assert.StartsWith("View 'Levl 3' not found. Did you mean:", (string)missing["error"]);
            // At least one and at most five suggestions.
            Assert.InRange(missing["suggestions"].Count(), 1, 5);
            Assert.Contains("Level 1", missing["suggestions"].Select(s => (string)s));
        }

        [Fact]
        public void CaptureOf3DInAModelWithoutOneUsesATemporaryView()
        {
            // Has a 3D view type but no 3D view, so the capture must make one and name it after
            // that type.
            string model = revit.WriteModel("Shed",
                new { id = 10, @class = "ViewPlan", name = "Plan", category = "Views" },
                new { id = 11, @class = "ViewFamilyType", name = "3D View", viewFamily = "ThreeDimensional" });
            Document shed = revit.UiApp.OpenAndActivateDocument(model).Document;
            try
            {
                JObject captured = Capture("3D");
                Assert.True((bool)captured["success"], (string)captured["error"]);
                Assert.Equal("3D View", (string)captured["viewName"]);
                // The answer goes out before the handler deletes the view: let the handler finish.
                revit.OnMain(() => { });
                Assert.Empty(new FilteredElementCollector(shed).OfClass(typeof(View3D)));
            }
            finally
            {
                shed.Close(false);
                // A closed model comes back as a fresh copy from the file.
                revit.OpenSample();
            }
        }

        [Fact]
        public void WithoutAnActiveDocumentInfoAndCaptureSaySo()
        {
            // Reopened in finally, since later tests need the sample model active.
            revit.Doc.Close(false);
            try
            {
                JObject info = revit.Call(HttpMethod.Get, "/revit-info");
                Assert.Equal("No Active Document", (string)info["documentTitle"]);
                Assert.Equal("2025", (string)info["version"]);
                Assert.Equal("No active document", (string)Capture()["error"]);
            }
            finally
            {
                revit.OpenSample();
            }
        }
    }
}
