// STAND-IN for Revit's RevitAPIUI assembly (Autodesk.Revit.UI): Revit, a CAD host, cannot be had here.
// Only the members SoldaNex calls, plus what the stand-in host needs: opening and activating models, and
// running raised external events on its main thread (ExternalEvent.RunRaised).
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8 }
    public enum Tab { AddIns, Analyze }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    public enum ContextualHelpType { Url, ChmFile, ContextId, HelpFile }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    /// <summary>
    /// Raise() queues the handler; the host's main thread runs queued handlers in RunRaised, one at a
    /// time, as Revit does when it is idle. A handler already queued is not queued twice.
    /// </summary>
    public class ExternalEvent
    {
        private static readonly BlockingCollection<ExternalEvent> Raised = new BlockingCollection<ExternalEvent>();
        private readonly IExternalEventHandler handler;
        private int pending;

        private ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            if (Interlocked.Exchange(ref pending, 1) == 1) return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Host: runs the raised handlers on the calling thread; waits up to waitMs for the first one.</summary>
        public static void RunRaised(UIApplication app, int waitMs)
        {
            while (Raised.TryTake(out ExternalEvent e, waitMs))
            {
                Interlocked.Exchange(ref e.pending, 0);
                try { e.handler.Execute(app); }
                catch (Exception ex) { Console.WriteLine("[Revit] external event handler '" + e.handler.GetName() + "' threw: " + ex.Message); }
                waitMs = 0;
            }
        }
    }

    public class UIApplication
    {
        /// <summary>What every UIApplication of one Application shares, as Revit's wrappers do: active document and events.</summary>
        private class Shared
        {
            public Document Active;
            public EventHandler<ViewActivatedEventArgs> ViewActivated;
            public EventHandler<IdlingEventArgs> Idling;
            public EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;
        }
        private static readonly ConditionalWeakTable<Autodesk.Revit.ApplicationServices.Application, Shared> SharedState =
            new ConditionalWeakTable<Autodesk.Revit.ApplicationServices.Application, Shared>();
        private readonly Shared shared;

        public UIApplication(Autodesk.Revit.ApplicationServices.Application application)
        {
            Application = application;
            shared = SharedState.GetValue(application, app =>
            {
                var s = new Shared();
                app.Closing += doc => { if (s.Active == doc) s.Active = app.Documents.FirstOrDefault(d => d != doc); };
                return s;
            });
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument => shared.Active == null ? null : new UIDocument(this, shared.Active);

        public event EventHandler<ViewActivatedEventArgs> ViewActivated { add => shared.ViewActivated += value; remove => shared.ViewActivated -= value; }
        public event EventHandler<IdlingEventArgs> Idling { add => shared.Idling += value; remove => shared.Idling -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => shared.DialogBoxShowing += value; remove => shared.DialogBoxShowing -= value; }

        /// <summary>Opens the model file (or finds it open) and makes it the active document on its active view.</summary>
        public UIDocument OpenAndActivateDocument(string modelFile)
        {
            Document doc = Application.OpenDocumentFile(modelFile);
            Activate(doc.ActiveView, doc);
            return ActiveUIDocument;
        }

        internal void Activate(View view, Document doc)
        {
            shared.Active = doc;
            doc.ActiveView = view;
            shared.ViewActivated?.Invoke(this, new ViewActivatedEventArgs(view));
        }
    }

    public class UIDocument
    {
        private readonly UIApplication app;
        internal UIDocument(UIApplication app, Document document) { this.app = app; Document = document; }
        public Document Document { get; }

        /// <summary>Setting it activates the view, which raises ViewActivated, as in Revit.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document) throw new ArgumentException("The view does not belong to this document.");
                app.Activate(value, Document);
            }
        }

        /// <summary>
        /// This switches at once; Revit defers the change until the current API call returns.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
        /// <summary>
        /// At most the active view here; Revit lists every open view window of the document.
        /// </summary>
        public IList<UIView> GetOpenUIViews() => Document.ActiveView == null ? new List<UIView>() : new List<UIView> { new UIView(Document.ActiveView.Id) };
    }

    public class UIView
    {
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>
        /// Does nothing here; Revit zooms the view to fit its extents.
        /// </summary>
        public void ZoomToFit() { }
    }

    public static class TaskDialog
    {
        /// <summary>No window here: the dialog is printed.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            // Always Close, with no one asked; Revit returns the button the user picked.
            return TaskDialogResult.Close;
        }
    }

    public class UIControlledApplication
    {
        private readonly List<RibbonPanel> panels = new List<RibbonPanel>();
        public UIControlledApplication(Autodesk.Revit.ApplicationServices.ControlledApplication controlledApplication) { ControlledApplication = controlledApplication; }
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; }

        public RibbonPanel CreateRibbonPanel(Tab tab, string panelName)
        {
            if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("A panel named '" + panelName + "' already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItemData> Items { get; } = new List<RibbonItemData>();
        public RibbonItemData AddItem(RibbonItemData item) { Items.Add(item); return item; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
        public System.Windows.Media.ImageSource Image { get; set; }
    }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType type, string path) { HelpType = type; HelpPath = path; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public ViewActivatedEventArgs(View current) { CurrentActiveView = current; }
        public View CurrentActiveView { get; }
    }

    public class IdlingEventArgs : EventArgs { }

    public class DialogBoxShowingEventArgs : EventArgs
    {
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        public int OverriddenResult { get; private set; }
        public bool OverrideResult(int resultCode) { OverriddenResult = resultCode; return true; }
    }

    public class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId) : base(dialogId) { }
    }
}
