// STAND-IN for Revit (a CAD host that cannot be had here): opens model files, loads SoldaNex as Revit
// loads an add-in, runs raised external events on its STA main thread, and reads typed commands.
using System.Collections.Concurrent;
using System.Reflection;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    internal static class Program
    {
        private const string Help = "commands: button (the SoldaNex ribbon button) | view <name> (activate a view) | quit";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: RevitHost.exe <model.json> [<model.json> ...]");
                return 1;
            }

            var app = new Application("2025", "25.0.40.0", Environment.UserName);
            var uiApp = new UIApplication(app);
            var modelFiles = new Dictionary<Document, string>();
            // The first model is opened last, so it ends up the active document.
            foreach (string file in args.Reverse())
                modelFiles[uiApp.OpenAndActivateDocument(file).Document] = file;
            Console.WriteLine($"[Revit] {modelFiles.Count} model(s) open; active: '{uiApp.ActiveUIDocument.Document.Title}', view '{uiApp.ActiveUIDocument.ActiveView?.Name}'");

            // As Revit does from the .addin manifest: the add-in's assembly and its application class by name.
            Assembly addin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SoldaNex.dll"));
            var application = (IExternalApplication)Activator.CreateInstance(addin.GetType("SoldaNex.App"), true);
            var controlled = new UIControlledApplication(new ControlledApplication());
            try
            {
                Console.WriteLine("[Revit] SoldaNex.App.OnStartup: " + application.OnStartup(controlled));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Revit] SoldaNex.App.OnStartup could not run here (it needs WPF): {ex.GetType().Name}: {ex.Message}");
            }
            // What App's ApplicationInitialized handler does once Revit is up.
            SoldaNex.Services.SessionManager.Bootstrap(uiApp);
            Console.WriteLine("[Revit] SoldaNex session started (SessionManager.Bootstrap); " + Help);

            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line.Trim());
                commands.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!commands.IsCompleted)
            {
                ExternalEvent.RunRaised(uiApp, 50);
                if (!commands.TryTake(out string command)) continue;
                if (command == "quit") break;
                if (command == "button") PressButton(addin, uiApp);
                else if (command.StartsWith("view ")) ActivateView(uiApp, modelFiles, command.Substring(5).Trim());
                else if (command.Length > 0) Console.WriteLine("[Revit] unknown command; " + Help);
            }

            Console.WriteLine("[Revit] SoldaNex.App.OnShutdown: " + application.OnShutdown(controlled));
            return 0;
        }

        /// <summary>Runs the command class the ribbon button names, as Revit does on a click.</summary>
        private static void PressButton(Assembly addin, UIApplication uiApp)
        {
            var command = (IExternalCommand)Activator.CreateInstance(addin.GetType("SoldaNex.LaunchCommand"));
            string message = "";
            Result result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine("[Revit] SoldaNex.LaunchCommand: " + result);
        }

        private static void ActivateView(UIApplication uiApp, Dictionary<Document, string> modelFiles, string name)
        {
            foreach (var model in modelFiles)
            {
                View view = new FilteredElementCollector(model.Key).OfClass(typeof(View)).Cast<View>().FirstOrDefault(v => v.Name == name);
                if (view == null) continue;
                uiApp.OpenAndActivateDocument(model.Value).ActiveView = view;
                Console.WriteLine($"[Revit] active view: '{name}' in '{model.Key.Title}'");
                return;
            }
            Console.WriteLine($"[Revit] no view named '{name}'");
        }
    }
}
