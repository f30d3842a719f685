// STAND-IN for the SoldaNex backend, a server that commands other machines and cannot be had here.
// Update side: /api/updates/check and the downloads of zips built from folders it is given.
// Relay side: a queue of requests for the add-in (/api/relay/next, /api/relay/result/{id}) and the
// dashboard's side (/api/relay/send queues one and answers with the add-in's answer).
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
    /// <summary>A zip the backend offers for download, built from a folder, with its version and SHA-256.</summary>
    public sealed class Offer
    {
        public Offer(string version, string folder)
        {
            Version = version;
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                    foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/'));
                Zip = buffer.ToArray();
            }
            using (var sha = SHA256.Create())
                Sha256 = string.Concat(sha.ComputeHash(Zip).Select(b => b.ToString("x2")));
        }

        public string Version { get; }
        public byte[] Zip { get; }
        public string Sha256 { get; set; }
    }

    public sealed class BackendServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly BlockingCollection<JObject> queue = new BlockingCollection<JObject>();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> answers = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        private readonly string baseUrl;

        public BackendServer(int port)
        {
            baseUrl = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(baseUrl + "/");
            listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public string BaseUrl => baseUrl;
        public Offer Addin { get; set; }
        public Offer Packages { get; set; }
        public TimeSpan RelayWait { get; set; } = TimeSpan.FromSeconds(2);

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { break; }
                    _ = Task.Run(() => HandleAsync(context));
                }
            });
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            int status = 200;
            string contentType = "application/json";
            byte[] body = new byte[0];
            try
            {
                if (request.HttpMethod == "GET" && path == "/api/updates/check")
                {
                    string current = request.QueryString["currentVersion"] ?? "0.0.0";
                    Offer addin = Addin, packages = Packages;
                    if (addin == null || !(System.Version.Parse(addin.Version) > System.Version.Parse(current))) status = 204;
                    else body = Json(new
                    {
                        latestVersion = addin.Version,
                        downloadUrl = baseUrl + "/downloads/addin.zip",
                        sha256 = addin.Sha256,
                        pythonPackagesVersion = packages?.Version,
                        pythonPackagesDownloadUrl = packages == null ? null : baseUrl + "/downloads/packages.zip",
                        pythonPackagesSha256 = packages?.Sha256
                    });
                }
                else if (request.HttpMethod == "GET" && path.StartsWith("/downloads/"))
                {
                    Offer offer = path == "/downloads/addin.zip" ? Addin : path == "/downloads/packages.zip" ? Packages : null;
                    if (offer == null) status = 404;
                    else { body = offer.Zip; contentType = "application/zip"; }
                }
                else if (path.StartsWith("/api/relay/") && path != "/api/relay/send" && !HasBearer(request))
                {
                    status = 401;
                    body = Json(new { error = "Unauthorized" });
                }
                else if (request.HttpMethod == "GET" && path == "/api/relay/next")
                {
                    if (queue.TryTake(out JObject next, RelayWait)) body = Encoding.UTF8.GetBytes(next.ToString(Formatting.None));
                    else status = 204;
                }
                else if (request.HttpMethod == "POST" && path.StartsWith("/api/relay/result/"))
                {
                    string id = Uri.UnescapeDataString(path.Substring("/api/relay/result/".Length));
                    if (answers.TryRemove(id, out var answer)) answer.TrySetResult(ReadBody(request));
                    else status = 404;
                }
                else if (request.HttpMethod == "POST" && path == "/api/relay/send")
                {
                    JObject sent = JObject.Parse(ReadBody(request));
                    string id = Guid.NewGuid().ToString("N");
                    var answer = new TaskCompletionSource<string>();
                    answers[id] = answer;
                    queue.Add(new JObject { ["id"] = id, ["path"] = sent["path"], ["body"] = sent["body"] });
                    if (await Task.WhenAny(answer.Task, Task.Delay(TimeSpan.FromMinutes(12))) == answer.Task)
                        body = Encoding.UTF8.GetBytes(answer.Task.Result);
                    else
                    {
                        answers.TryRemove(id, out _);
                        status = 504;
                        body = Json(new { error = "The add-in did not answer" });
                    }
                }
                else
                {
                    status = 404;
                    body = Json(new { error = "Not found" });
                }
            }
            catch (Exception ex)
            {
                status = 500;
                body = Json(new { error = ex.Message });
            }

            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                if (body.Length > 0) await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        private static bool HasBearer(HttpListenerRequest request)
        {
            string auth = request.Headers["Authorization"] ?? "";
            return auth.StartsWith("Bearer ") && auth.Length > "Bearer ".Length;
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) return reader.ReadToEnd();
        }

        private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
    }
}
