// STAND-IN for Revit's RevitAPI assembly: the application, its events, and the model-file reader the
// stand-in host uses to open a model (JSON: title, path, elements, active view; see README).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> added, modified, deleted;
        public DocumentChangedEventArgs(Document document, IEnumerable<ElementId> added, IEnumerable<ElementId> modified, IEnumerable<ElementId> deleted)
        {
            this.document = document;
            this.added = added.ToList(); this.modified = modified.ToList(); this.deleted = deleted.ToList();
        }
        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds() => added;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
        public ICollection<ElementId> GetDeletedElementIds() => deleted;
    }

    public class DocumentSavedEventArgs : EventArgs { }
    public class DocumentSavedAsEventArgs : EventArgs { }
    public class DocumentClosedEventArgs : EventArgs { }
    public class ApplicationInitializedEventArgs : EventArgs { }

    public class FailuresProcessingEventArgs : EventArgs
    {
        private readonly FailuresAccessor accessor;
        public FailuresProcessingEventArgs(FailuresAccessor accessor) { this.accessor = accessor; }
        public FailureProcessingResult ProcessingResult { get; private set; }
        public FailuresAccessor GetFailuresAccessor() => accessor;
        public void SetProcessingResult(FailureProcessingResult result) => ProcessingResult = result;
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;
    }

    public class Application
    {
        private readonly List<Document> documents = new List<Document>();

        public Application(string versionNumber, string versionBuild, string username)
        {
            VersionNumber = versionNumber; VersionBuild = versionBuild; Username = username;
        }

        public string VersionNumber { get; }
        public string VersionBuild { get; }
        public string Username { get; }
        public IEnumerable<Document> Documents => documents.ToList();

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        public event EventHandler<DocumentSavedEventArgs> DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs> DocumentSavedAs;
        public event EventHandler<DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

        internal void RaiseDocumentChanged(DocumentChangedEventArgs e) => DocumentChanged?.Invoke(this, e);

        internal event Action<Document> Closing;

        internal void Close(Document document)
        {
            Closing?.Invoke(document);
            documents.Remove(document);
            DocumentClosed?.Invoke(this, new DocumentClosedEventArgs());
        }

        /// <summary>Opens a model file of the stand-in (JSON), or returns the document already open from that file.</summary>
        public Document OpenDocumentFile(string modelFile)
        {
            string full = Path.GetFullPath(modelFile);
            Document open = documents.FirstOrDefault(d => d.SourceFile == full);
            if (open != null) return open;

            JObject model = JObject.Parse(File.ReadAllText(full));
            var doc = new Document(this, (string)model["title"], (string)model["path"]) { SourceFile = full };
            foreach (JObject e in model["elements"] ?? new JArray())
                doc.Load(ReadElement(e), (long)e["id"]);
            string activeView = (string)model["activeView"];
            doc.ActiveView = doc.AllElements().OfType<View>().FirstOrDefault(v => v.Name == activeView);
            documents.Add(doc);
            return doc;
        }

        private static Element ReadElement(JObject e)
        {
            string cls = (string)e["class"] ?? "Element";
            Type type = typeof(Element).Assembly.GetType("Autodesk.Revit.DB." + cls) ?? typeof(Element);
            var element = (Element)Activator.CreateInstance(type);
            element.Name = (string)e["name"] ?? "";
            if (e["category"] != null)
            {
                string name = (string)e["category"];
                long id = Enum.TryParse("OST_" + name.Replace(" ", ""), true, out BuiltInCategory bic) ? (long)bic : -3000000 - Math.Abs(name.GetHashCode() % 100000);
                element.Category = new Category(new ElementId(id), name);
            }
            if (e["level"] != null) element.LevelId = new ElementId((long)e["level"]);
            if (e["ownerView"] != null) element.OwnerViewId = new ElementId((long)e["ownerView"]);
            if (e["typeId"] != null) element.TypeId = new ElementId((long)e["typeId"]);
            if (e["box"] is JArray b)
                element.BoundingBox = new BoundingBoxXYZ { Min = new XYZ((double)b[0], (double)b[1], (double)b[2]), Max = new XYZ((double)b[3], (double)b[4], (double)b[5]) };
            if (element is View view)
            {
                if (e["viewType"] != null) view.ViewType = (ViewType)Enum.Parse(typeof(ViewType), (string)e["viewType"]);
                view.IsTemplate = (bool?)e["template"] ?? false;
                if (view is ViewSheet sheet) sheet.SheetNumber = (string)e["sheetNumber"] ?? "";
            }
            if (element is ViewFamilyType vft) vft.ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)e["viewFamily"]);
            if (element is RevitLinkType link) link.IsLoaded = (bool?)e["loaded"] ?? true;
            foreach (JObject p in e["parameters"] ?? new JArray())
            {
                var storage = (StorageType)Enum.Parse(typeof(StorageType), (string)p["type"]);
                object value = storage == StorageType.Double ? (object)(double)p["value"]
                    : storage == StorageType.Integer ? (int)p["value"]
                    : storage == StorageType.ElementId ? new ElementId((long)p["value"])
                    : (object)(string)p["value"];
                var builtIn = p["builtIn"] != null ? (BuiltInParameter)Enum.Parse(typeof(BuiltInParameter), (string)p["builtIn"]) : BuiltInParameter.INVALID;
                element.AddParameter(new Parameter((string)p["name"], storage, value, (bool?)p["readOnly"] ?? false, builtIn));
            }
            return element;
        }
    }
}
