using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SoldaNex.Services
{
    /// <summary>
    /// The cloud relay: asks the backend for the requests the dashboard sent to this device, runs each
    /// through the local server's handlers and posts the answer back. It runs with the paired device
    /// token until stopped or until the backend refuses the token.
    /// </summary>
    public sealed class RelayClient
    {
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        private static readonly TimeSpan RetryPause = TimeSpan.FromSeconds(2);

        private readonly PythonExecutionServer server;
        private readonly string backendUrl;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private volatile bool running;

        public RelayClient(PythonExecutionServer server, string token, string backendUrl)
        {
            this.server = server;
            Token = token;
            this.backendUrl = backendUrl.TrimEnd('/');
        }

        public string Token { get; }
        public bool IsRunning => running;

        /// <summary>
        /// True when a device token is stored: this instance is paired and runs over the relay.
        /// </summary>
        public static bool IsEnabled() => new ConfigService().LoadDeviceToken() != null;

        public void Start()
        {
            running = true;
            Task.Run(RunAsync);
        }

        public void Stop()
        {
            running = false;
            stop.Cancel();
        }

        private async Task RunAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    using (HttpResponseMessage next = await SendAsync(HttpMethod.Get, "/api/relay/next", null))
                    {
                        if (next.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            ExecutionDiagnostics.Write("RELAY  backend refused the device token (401); relay stopped");
                            break;
                        }
                        // 204: nothing queued yet, ask again.
                        if (next.StatusCode == HttpStatusCode.NoContent)
                            continue;
                        next.EnsureSuccessStatusCode();

                        JObject relayed = JObject.Parse(await next.Content.ReadAsStringAsync());
                        string answer = await DispatchAsync((string)relayed["path"], relayed["body"]);
                        using (HttpResponseMessage posted = await SendAsync(HttpMethod.Post,
                            "/api/relay/result/" + Uri.EscapeDataString((string)relayed["id"]), answer))
                        {
                            posted.EnsureSuccessStatusCode();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ExecutionDiagnostics.Write($"RELAY  {ex.GetType().Name}: {ex.Message}; retrying");
                    try { await Task.Delay(RetryPause, stop.Token); }
                    catch (OperationCanceledException) { break; }
                }
            }
            running = false;
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string jsonBody)
        {
            using (var request = new HttpRequestMessage(method, backendUrl + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
                if (jsonBody != null)
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                // Not cancelled by Stop: a request already handed out is run and answered, not lost.
                return await HttpClient.SendAsync(request);
            }
        }

        private Task<string> DispatchAsync(string path, JToken body)
        {
            // The body may come as a JSON object or as the JSON text itself.
            string text = body == null || body.Type == JTokenType.Null ? ""
                : body.Type == JTokenType.String ? (string)body
                : body.ToString(Formatting.None);
            switch ((path ?? "").ToLowerInvariant())
            {
                case "/execute-python": return server.ExecutePythonAsync(text);
                case "/capture-view": return server.CaptureViewAsync(text);
                case "/revit-info": return server.GetRevitInfoAsync();
                default: return Task.FromResult(JsonConvert.SerializeObject(new { error = "Endpoint not found" }));
            }
        }
    }
}
