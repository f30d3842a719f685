using System;
using System.IO;
using System.Reflection;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using SoldaNex.Services;

namespace SoldaNex
{
    /// <summary>
    /// Main application entry point for SoldaNex Revit addon
    /// </summary>
    internal class App : IExternalApplication
    {
        /// <summary>Assembly version string, e.g. "1.3.2". Set in OnStartup.</summary>
        private static string s_currentVersion;

        /// <summary>Online help document the ribbon button's context help opens when no bundled help file is found.</summary>
        internal const string OnlineHelpUrl = "https://docs.example/help.html";

        /// <summary>
        /// Called when Revit loads the addon
        /// </summary>
        public Result OnStartup(UIControlledApplication uiControlledApp)
        {
            // Required for pythonnet's unsafe formatter path
            try
            {
                // The switch only takes effect if it is set before anything reads it, so it comes
                // first; a failure is swallowed because the add-in can still load without it.
                AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            }
            catch (Exception) { }
            
            // Setup assembly resolve for Python.Runtime BEFORE creating UI
            SetupAssemblyResolve();
            
            s_currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

            // Create ribbon panel and button FIRST - so user sees UI immediately
            // This must happen synchronously on UI thread
            try
            {
                // Creating a second panel with the same name throws, which lands in the catch
                // below rather than stopping startup.
                RibbonPanel ribbonPanel = uiControlledApp.CreateRibbonPanel(Autodesk.Revit.UI.Tab.AddIns, "SoldaNex");
                
                string executingAssemblyPath = Assembly.GetExecutingAssembly().Location;
                
                // The class name must match LaunchCommand's full name exactly, because Revit loads
                // the command by this string from the given assembly path.
                PushButtonData buttonData = new PushButtonData(
                    "SoldaNexLauncher",
                    "SoldaNex",
                    executingAssemblyPath,
                    "SoldaNex.LaunchCommand")
                {
                    ToolTip = "Opens SoldaNex in your browser, where you describe a Revit task in plain language and SoldaNex writes and runs the automation in this model.\nVersion " + s_currentVersion
                };
                // Help is wired before AddItem because the button data is read when the item is
                // added.
                SetContextualHelp(buttonData);
                
                // Load icons
                var largeIcon = LoadEmbeddedPng("SoldaNex.Resources.RibbonIcon.png");
                // A missing icon leaves the button text-only instead of failing the ribbon.
                if (largeIcon != null) buttonData.LargeImage = largeIcon;
                
                var smallIcon = LoadEmbeddedPng("SoldaNex.Resources.RibbonIconSmall.png");
                if (smallIcon != null) buttonData.Image = smallIcon;
                
                ribbonPanel.AddItem(buttonData);
            }
            catch (Exception ex)
            {
                // Ribbon creation failed - but don't block Revit
                // Just log and continue, user can still use other tools
                ExecutionDiagnostics.Write(
                    "RIBBON-FAILURE OnStartup could not build the SoldaNex ribbon: " + ex.Message);
            }

            // Hook ApplicationInitialized so the session is bootstrapped
            // once Revit is fully up.
            try
            {
                // Startup is too early for a UIApplication, so session bootstrap waits for this
                // event.
                uiControlledApp.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;
            }
            catch (Exception ex)
            {
                ExecutionDiagnostics.Write(
                    "SESSION could not hook ApplicationInitialized: " + ex.Message);
            }

            // Always reports success so a partial ribbon or hook failure never makes Revit unload
            // the add-in.
            return Result.Succeeded;
        }

        /// <summary>Decodes an embedded PNG resource. Null when it is missing or unreadable.</summary>
        private static System.Windows.Media.Imaging.BitmapSource LoadEmbeddedPng(string resourceName)
        {
            try
            {
                Stream stream = typeof(App).Assembly.GetManifestResourceStream(resourceName);
                if (stream == null) return null;
                var decoder = new System.Windows.Media.Imaging.PngBitmapDecoder(
                    stream,
                    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                    System.Windows.Media.Imaging.BitmapCacheOption.Default);
                // A PNG has one frame; taking it decodes the image while the resource stream is
                // still open.
                return decoder.Frames[0];
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Wires the ribbon button's context help: the bundled myHelp.html when shipped alongside the addon (works offline), otherwise the online help page. Best-effort — failure only leaves the button without help.</summary>
        private static void SetContextualHelp(PushButtonData buttonData)
        {
            try
            {
                string localHelp = FindBundledHelpFile();
                // A local file found on disk wins over the URL, so help works offline.
                buttonData.SetContextualHelp(localHelp != null
                    ? new ContextualHelp(ContextualHelpType.ChmFile, localHelp)
                    : new ContextualHelp(ContextualHelpType.Url, OnlineHelpUrl));
            }
            catch (Exception ex) { ExecutionDiagnostics.Write("RIBBON contextual help not set: " + ex.Message); }
        }

        /// <summary>Looks for myHelp.html next to the add-in or in up to two of its parent folders. Null when absent.</summary>
        internal static string FindBundledHelpFile()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Checks the add-in folder and up to two parents, e.g. bin\x64, then bin, then the
            // add-in root; it stops early at the drive root.
            for (int up = 0; up < 3 && !string.IsNullOrEmpty(dir); up++)
            {
                string candidate = Path.Combine(dir, "myHelp.html");
                if (File.Exists(candidate)) return candidate;
                dir = Path.GetDirectoryName(dir);
            }
            return null;
        }

        /// <summary>
        /// ApplicationInitialized fires once Revit is fully up. Bootstraps
        /// the session manager with a UIApplication for the running Revit.
        /// </summary>
        private void OnApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            try
            {
                var revitApplication = sender as Autodesk.Revit.ApplicationServices.Application;
                // The event sender is expected to be the Application; anything else is logged and
                // ignored rather than thrown into Revit.
                if (revitApplication == null)
                {
                    ExecutionDiagnostics.Write("SESSION ApplicationInitialized: sender was not an Application");
                    return;
                }
                var uiApp = new Autodesk.Revit.UI.UIApplication(revitApplication);
                // Exceptions here are logged only, because throwing from a Revit event handler
                // would surface in Revit itself.
                SessionManager.Bootstrap(uiApp);
            }
            catch (Exception ex)
            {
                ExecutionDiagnostics.Write("SESSION OnApplicationInitialized EXCEPTION: " + ex);
            }
        }

        /// <summary>
        /// Called when Revit closes the addon
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                SessionManager.Cleanup();

                // Collect, run finalizers, then collect again, so objects freed by finalizers are
                // reclaimed before Revit unloads.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception) { }

            return Result.Succeeded;
        }

        /// <summary>
        /// Setup assembly resolution to find Python.Runtime in the same folder
        /// </summary>
        private void SetupAssemblyResolve()
        {
            // Revit's own probing does not search the add-in folder, so Python.Runtime and other
            // side-by-side DLLs are found here; returning null lets other resolvers try.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                try
                {
                    AssemblyName requested = new AssemblyName(e.Name);
                    string dllName = requested.Name + ".dll";
                    
                    // Look in the app folder
                    string appFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    // Name-only matching: the requested version is ignored and whichever file sits
                    // in the folder is loaded.
                    if (appFolder == null) return null;
                    
                    string dllPath = Path.Combine(appFolder, dllName);
                    if (File.Exists(dllPath))
                    {
                        return Assembly.LoadFrom(dllPath);
                    }
                    
                    // Also check bin subfolder
                    dllPath = Path.Combine(appFolder, "bin", dllName);
                    if (File.Exists(dllPath))
                    {
                        return Assembly.LoadFrom(dllPath);
                    }

                    return null;
                }
                catch (Exception)
                {
                    // An exception inside a resolve handler would break every other load, so any
                    // failure becomes "not found".
                    return null;
                }
            };
        }
    }
}
