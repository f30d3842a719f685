using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using SoldaNex.Services;
using Xunit;

namespace SoldaNex.Tests
{
    [Collection("Revit")]
    public class RelayTests
    {
        private readonly RevitSession revit;
        /// <summary>
        /// The relay call waits for the add-in's answer, which can take longer than the default
        /// timeout.
        /// </summary>
        private readonly HttpClient dashboard = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        public RelayTests(RevitSession revit) { this.revit = revit; }

        /// <summary>The dashboard's side: queue a request on the backend stand-in and wait for the add-in's answer.</summary>
        private JObject SendThroughBackend(string path, object body = null)
        {
            // Without a body the relay gets a JSON null, not a missing field.
            string json = new JObject { ["path"] = path, ["body"] = body == null ? null : JToken.FromObject(body) }.ToString();
            HttpResponseMessage answer = dashboard.PostAsync(revit.Backend.BaseUrl + "/api/relay/send", new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return JObject.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PairedAddinAnswersRequestsFromTheBackend()
        {
            // Takes over, so the test passes whichever account an earlier test paired.
            Assert.True((bool)revit.Pair("alice", takeOver: true)["success"]);

            Assert.Equal("Sample House", (string)SendThroughBackend("/revit-info")["documentTitle"]);
            JObject executed = SendThroughBackend("/execute-python", new { pythonCode = "print(doc.Title)" });
            Assert.True((bool)executed["success"], (string)executed["message"]);
            Assert.Equal("Sample House", (string)executed["message"]);
            // Paths the add-in does not serve come back as an error, not a failed relay.
            Assert.Equal("Endpoint not found", (string)SendThroughBackend("/delete-everything")["error"]);
        }

        [Fact]
        public void PairingAnotherAccountNeedsATakeOver()
        {
            Assert.True((bool)revit.Pair("alice", takeOver: true)["success"]);
            Assert.Equal("alice", SessionManager.LiveRelaySubject);

            JObject refused = revit.Pair("bob");
            Assert.False((bool)refused["success"]);
            Assert.Equal("PAIRED_TO_OTHER_ACCOUNT", (string)refused["code"]);
            Assert.Equal("alice", SessionManager.LiveRelaySubject);

            Assert.True((bool)revit.Pair("bob", takeOver: true)["success"]);
            Assert.Equal("bob", SessionManager.LiveRelaySubject);
            // The device token saved to disk now carries the new account.
            Assert.Equal("bob", SessionManager.GetTokenSubject(new ConfigService().LoadDeviceToken().Token));
            Assert.Equal("Sample House", (string)SendThroughBackend("/revit-info")["documentTitle"]);
        }
    }
}
