// STAND-IN for Revit's RevitAPI assembly (Autodesk.Revit.DB): the in-memory document and its transactions.
// Changes outside a transaction throw, as in Revit; a commit raises Application.DocumentChanged with the
// added, modified and deleted ids; a roll-back undoes every recorded change.
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.Events;

[assembly: InternalsVisibleTo("RevitAPIUI")]

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { METRIC, IMPERIAL }

    public class Document
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private readonly Dictionary<long, Category> categories = new Dictionary<long, Category>();
        private Transaction openTransaction;
        private long nextId = 1;

        public Document(Autodesk.Revit.ApplicationServices.Application application, string title, string pathName)
        {
            Application = application;
            Title = title;
            PathName = pathName ?? "";
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; }
        public string PathName { get; }
        public Guid CreationGUID { get; } = Guid.NewGuid();
        public bool IsFamilyDocument => false;
        public bool IsWorkshared => false;
        public bool IsLinked => false;
        public bool IsReadOnly => false;
        public bool IsModified { get; private set; }
        public bool IsModifiable => openTransaction != null;
        public DisplayUnit DisplayUnitSystem { get; set; } = DisplayUnit.METRIC;
        public ProjectInfo ProjectInformation => elements.Values.OfType<ProjectInfo>().FirstOrDefault();
        public View ActiveView { get; internal set; }
        internal string SourceFile { get; set; }

        public Element GetElement(ElementId id)
            => id != null && elements.TryGetValue(id.Value, out var element) ? element : null;

        internal IEnumerable<Element> AllElements() => elements.Values.ToList();
        internal Category FindCategory(ElementId id) => categories.TryGetValue(id.Value, out var c) ? c : null;

        /// <summary>Puts an element read from a model file into the document (no transaction: the file is being opened).</summary>
        public void Load(Element element, long id)
        {
            element.Id = new ElementId(id);
            element.Document = this;
            elements[id] = element;
            if (element.Category != null) categories[element.Category.Id.Value] = element.Category;
            nextId = Math.Max(nextId, id + 1);
        }

        internal void AddNew(Element element, string name)
        {
            Transaction tx = RequireTransaction();
            element.Name = name;
            Load(element, nextId);
            tx.Added.Add(element.Id);
            tx.Undo.Add(() => { elements.Remove(element.Id.Value); element.IsValidObject = false; });
        }

        public ICollection<ElementId> Delete(ElementId id)
        {
            Transaction tx = RequireTransaction();
            if (!(GetElement(id) is Element element)) throw new ArgumentException("The element does not exist in the document.");
            elements.Remove(id.Value);
            element.IsValidObject = false;
            if (!tx.Added.Remove(id)) tx.Deleted.Add(id);
            tx.Modified.Remove(id);
            tx.Undo.Add(() => { elements[id.Value] = element; element.IsValidObject = true; });
            return new List<ElementId> { id };
        }

        internal void RecordModified(Element element, Action undo)
        {
            Transaction tx = RequireTransaction();
            if (!tx.Added.Contains(element.Id)) tx.Modified.Add(element.Id);
            tx.Undo.Add(undo);
        }

        private Transaction RequireTransaction()
            => openTransaction ?? throw new InvalidOperationException("Attempt to modify the model outside of transaction.");

        internal void Begin(Transaction tx)
        {
            if (openTransaction != null) throw new InvalidOperationException("A transaction is already open in this document.");
            openTransaction = tx;
        }

        internal void End(Transaction tx, bool committed)
        {
            openTransaction = null;
            if (!committed || tx.Added.Count + tx.Modified.Count + tx.Deleted.Count == 0) return;
            IsModified = true;
            Application.RaiseDocumentChanged(new DocumentChangedEventArgs(this, tx.Added, tx.Modified, tx.Deleted));
        }

        /// <summary>No renderer here: writes a blank PNG of the requested size to the requested path.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            string path = Path.HasExtension(options.FilePath) ? options.FilePath : options.FilePath + ".png";
            File.WriteAllBytes(path, BlankPng.Create(Math.Max(1, options.PixelSize), Math.Max(1, options.PixelSize * 9 / 16)));
        }

        public ModelPath GetWorksharingCentralModelPath() => throw new InvalidOperationException("The document is not workshared.");
        public WorksetTable GetWorksetTable() => throw new InvalidOperationException("The document is not workshared.");

        /// <summary>Closes the document: it leaves Application.Documents and DocumentClosed is raised.</summary>
        public bool Close(bool saveModified)
        {
            Application.Close(this);
            return true;
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        private FailureHandlingOptions failureOptions = new FailureHandlingOptions();
        internal readonly HashSet<ElementId> Added = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Modified = new HashSet<ElementId>();
        internal readonly HashSet<ElementId> Deleted = new HashSet<ElementId>();
        internal readonly List<Action> Undo = new List<Action>();

        public Transaction(Document document, string name) { this.document = document; Name = name; }
        public string Name { get; }
        public TransactionStatus GetStatus() => status;
        public FailureHandlingOptions GetFailureHandlingOptions() => failureOptions;
        public void SetFailureHandlingOptions(FailureHandlingOptions options) => failureOptions = options;

        public TransactionStatus Start()
        {
            document.Begin(this);
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireStarted();
            status = TransactionStatus.Committed;
            document.End(this, true);
            return status;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            for (int i = Undo.Count - 1; i >= 0; i--) Undo[i]();
            status = TransactionStatus.RolledBack;
            document.End(this, false);
            return status;
        }

        private void RequireStarted()
        {
            if (status != TransactionStatus.Started) throw new InvalidOperationException("The transaction has not been started.");
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }

    public class ImageExportOptions
    {
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public int PixelSize { get; set; } = 512;
        public string FilePath { get; set; } = "";
        public ExportRange ExportRange { get; set; }
        public IList<ElementId> Views { get; private set; } = new List<ElementId>();
        public void SetViewsAndSheets(IList<ElementId> views) => Views = views;
    }

    /// <summary>A real PNG file of one blank (white) colour: what this stand-in exports instead of a rendering.</summary>
    internal static class BlankPng
    {
        public static byte[] Create(int width, int height)
        {
            var raw = new MemoryStream();
            var row = new byte[1 + width * 3];
            for (int i = 1; i < row.Length; i++) row[i] = 0xFF;
            for (int y = 0; y < height; y++) raw.Write(row, 0, row.Length);
            byte[] pixels = raw.ToArray();

            var deflated = new MemoryStream();
            using (var z = new System.IO.Compression.DeflateStream(deflated, System.IO.Compression.CompressionLevel.Optimal, true))
                z.Write(pixels, 0, pixels.Length);
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            deflated.WriteTo(zlib);
            WriteBigEndian(zlib, Adler32(pixels));

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new MemoryStream();
            WriteBigEndian(header, (uint)width); WriteBigEndian(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            WriteBigEndian(s, (uint)data.Length);
            s.Write(typeBytes, 0, 4);
            s.Write(data, 0, data.Length);
            WriteBigEndian(s, Crc32(typeBytes.Concat(data)));
        }

        private static void WriteBigEndian(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            return (b << 16) | a;
        }

        private static uint Crc32(IEnumerable<byte> data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte d in data)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }

    public class ModelPath { }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path?.ToString() ?? "";
    }

    public class WorksetId { }
    public class Workset { public string Name { get; set; } = ""; }

    public class WorksetTable
    {
        public WorksetId GetActiveWorksetId() => throw new InvalidOperationException("The document is not workshared.");
        public Workset GetWorkset(WorksetId id) => throw new InvalidOperationException("The document is not workshared.");
    }
}
