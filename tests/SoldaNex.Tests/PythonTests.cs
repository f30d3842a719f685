using System.Net.Http;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoldaNex.Tests
{
    [Collection("Revit")]
    public class PythonTests
    {
        private const string RenameLevel2 = "lvl = doc.GetElement(ElementId(201))\nlvl.Name = 'Upper Floor'\n";
        private readonly RevitSession revit;
        public PythonTests(RevitSession revit) { this.revit = revit; }

        private string Level2Name => revit.Doc.GetElement(new ElementId(201)).Name;

        [Fact]
        public void ScriptReadsTheModel()
        {
            JObject answer = revit.Execute(new { pythonCode = "for l in FilteredElementCollector(doc).OfClass(Level):\n    print(l.Name)" });
            Assert.True((bool)answer["success"], (string)answer["message"]);
            // Printed lines are joined by "\n" with no trailing newline.
            Assert.Equal("Level 1\nLevel 2", (string)answer["message"]);
            Assert.False((bool)answer["modifiedRevitModel"]);
        }

        [Fact]
        public void ScriptThatChangesTheModelCommitsAndRunsTheVerification()
        {
            try
            {
                JObject answer = revit.Execute(new
                {
                    pythonCode = RenameLevel2 + "print('renamed')",
                    verificationCode = "print('changed', [i.Value for i in nexus_changes()['changed']], doc.GetElement(ElementId(201)).Name)"
                });
                Assert.True((bool)answer["success"], (string)answer["message"]);
                Assert.True((bool)answer["modifiedRevitModel"]);
                // Script output, a blank line, then the verification output; nexus_changes lists
                // the one renamed element, 201.
                Assert.Equal("renamed\n\nchanged [201] Upper Floor", (string)answer["message"]);
                Assert.Equal("Upper Floor", Level2Name);
            }
            finally
            {
                // Restores the name with another script, so the check after finally also shows
                // that scripts commit.
                revit.Execute(new { pythonCode = "doc.GetElement(ElementId(201)).Name = 'Level 2'" });
            }
            Assert.Equal("Level 2", Level2Name);
        }

        [Fact]
        public void ScriptThatRaisesRollsBackWithTheCauseAndLine()
        {
            JObject answer = revit.Execute(new { pythonCode = RenameLevel2 + "raise ValueError('no such wall')" });
            Assert.False((bool)answer["success"]);
            string message = (string)answer["message"];
            Assert.StartsWith("Transaction rolled back due to error", message);
            Assert.Contains("ValueError: no such wall", message);
            Assert.Contains("Likely script line: 3", message);
            Assert.Equal("Level 2", Level2Name);
        }

        [Fact]
        public void AbortedUnsafeBrokenOrEmptyScriptsChangeNothing()
        {
            JObject aborted = revit.Execute(new { pythonCode = RenameLevel2 + "nexus_abort('no walls on Level 3')" });
            Assert.Equal("Script aborted before commit (model unchanged): no walls on Level 3", (string)aborted["message"]);
            Assert.False((bool)aborted["success"]);
            // The rename ran before the abort but was rolled back.
            Assert.Equal("Level 2", Level2Name);

            JObject unsafeScript = revit.Execute(new { pythonCode = "import subprocess\nsubprocess.call(['ls'])" });
            Assert.Equal("Error: Potentially unsafe operation detected: subprocess", (string)unsafeScript["message"]);
            // os commands and deletions, imported by name, through an alias, or called on os itself.
            Assert.Equal("Error: Potentially unsafe operation detected: os.system", (string)revit.Execute(new { pythonCode = "from os import system\nsystem('true')" })["message"]);
            Assert.Equal("Error: Potentially unsafe operation detected: o.system", (string)revit.Execute(new { pythonCode = "import os as o\no.system('true')" })["message"]);
            Assert.Equal("Error: Potentially unsafe operation detected: os.remove", (string)revit.Execute(new { pythonCode = "import os\nos.remove('notes.txt')" })["message"]);

            JObject syntax = revit.Execute(new { pythonCode = RenameLevel2 + "print('x'" });
            Assert.StartsWith("Syntax error (script not executed): line 3", (string)syntax["message"]);
            Assert.False((bool)syntax["success"]);
            Assert.Equal("Level 2", Level2Name);

            JObject empty = revit.Execute(new { pythonCode = "" });
            Assert.Equal("Python code is required", (string)empty["message"]);
        }

        [Fact]
        public void HelpersInspectParametersAndExportTheView()
        {
            JObject answer = revit.Execute(new
            {
                pythonCode = "nexus_inspect(FilteredElementCollector(doc).OfClass(Wall), ['length', 'width'])\n" +
                             "import base64\nprint('png', base64.b64decode(nexus_export_view())[:4] == b'\\x89PNG')"
            });
            string message = (string)answer["message"];
            Assert.True((bool)answer["success"], message);
            // Three walls of one type: one type inspected.
            Assert.Contains("Inspecting 1 unique element types from 3 total elements", message);
            Assert.Contains("=== ELEMENT: 600 (Walls) ===", message);
            Assert.Contains("--- INSTANCE PARAMETERS ---\nLength: 10\n", message);
            Assert.Contains("--- TYPE PARAMETERS ---\nWidth: 0.2\n", message);
            // Only the requested parameters are listed.
            Assert.DoesNotContain("Comments", message);
            Assert.EndsWith("png True", message);
        }

        [Fact]
        public void ScriptIsRefusedWhenItsDocumentIsClosedOrNoLongerActive()
        {
            string annex = revit.WriteModel("Annex", new { id = 10, @class = "ViewPlan", name = "Plan", category = "Views" });
            try
            {
                // The task starts in the Annex; the Annex is closed before Revit gets to run it.
                revit.UiApp.OpenAndActivateDocument(annex);
                // The Annex is closed while the main thread is held, after the script was queued
                // for it.
                JObject closed = RunAfter(() => revit.UiApp.ActiveUIDocument.Document.Close(false), "Annex");
                Assert.StartsWith("Error: The document this task started in ('Annex') is no longer open.", (string)closed["message"]);

                // The task starts in the sample model; the user switches to the Annex meanwhile.
                revit.OpenSample();
                JObject switched = RunAfter(() => revit.UiApp.OpenAndActivateDocument(annex), "Sample House");
                Assert.StartsWith("Error: SoldaNex needs the document 'Sample House' active to run this safely, but Revit is now showing 'Annex'.", (string)switched["message"]);
                Assert.False((bool)switched["success"]);
            }
            finally
            {
                revit.UiApp.OpenAndActivateDocument(annex).Document.Close(false);
                revit.OpenSample();
            }
        }

        /// <summary>Sends a script while Revit's main thread is busy, does something meanwhile, then lets Revit run it.</summary>
        private JObject RunAfter(Action meanwhile, string targetDocumentTitle)
        {
            ManualResetEventSlim busy = revit.HoldMain();
            Task<JObject> answer = Task.Run(() => revit.Execute(new { pythonCode = "print(doc.Title)", targetDocumentTitle }));
            // Time for the request to reach the add-in and raise its event before the document
            // changes.
            Thread.Sleep(1500);
            meanwhile();
            busy.Set();
            return answer.Result;
        }

        [Fact]
        public void RunningScriptRefusesASecondOneAndStopsOnCancel()
        {
            // With nothing running, cancel reports false.
            Assert.False((bool)revit.Call(HttpMethod.Post, "/cancel-python")["cancelled"]);

            Task<JObject> running = Task.Run(() => revit.Execute(new { pythonCode = RenameLevel2 + "while True:\n    pass" }));
            // Gives the endless loop time to start, so the second script finds the first still
            // running.
            Thread.Sleep(2000);
            JObject second = revit.Execute(new { pythonCode = "print(1)" });
            Assert.StartsWith("SoldaNex is still running the previous script in Revit.", (string)second["message"]);

            Assert.True((bool)revit.Call(HttpMethod.Post, "/cancel-python")["cancelled"]);
            JObject stopped = running.Result;
            Assert.False((bool)stopped["success"]);
            Assert.Equal("Execution stopped by user (model unchanged).", (string)stopped["message"]);
            // Cancelling rolls back the rename made before the loop.
            Assert.Equal("Level 2", Level2Name);
        }
    }
}
