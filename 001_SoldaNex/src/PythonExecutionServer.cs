/*
 * Runs a local HTTP server on the loopback host names that routes JSON requests to the Python,
 * view-capture and Revit-information handlers, and accepts device pairing. Start binds the
 * listener and then awaits the accept loop, which hands each connection to HandleRequest on a
 * thread-pool task, so a long script run does not block other requests such as /cancel-python.
 * HandleRequest writes CORS headers, answers preflights, checks the per-launch session secret on
 * every non-public path, then dispatches by lowercased path and HTTP method. Pairing checks the
 * nonce, the token's machine claim and the live relay account, in that order, before raising
 * DevicePaired.
 */
using Autodesk.Revit.UI;
using SoldaNex.Services;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaNex
{
    /// <summary>
    /// Owns the listener and its cancellation source for one Start/Stop cycle; both are created in
    /// Start, so calling Stop before Start finds only nulls and does nothing.
    /// </summary>
    public class PythonExecutionServer
    {
        private HttpListener listener;
        private CancellationTokenSource cancellationTokenSource;
        private readonly ExternalEvent externalEvent;
        private readonly PythonExecutionHandler pythonHandler;
        private readonly RevitContextService revitContextService;
        /// <summary>
        /// Driven by the second ExternalEvent passed to the constructor, not the one shared by the
        /// Python handler and the context service.
        /// </summary>
        private readonly ViewCaptureHandler captureHandler;

        /// <summary>
        /// Set true only after listener.Start succeeds, and false again on a bind failure or in
        /// Stop.
        /// </summary>
        public bool IsRunning { get; private set; }

        // Credential-protocol version reported in /health.
        public const string ProtocolVersion = "4";

        // Per-launch secret that callers must send as the X-SoldaNex-Session header on
        // every endpoint that is not public.
        public string SessionSecret { get; } = GenerateSessionSecret();

        // A second per-launch secret, required on POST /pair.
        public string PairingNonce { get; } = GenerateSessionSecret();

        // This machine's own fingerprint, reported in /health and required verbatim
        // in the device token's machine_fingerprint claim.
        public string MachineFingerprint { get; } = SoldaNex.Services.MachineIdentity.GetMachineId();

        // Fires after POST /pair accepts a pairing request, with the token and the
        // backend URL.
        public event Action<string, string> DevicePaired;

        /// <summary>
        /// Produces a 43-character URL-safe string from 32 random bytes: Base64 of 32 bytes is 44
        /// characters ending in one '=', then '+' and '/' become '-' and '_' and the padding is
        /// dropped. Each property initializer calls it once, so SessionSecret and PairingNonce are
        /// independent values fixed for the lifetime of this server object.
        /// </summary>
        private static string GenerateSessionSecret()
        {
            var bytes = new byte[32];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
        }

        /// <summary>
        /// Reports major.minor.build of this assembly in /health, falling back to 1.0.0 when the
        /// assembly has no version.
        /// </summary>
        private static readonly string AddinVersion =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>
        /// Unlike the Python handler's settings there is no camel-case resolver here, so
        /// anonymous-object property names go out exactly as written; null members are dropped.
        /// </summary>
        private static readonly Newtonsoft.Json.JsonSerializerSettings JsonSettings = new Newtonsoft.Json.JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            StringEscapeHandling = StringEscapeHandling.Default,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            NullValueHandling = NullValueHandling.Ignore
        };

        /// <summary>
        /// The first ExternalEvent is shared by the Python handler and the context service; the
        /// capture handler gets the second one.
        /// </summary>
        public PythonExecutionServer(ExternalEvent externalEvent, ExternalEvent captureEvent)
        {
            this.externalEvent = externalEvent;
            pythonHandler = new PythonExecutionHandler(externalEvent);
            revitContextService = new RevitContextService(externalEvent);
            captureHandler = new ViewCaptureHandler(captureEvent);
        }

        /// <summary>
        /// These entry points reach the same handlers as the HTTP routes but bypass HandleRequest,
        /// so no session secret check applies to them.
        /// </summary>
        public Task<string> ExecutePythonAsync(string requestBody) => pythonHandler.HandlePythonExecution(requestBody);
        public Task<string> CaptureViewAsync(string requestBody) => captureHandler.HandleCaptureView(requestBody);
        public Task<string> GetRevitInfoAsync() => Task.FromResult(revitContextService.HandleGetRevitInfo());

        public async Task Start(int port = 8080)
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Prefixes.Add($"http://[::1]:{port}/");

                cancellationTokenSource = new CancellationTokenSource();
                listener.Start();
                IsRunning = true;

                await ProcessRequests(cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                IsRunning = false;
                ExecutionDiagnostics.Write($"SERVER-BIND-FAILURE localhost:{port} could not start: {ex.GetType().Name}: {ex.Message}");
                // When the cloud relay is enabled, the local port is only needed for
                // the pairing handshake, so no toast is shown.
                if (!SoldaNex.Services.RelayClient.IsEnabled())
                {
                    StatusToast.ShowNotice(
                        $"SoldaNex couldn't open its local port ({port}). Another program may be using it. " +
                        $"Restart Revit to retry the local connection.");
                }
                else
                {
                    ExecutionDiagnostics.Write("SERVER-BIND-FAILURE suppressed toast — relay is enabled, this instance runs over the cloud relay (pair it from the dashboard). Localhost is only needed for the pairing handshake.");
                }
            }
        }

        /// <summary>
        /// Cancels the token first so the accept loop's condition turns false, then stops and
        /// closes the listener, which ends a pending GetContextAsync with one of the exceptions
        /// ProcessRequests treats as a stop. Exceptions during shutdown are swallowed.
        /// </summary>
        public void Stop()
        {
            try
            {
                cancellationTokenSource?.Cancel();
                listener?.Stop();
                listener?.Close();
                IsRunning = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each accepted context is handed to HandleRequest on its own task without awaiting it, so
        /// slow requests run concurrently and their errors are handled inside HandleRequest.
        /// Disposal and the listener exception with code 995 end the loop; any other accept error
        /// is ignored and the loop waits for the next connection.
        /// </summary>
        private async Task ProcessRequests(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    // The token only keeps a task from starting once cancellation is requested; a
                    // request already running finishes on its own.
                    _ = Task.Run(() => HandleRequest(context), cancellationToken);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (HttpListenerException ex) when (ex.ErrorCode == 995)
                {
                    break;
                }
                catch (Exception)
                {
                }
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            try
            {
                var request = context.Request;
                var response = context.Response;

                // Reflect the requesting origin only when it is explicitly allow-listed
                // below; never echo an arbitrary Origin back verbatim.
                var origin = request.Headers["Origin"] ?? "";
                // Matching ignores case; when Origin is missing or not listed, the header names
                // the first entry instead, so a page from any other origin fails the browser's
                // CORS check on this response.
                var allowedOrigins = new[]
                {
	                "http://localhost:3000",
		            "https://dashboard.frontend.example",
                	"https://webapp.frontend.example"
                };
                var corsOrigin = Array.Exists(allowedOrigins,
                    o => o.Equals(origin, StringComparison.OrdinalIgnoreCase))
                    ? origin
                    : allowedOrigins[0];
                response.Headers.Add("Access-Control-Allow-Origin", corsOrigin);
                response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
                response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-SoldaNex-Session");
                response.Headers.Add("Access-Control-Allow-Charset", "utf-8");
                // Required by Chrome's Private Network Access for requests from public
                // pages to this local server.
                response.Headers.Add("Access-Control-Allow-Private-Network", "true");
                response.ContentEncoding = Encoding.UTF8;
                response.ContentType = "application/json; charset=utf-8";

                // Preflights get the CORS headers set above and a 200 before the session check,
                // because a browser's preflight does not carry the custom session header.
                if (request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 200;
                    response.Close();
                    return;
                }

                // Lowercasing makes routing and the public-endpoint check case-insensitive, e.g.
                // /Health and /HEALTH both map to /health; the query string is not part of
                // AbsolutePath.
                var path = request.Url.AbsolutePath.ToLower();
                string responseString = "";

                // Every endpoint except /health, /pair and /revit-context requires the
                // per-launch session secret issued at startup.
                var publicEndpoints = new[] { "/health", "/pair", "/revit-context" };
                // A missing header becomes the empty string, which never equals the 43-character
                // secret, so such a request gets 401 with a JSON error and the response is closed
                // here.
                if (!Array.Exists(publicEndpoints, p => p == path))
                {
                    var requestSecret = request.Headers["X-SoldaNex-Session"] ?? "";
                    if (requestSecret != SessionSecret)
                    {
                        response.StatusCode = 401;
                        responseString = JsonConvert.SerializeObject(new
                        {
                            error = "Unauthorized: missing or invalid session secret"
                        }, JsonSettings);

                        byte[] authErrBuffer = Encoding.UTF8.GetBytes(responseString);
                        response.ContentLength64 = authErrBuffer.Length;
                        await response.OutputStream.WriteAsync(authErrBuffer, 0, authErrBuffer.Length);
                        response.Close();
                        return;
                    }
                }

                // Each route checks its method and answers 405 with a JSON error otherwise;
                // unknown paths get 404.
                switch (path)
                {
                    // Carries the public values a client needs before pairing: the nonce POST
                    // /pair must echo and the fingerprint the device token must match.
                    case "/health":
                        // protocolVersion is the credential-protocol version, separate
                        // from the add-in's own product version.
                        responseString = JsonConvert.SerializeObject(new
                        {
                            status = "healthy",
                            timestamp = DateTime.UtcNow,
                            version = AddinVersion,
                            protocolVersion = ProtocolVersion,
                            currentMachineFingerprint = MachineFingerprint,
                            serverInstanceId = SoldaNex.Services.SessionManager.InstanceId,
                            app = "revit",
                            revitVersion = RevitHandler.GetCachedRevitVersion(),
                            pairingNonce = PairingNonce
                        }, JsonSettings);
                        break;

                    // Awaits the whole script run, so this connection stays open until the handler
                    // returns its success, error, busy, timeout or cancel JSON.
                    case "/execute-python":
                        if (request.HttpMethod == "POST")
                        {
                            var requestBody = await ReadRequestBody(request);
                            responseString = await pythonHandler.HandlePythonExecution(requestBody);
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "POST method required" }, JsonSettings);
                        }
                        break;

                    // Always answers success true; cancelled is false when no run was in progress,
                    // in which case no cancel flag is armed.
                    case "/cancel-python":
                        if (request.HttpMethod == "POST")
                        {
                            // Interrupt the currently running script. The blocked
                            // /execute-python request then returns its own outcome.
                            bool cancelled = PythonExecutionHandler.RequestCancel();
                            responseString = JsonConvert.SerializeObject(new { success = true, cancelled = cancelled }, JsonSettings);
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "POST method required" }, JsonSettings);
                        }
                        break;

                    // Unlike /revit-context, this fuller information route is not public and needs
                    // the session secret.
                    case "/revit-info":
                        if (request.HttpMethod == "GET")
                        {
                            responseString = revitContextService.HandleGetRevitInfo();
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "GET method required" }, JsonSettings);
                        }
                        break;

                    case "/revit-context":
                        if (request.HttpMethod == "GET")
                        {
                            responseString = revitContextService.HandleGetRevitContext();
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "GET method required" }, JsonSettings);
                        }
                        break;

                    // HandleRefreshView blocks this request's task for about half a second before
                    // the answer is written.
                    case "/refresh-view":
                        if (request.HttpMethod == "POST")
                        {
                            responseString = revitContextService.HandleRefreshView();
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "POST method required" }, JsonSettings);
                        }
                        break;

                    // Reachable without the session secret; HandlePair relies on the nonce and the
                    // token's machine claim instead, and its rejections still go out with HTTP
                    // status 200.
                    case "/pair":
                        if (request.HttpMethod == "POST")
                        {
                            responseString = await HandlePair(request);
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "POST method required" }, JsonSettings);
                        }
                        break;

                    case "/capture-view":
                        if (request.HttpMethod == "POST")
                        {
                            var requestBody = await ReadRequestBody(request);
                            responseString = await captureHandler.HandleCaptureView(requestBody);
                        }
                        else
                        {
                            response.StatusCode = 405;
                            responseString = JsonConvert.SerializeObject(new { error = "POST method required" }, JsonSettings);
                        }
                        break;

                    default:
                        response.StatusCode = 404;
                        responseString = JsonConvert.SerializeObject(new { error = "Endpoint not found" }, JsonSettings);
                        break;
                }

                byte[] buffer = Encoding.UTF8.GetBytes(responseString);
                response.ContentLength64 = buffer.Length;
                // Keeps a status already chosen by a branch, such as 404 or 405, and uses 200
                // otherwise.
                response.StatusCode = response.StatusCode == 0 ? 200 : response.StatusCode;

                await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                response.Close();
            }
            catch (Exception ex)
            {
                // Reports any unhandled failure as 500 with the exception message; the nested try
                // is needed because the response may already be written or closed, in which case
                // the error is dropped.
                try
                {
                    context.Response.StatusCode = 500;
                    var errorResponse = JsonConvert.SerializeObject(new { error = ex.Message }, JsonSettings);
                    var errorBuffer = Encoding.UTF8.GetBytes(errorResponse);
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(errorBuffer, 0, errorBuffer.Length);
                    context.Response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Each rejection returns success false with a message: missing token, then a nonce that
        /// must equal this launch's PairingNonce exactly, then the machine claim, then the account
        /// guard. Only after all pass is DevicePaired raised; with no subscribers the call does
        /// nothing and success is still returned.
        /// </summary>
        private async Task<string> HandlePair(HttpListenerRequest request)
        {
            try
            {
                var body = await ReadRequestBody(request);
                var payload = JsonConvert.DeserializeObject<PairPayload>(body);
                if (payload == null || string.IsNullOrEmpty(payload.Token))
                {
                    return JsonConvert.SerializeObject(new { success = false, message = "Missing token" }, JsonSettings);
                }

                // The nonce is checked before the token's machine binding.
                if (string.IsNullOrEmpty(payload.Nonce) || payload.Nonce != PairingNonce)
                {
                    return JsonConvert.SerializeObject(new { success = false, message = "Unauthorized: invalid nonce" }, JsonSettings);
                }

                // An absent or empty claim is rejected just like a mismatched one; the comparison
                // is ordinal, so case differences also fail.
                string tokenFingerprint = JwtUtil.ReadClaim(payload.Token, "machine_fingerprint");
                if (string.IsNullOrEmpty(tokenFingerprint)
                    || !string.Equals(tokenFingerprint, MachineFingerprint, StringComparison.Ordinal))
                {
                    return JsonConvert.SerializeObject(new {
                        success = false,
                        message = "Unauthorized: token not bound to this machine"
                    }, JsonSettings);
                }

                // Refuse to silently switch a live relay session to a different account
                // unless the request asked for a takeover.
                string liveSubject = SoldaNex.Services.SessionManager.LiveRelaySubject;
                // Example: the relay is live as subject A and the token's subject is B; without
                // takeOver the request is refused with PAIRED_TO_OTHER_ACCOUNT, while takeOver
                // true or a token also for A passes. When no relay subject is live the check is
                // skipped.
                if (!string.IsNullOrEmpty(liveSubject)
                    && !payload.TakeOver
                    && !string.Equals(liveSubject,
                        SoldaNex.Services.SessionManager.GetTokenSubject(payload.Token), StringComparison.Ordinal))
                {
                    ExecutionDiagnostics.Write($"PAIR   rejected: relay is signed in to another account and takeOver was not set");
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        code = "PAIRED_TO_OTHER_ACCOUNT",
                        message = "SoldaNex on this computer is signed in to another account.",
                    }, JsonSettings);
                }

                DevicePaired?.Invoke(payload.Token, payload.BackendUrl);

                return JsonConvert.SerializeObject(new { success = true, machine_fingerprint = MachineFingerprint }, JsonSettings);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new { success = false, message = ex.Message }, JsonSettings);
            }
        }

        /// <summary>
        /// Reads the whole body as UTF-8 unless a byte-order mark selects another encoding; an
        /// empty body yields an empty string.
        /// </summary>
        private async Task<string> ReadRequestBody(HttpListenerRequest request)
        {
            using (var reader = new System.IO.StreamReader(request.InputStream, Encoding.UTF8, true))
            {
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Static pass-through so code that only knows the server type can report a finished run;
        /// the handler completes whichever generation it last marked as started.
        /// </summary>
        public static void SetLastResult(string result, bool modifiedRevitModel = false)
        {
            PythonExecutionHandler.SetLastResult(result, modifiedRevitModel);
        }
    }

    /// <summary>
    /// Shape of the POST /pair JSON body; properties map from the camel-case keys, and TakeOver
    /// stays false when the key is omitted.
    /// </summary>
    public class PairPayload
    {
        [JsonProperty("token")]
        public string Token { get; set; }
        [JsonProperty("backendUrl")]
        public string BackendUrl { get; set; }
        [JsonProperty("nonce")]
        public string Nonce { get; set; }
        // Set when the user chose to take over from another signed-in account.
        [JsonProperty("takeOver")]
        public bool TakeOver { get; set; }
    }
}
