// STAND-IN for Revit's RevitAPI assembly (Autodesk.Revit.DB): the failure-handling types SoldaNex wires
// into its transactions. The in-memory document raises no failures, so these only carry what they are given.
namespace Autodesk.Revit.DB
{
    public enum FailureSeverity { None, Warning, Error, DocumentCorruption }
    public enum FailureResolutionType { Invalid, Default, DeleteElements, DetachElements, SetValue }
    public enum FailureProcessingResult { Continue, ProceedWithCommit, ProceedWithRollBack, WaitForUserInput }

    public interface IFailuresPreprocessor
    {
        FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureHandlingOptions
    {
        public IFailuresPreprocessor Preprocessor { get; private set; }
        public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor) { Preprocessor = preprocessor; return this; }
        /// <summary>
        /// These two flags are dropped here; Revit's options keep them and act on them.
        /// </summary>
        public FailureHandlingOptions SetClearAfterRollback(bool clear) => this;
        public FailureHandlingOptions SetForcedModalHandling(bool forced) => this;
    }

    public class FailureDefinitionId : IEquatable<FailureDefinitionId>
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(FailureDefinitionId other) => !(other is null) && other.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as FailureDefinitionId);
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(FailureDefinitionId a, FailureDefinitionId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FailureDefinitionId a, FailureDefinitionId b) => !(a == b);
    }

    public static class BuiltInFailures
    {
        public static class OverlapFailures
        {
            /// <summary>
            /// A new Guid each run, whereas Revit's built-in failure ids stay the same across
            /// sessions.
            /// </summary>
            public static readonly FailureDefinitionId DuplicateInstances = new FailureDefinitionId(Guid.NewGuid());
        }
    }

    public class FailureMessageAccessor
    {
        private readonly List<FailureResolutionType> resolutions;
        public FailureMessageAccessor(FailureDefinitionId id, FailureSeverity severity, string description,
            ICollection<ElementId> failingIds, params FailureResolutionType[] resolutions)
        {
            DefinitionId = id; Severity = severity; Description = description; FailingIds = failingIds;
            this.resolutions = resolutions.ToList();
        }
        private FailureDefinitionId DefinitionId { get; }
        private FailureSeverity Severity { get; }
        private string Description { get; }
        private ICollection<ElementId> FailingIds { get; }
        public FailureResolutionType CurrentResolutionType { get; private set; }
        public FailureDefinitionId GetFailureDefinitionId() => DefinitionId;
        public FailureSeverity GetSeverity() => Severity;
        public string GetDescriptionText() => Description;
        public ICollection<ElementId> GetFailingElementIds() => FailingIds;
        public bool HasResolutionOfType(FailureResolutionType type) => resolutions.Contains(type);
        public void SetCurrentResolutionType(FailureResolutionType type) => CurrentResolutionType = type;
    }

    public class FailuresAccessor
    {
        private readonly Document document;
        private readonly List<FailureMessageAccessor> messages;
        public FailuresAccessor(Document document, IEnumerable<FailureMessageAccessor> messages)
        {
            this.document = document;
            this.messages = messages.ToList();
        }
        public Document GetDocument() => document;
        public IList<FailureMessageAccessor> GetFailureMessages() => messages.ToList();
        public void DeleteWarning(FailureMessageAccessor failure) => messages.Remove(failure);
        public void ResolveFailure(FailureMessageAccessor failure) => messages.Remove(failure);
        public void DeleteElements(IList<ElementId> ids) { foreach (var id in ids) document.Delete(id); }
    }
}
