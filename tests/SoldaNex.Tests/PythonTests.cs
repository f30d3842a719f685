using System.Net.Http;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SoldaNex.Tests
{
    [Collection("Revit")]
    public class PythonTests
    {
        private readonly RevitSession revit;
        public PythonTests(RevitSession revit) { this.revit = revit; }

        [Fact]
        public void ScriptReadsTheModel()
        {
            JObject answer = revit.Execute(new { pythonCode = "for l in FilteredElementCollector(doc).OfClass(Level):\n    print(l.Name)" });
            Assert.True((bool)answer["success"], (string)answer["message"]);
            Assert.Equal("Level 1\nLevel 2", (string)answer["message"]);
            Assert.False((bool)answer["modifiedRevitModel"]);
        }
    }
}
