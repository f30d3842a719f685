using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Backend;
using Newtonsoft.Json.Linq;
using SoldaNex.Services;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The add-in keeps its state in statics: one test at a time, in the order of ByName.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("SoldaNex.Tests.ByName", "SoldaNex.Tests")]

namespace SoldaNex.Tests
{
    /// <summary>
    /// Runs the tests by class, then method name. pythonnet starts once per process and
    /// SessionManager.Cleanup stops it for good, so the classes that run scripts (PythonTests,
    /// RelayTests) come before those that shut the session down (SessionTests, UpdateTests).
    /// </summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
            => testCases.OrderBy(t => t.TestMethod.TestClass.Class.Name, StringComparer.Ordinal)
                .ThenBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    [CollectionDefinition("Revit")]
    public class RevitCollection : ICollectionFixture<RevitSession> { }

    /// <summary>
    /// One Revit stand-in for the run: the sample model open, a backend stand-in the add-in is pointed
    /// at, and an STA "main thread" that runs raised external events as the host does.
    /// </summary>
    public sealed class RevitSession : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        public readonly Application App = new Application("2025", "25.0.40.0", "tester");
        public readonly UIApplication UiApp;
        public readonly BackendServer Backend = new BackendServer(FreePort());
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private volatile bool stopped;

        public RevitSession()
        {
            Backend.Start();
            Environment.SetEnvironmentVariable("SOLDANEX_BACKEND_URL", Backend.BaseUrl);
            UiApp = new UIApplication(App);
            OpenSample();
            var main = new Thread(() =>
            {
                while (!stopped)
                {
                    ExternalEvent.RunRaised(UiApp, 20);
                    while (work.TryTake(out Action action)) action();
                }
            }) { IsBackground = true };
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Start();
        }

        public static readonly string SampleModel = Path.Combine(Dir, "sample-model.json");

        /// <summary>The sample model (a fresh copy when it was closed and opened again).</summary>
        public Document Doc => App.Documents.First(d => d.Title == "Sample House");

        public Document OpenSample() => UiApp.OpenAndActivateDocument(SampleModel).Document;

        /// <summary>Writes a small model file whose active view is the one named "Plan".</summary>
        public string WriteModel(string title, params object[] elements)
        {
            string file = Path.Combine(Path.GetTempPath(), title + "-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, JObject.FromObject(new { title, path = "/projects/" + title + ".rvt", activeView = "Plan", elements }).ToString());
            return file;
        }

        /// <summary>Stops the session on the main thread, as App.OnShutdown does, and starts it again.</summary>
        public void Restart()
        {
            OnMain(SessionManager.Cleanup);
            Start();
        }

        public static string Jwt(object claims)
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JObject.FromObject(claims).ToString()))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "eyJhbGciOiJub25lIn0." + payload + ".c2ln";
        }

        /// <summary>POST /pair with a token for the account sub, bound to this machine unless another fingerprint is given.</summary>
        public JObject Pair(string sub, bool takeOver = false, string fingerprint = null, string nonce = null)
        {
            string token = Jwt(new { sub, machine_fingerprint = fingerprint ?? MachineIdentity.GetMachineId(), exp = 1900000000 });
            return Call(HttpMethod.Post, "/pair", new { token, backendUrl = Backend.BaseUrl, nonce = nonce ?? Server.PairingNonce, takeOver });
        }

        public PythonExecutionServer Server => (PythonExecutionServer)typeof(SessionManager)
            .GetField("server", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Bootstraps the session and waits for the local server to answer.</summary>
        public void Start()
        {
            SessionManager.Bootstrap(UiApp);
            // Not before the listener is up: Mono's listener can fail on a connection that comes while it starts.
            for (int i = 0; i < 100 && !(Server.IsRunning && Answers()); i++) Thread.Sleep(100);
        }

        public bool Answers()
        {
            try { return http.GetAsync("http://localhost:8080/health").Result.IsSuccessStatusCode; }
            catch (Exception) { return false; }
        }

        /// <summary>Runs the action on the Revit main thread and waits for it.</summary>
        public T OnMain<T>(Func<T> action)
        {
            var done = new TaskCompletionSource<T>();
            work.Add(() => { try { done.SetResult(action()); } catch (Exception ex) { done.SetException(ex); } });
            return done.Task.GetAwaiter().GetResult();
        }

        public void OnMain(Action action) => OnMain(() => { action(); return 0; });

        /// <summary>Queues a pause of the main thread: raised events wait until the returned gate is set.</summary>
        public ManualResetEventSlim HoldMain()
        {
            var gate = new ManualResetEventSlim(false);
            var held = new ManualResetEventSlim(false);
            work.Add(() => { held.Set(); gate.Wait(); });
            held.Wait();
            return gate;
        }

        public HttpResponseMessage Send(HttpMethod method, string path, string body = null, bool withSecret = true)
        {
            var request = new HttpRequestMessage(method, "http://localhost:8080" + path);
            if (withSecret) request.Headers.Add("X-SoldaNex-Session", Server.SessionSecret);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return http.SendAsync(request).Result;
        }

        public JObject Call(HttpMethod method, string path, object body = null)
        {
            string json = body == null ? null : body as string ?? JObject.FromObject(body).ToString();
            return JObject.Parse(Send(method, path, json).Content.ReadAsStringAsync().Result);
        }

        public JObject Execute(object request) => Call(HttpMethod.Post, "/execute-python", request);

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            OnMain(SessionManager.Cleanup);
            stopped = true;
            Backend.Dispose();
        }
    }
}
