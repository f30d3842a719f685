// STAND-IN for the SoldaNex backend (see BackendServer.cs).
namespace Backend
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            var server = default(BackendServer);
            var addin = default(Offer);
            var packages = default(Offer);
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--port") port = int.Parse(args[++i]);
                    else if (args[i] == "--addin") { addin = new Offer(args[i + 1], Path.GetFullPath(args[i + 2])); i += 2; }
                    else if (args[i] == "--packages") { packages = new Offer(args[i + 1], Path.GetFullPath(args[i + 2])); i += 2; }
                    else throw new ArgumentException("unknown argument " + args[i]);
                }
                if (port <= 0) throw new ArgumentException("--port is required");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Console.Error.WriteLine("Usage: Backend.exe --port <port> [--addin <version> <folder>] [--packages <version> <folder>]");
                return 1;
            }

            server = new BackendServer(port) { Addin = addin, Packages = packages };
            server.Start();
            Console.WriteLine($"[Backend] listening on {server.BaseUrl}" +
                (addin != null ? $"; offers add-in {addin.Version}" : "") + (packages != null ? $", packages {packages.Version}" : ""));
            new ManualResetEvent(false).WaitOne();
            return 0;
        }
    }
}
