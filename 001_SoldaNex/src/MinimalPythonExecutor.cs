using System;
using System.Runtime.InteropServices;
using Python.Runtime;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading;
using Autodesk.Revit.UI.Events;

namespace SoldaNex
{
    public class MinimalPythonExecutor : IDisposable
    {
        /// <summary>
        /// This is process-wide state shared by every executor instance. ShutdownSession resets it.
        /// </summary>
        private static bool sessionPythonInitialized = false;
        private static readonly object initLock = new object();

        // Cooperative cancellation. While user code runs, the executing Python scope is
        // recorded here so the separate user-cancel command can flip _nexus_cancel[0] = True
        // (non-blocking from its side). The tracing watchdog then stops execution cooperatively
        // on the Revit API thread; the existing rollback path keeps the model clean.
        private static object activeExecutionScope = null;
        private static readonly object activeScopeLock = new object();

        // Watchdog budget covers only scope.Exec(user code): the read-back evals and the commit
        // run AFTER it. 600 s is generous for real work while still rolling back a runaway script
        // (infinite loop, blocking wait) before it can wedge Revit. User cancel remains available
        // independently of this ceiling.
        public const int ExecutionBudgetSeconds = 600;
        /// <summary>
        /// These strings must match the text the watchdog raises word for word; failures are
        /// classified by substring search.
        /// </summary>
        private const string TimeoutMarker = "NEXUS_TIMEOUT_MARKER:";
        private const string CancelMarker = "NEXUS_CANCEL_MARKER:";

        private static readonly Autodesk.Revit.DB.ElementId[] EmptyChangedElementIds = new Autodesk.Revit.DB.ElementId[0];

        private readonly UIApplication uiApp;

        public readonly struct ExecutionOutcome
        {
            public string Output { get; }
            public bool ModifiedRevitModel { get; }
            public IReadOnlyCollection<ElementId> ChangedElementIds { get; }
            public IReadOnlyCollection<ElementId> AddedElementIds { get; }

            public ExecutionOutcome(string output, bool modifiedRevitModel, IReadOnlyCollection<ElementId> changedElementIds = null, IReadOnlyCollection<ElementId> addedElementIds = null)
            {
                Output = output;
                ModifiedRevitModel = modifiedRevitModel;
                // A null collection is replaced by the shared empty array, so both properties are
                // never null.
                ChangedElementIds = changedElementIds ?? EmptyChangedElementIds;
                AddedElementIds = addedElementIds ?? EmptyChangedElementIds;
            }
        }

        /// <summary>
        /// Preprocessor that runs during CommitTransaction() when Revit has collected
        /// failure messages for the active transaction. We walk the failures and, for
        /// warnings, either dismiss them outright or accept the "delete offending elements"
        /// resolution. Errors that have no warning-tier resolution fall through to a normal
        /// rollback and bubble up to the caller as a Python exception.
        ///
        /// Wired with SetForcedModalHandling(false), this makes the commit produce the same
        /// non-modal Revit outcome an interactive user gets when they tick "Don't show this
        /// message again" and click the recommended action: warnings are quietly resolved,
        /// and only hard errors cause a rollback.
        /// </summary>
        private sealed class SoldaNexFailureAutoResolver : IFailuresPreprocessor
        {
            private readonly Document targetDocument;

            public SoldaNexFailureAutoResolver(Document targetDocument)
            {
                this.targetDocument = targetDocument;
            }

            public IReadOnlyList<string> CollectedWarnings => collectedWarnings;
            public IReadOnlyList<string> CollectedErrors => collectedErrors;
            /// <summary>True when at least one non-warning failure could not be auto-resolved (model rolled back).</summary>
            public bool HadUnresolvableError { get; private set; }

            private readonly List<string> collectedWarnings = new List<string>();
            private readonly List<string> collectedErrors = new List<string>();
            // Elements Revit offered to delete while auto-resolving warnings. A candidate may
            // still exist afterwards (the user may have opted to keep it), so the true count is
            // verified against the document later rather than assumed.
            private readonly Dictionary<long, ElementId> candidateDeletedIds = new Dictionary<long, ElementId>();
            private readonly HashSet<string> seenWarningKeys = new HashSet<string>();

            /// <summary>
            /// Only the error state is reset here. Collected warnings, warning keys and deletion
            /// candidates persist for the life of this instance.
            /// </summary>
            public void ResetErrors()
            {
                collectedErrors.Clear();
                HadUnresolvableError = false;
            }

            /// <summary>
            /// The preprocessor path runs during Commit and is the only path allowed to request a
            /// rollback. Any exception returns Continue, which leaves the failures to Revit's
            /// default handling.
            /// </summary>
            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                try
                {
                    return ProcessFailures(failuresAccessor, allowRollback: true);
                }
                catch
                {
                    return FailureProcessingResult.Continue;
                }
            }

            /// <summary>
            /// FailuresProcessing is an application-wide event, so failures from any other document
            /// are ignored. This path never rolls back: a non-warning failure makes it return
            /// Continue, even when warnings were resolved. It overrides Revit's result only when
            /// there is something other than Continue to report.
            /// </summary>
            public void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
            {
                try
                {
                    FailuresAccessor failuresAccessor = e.GetFailuresAccessor();

                    if (targetDocument != null)
                    {
                        Document failingDocument = null;

                        try
                        {
                            failingDocument = failuresAccessor.GetDocument();
                        }
                        catch
                        {
                        }

                        // When the document cannot be read, the failures are still processed as if
                        // they belonged to the target document.
                        if (failingDocument != null && !failingDocument.Equals(targetDocument))
                            return;
                    }

                    FailureProcessingResult result = ProcessFailures(failuresAccessor, allowRollback: false);
                    if (result != FailureProcessingResult.Continue)
                        e.SetProcessingResult(result);
                }
                catch
                {
                }
            }

            /// <summary>
            /// For warnings, the precedence is: a delete-elements resolution first, then queuing
            /// one duplicate instance for deletion, and otherwise plain dismissal. For errors, the
            /// text is recorded and a delete-elements resolution is tried; only when none exists is
            /// the failure unresolvable.
            /// </summary>
            private FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor, bool allowRollback)
            {
                bool hasResolution = false;
                bool hasUnresolvable = false;
                List<ElementId> duplicateInstanceIdsToDelete = new List<ElementId>();
                HashSet<long> seenDuplicateIds = new HashSet<long>();

                foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
                {
                    FailureSeverity severity = failure.GetSeverity();

                    if (severity == FailureSeverity.Warning)
                    {
                        CollectWarning(failure);

                        if (TryResolveDeleteElementsWarning(failuresAccessor, failure))
                        {
                            hasResolution = true;
                            continue;
                        }

                        // Overlapping/duplicate instances at the same point (e.g. a dormer modelled
                        // in two conflicting ways): delete the offending instance so Revit does not
                        // drop the WHOLE transaction over a resolvable placement conflict.
                        if (TryQueueDuplicateInstanceDeletion(failure, duplicateInstanceIdsToDelete, seenDuplicateIds))
                        {
                            try
                            {
                                // The warning itself is removed now. Its element is deleted after
                                // the loop, in a single DeleteElements call covering every queued
                                // duplicate.
                                failuresAccessor.DeleteWarning(failure);
                                hasResolution = true;
                            }
                            catch
                            {
                            }
                            continue;
                        }

                        try
                        {
                            failuresAccessor.DeleteWarning(failure);
                            hasResolution = true;
                        }
                        catch
                        {
                        }

                        continue;
                    }

                    if (!allowRollback)
                    {
                        hasUnresolvable = true;
                        continue;
                    }

                    CollectFailureText(failure, collectedErrors);

                    if (TryResolveDeleteElementsWarning(failuresAccessor, failure))
                    {
                        hasResolution = true;
                        // Listed with the warnings, whose report counts the elements deleted.
                        CollectWarning(failure);
                    }
                    else
                    {
                        hasUnresolvable = true;
                    }
                }

                // Strong one-per-group duplicate resolution.
                if (duplicateInstanceIdsToDelete.Count > 0)
                {
                    try
                    {
                        // If this batch delete throws, no candidates are recorded from it. The
                        // duplicate warnings were already removed inside the loop.
                        failuresAccessor.DeleteElements(duplicateInstanceIdsToDelete);

                        foreach (ElementId deletedId in duplicateInstanceIdsToDelete)
                            RecordCandidateDeletion(deletedId);

                        hasResolution = true;
                    }
                    catch
                    {
                    }
                }

                if (hasUnresolvable)
                {
                    if (!allowRollback)
                        return FailureProcessingResult.Continue;

                    // The flag is set only on the preprocessor path, because the event path
                    // returned above.
                    HadUnresolvableError = true;
                    return FailureProcessingResult.ProceedWithRollBack;
                }

                // ProceedWithCommit reports that the accessor was changed. Continue means nothing
                // was touched.
                return hasResolution
                    ? FailureProcessingResult.ProceedWithCommit
                    : FailureProcessingResult.Continue;
            }

            private static void CollectFailureText(FailureMessageAccessor failure, List<string> target)
            {
                try
                {
                    string description = failure.GetDescriptionText();

                    if (!string.IsNullOrWhiteSpace(description))
                        target.Add(description.Trim());
                }
                catch
                {
                }
            }

            private void CollectWarning(FailureMessageAccessor failure)
            {
                try
                {
                    string description = failure.GetDescriptionText();
                    if (string.IsNullOrWhiteSpace(description))
                        return;

                    description = description.Trim();
                    // The key combines the description with the sorted positive element ids. For
                    // example, "Walls overlap" on ids {305, 12} gives "Walls overlap|12,305". Only
                    // the description is stored, so the same text can appear several times and is
                    // later shown as "(xN)".
                    string dedupeKey = description;

                    // Append failing element IDs so the same message raised against different
                    // instances (e.g. per-column overlap warnings) is preserved instead of
                    // collapsing into one dedup key.
                    try
                    {
                        ICollection<ElementId> failingIds = failure.GetFailingElementIds();

                        if (failingIds != null && failingIds.Count > 0)
                        {
                            IOrderedEnumerable<long> sortedIds = failingIds
                                .Select(GetElementIdValue)
                                .Where(v => v > 0)
                                .OrderBy(v => v);

                            dedupeKey = description + "|" + string.Join(",", sortedIds);
                        }
                    }
                    catch
                    {
                    }

                    if (!seenWarningKeys.Add(dedupeKey))
                        return;

                    collectedWarnings.Add(description);
                }
                catch
                {
                }
            }

            private void RecordCandidateDeletion(ElementId id)
            {
                if (id == null)
                    return;

                long value = GetElementIdValue(id);

                if (value <= 0)
                    return;

                // Entries are keyed by numeric value so distinct ElementId objects for the same
                // element collapse into one. Null, zero and negative ids are skipped.
                if (!candidateDeletedIds.ContainsKey(value))
                    candidateDeletedIds[value] = id;
            }

            /// <summary>
            /// Counts the candidate deleted elements that are genuinely gone from the committed
            /// document. Revit's warning resolution is a candidate offer, not a guarantee: a user
            /// (or the resolution dialog) may opt to keep some offered elements, in which case
            /// they still exist and must not be reported as removed.
            /// </summary>
            public int CountConfirmedDeletions(Document doc)
            {
                // Without a document nothing can be verified, so every candidate is counted.
                if (doc == null)
                    return candidateDeletedIds.Count;

                int confirmed = 0;

                foreach (ElementId candidateId in candidateDeletedIds.Values)
                {
                    try
                    {
                        // A candidate counts only if it is gone from the document. A lookup that
                        // throws is not counted.
                        if (doc.GetElement(candidateId) == null)
                            confirmed++;
                    }
                    catch
                    {
                    }
                }

                return confirmed;
            }

            private bool TryResolveDeleteElementsWarning(FailuresAccessor failuresAccessor, FailureMessageAccessor failure)
            {
                try
                {
                    // Candidates are recorded before the resolution is applied. If resolving then
                    // throws, they stay recorded, which does no harm because
                    // CountConfirmedDeletions checks each one against the document.
                    if (!failure.HasResolutionOfType(FailureResolutionType.DeleteElements))
                        return false;

                    try
                    {
                        ICollection<ElementId> failingIds = failure.GetFailingElementIds();

                        if (failingIds != null)
                        {
                            foreach (ElementId id in failingIds)
                                RecordCandidateDeletion(id);
                        }
                    }
                    catch
                    {
                    }

                    failure.SetCurrentResolutionType(FailureResolutionType.DeleteElements);
                    failuresAccessor.ResolveFailure(failure);

                    try
                    {
                        // A failure to remove the message is swallowed and does not undo the
                        // resolution; the method still reports success.
                        failuresAccessor.DeleteWarning(failure);
                    }
                    catch
                    {
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }


            private static bool TryQueueDuplicateInstanceDeletion(
                FailureMessageAccessor failure,
                List<ElementId> duplicateInstanceIdsToDelete,
                HashSet<long> seenDeleteIds)
            {
                try
                {
                    if (failure.GetFailureDefinitionId() != BuiltInFailures.OverlapFailures.DuplicateInstances)
                        return false;

                    ICollection<ElementId> failingIds = failure.GetFailingElementIds();

                    if (failingIds == null || failingIds.Count == 0)
                        return false;

                    // Only the first failing id, in the collection's order, is deleted, so one
                    // instance of each overlapping group survives. For example, a warning on {A,
                    // B} deletes A and keeps B. seenDeleteIds stops the same id being queued twice
                    // when several warnings name it.
                    ElementId duplicateInstanceId = failingIds.First();
                    long duplicateInstanceValue = GetElementIdValue(duplicateInstanceId);

                    if (duplicateInstanceValue <= 0 || !seenDeleteIds.Add(duplicateInstanceValue))
                        return false;

                    duplicateInstanceIdsToDelete.Add(duplicateInstanceId);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            /// <summary>
            /// Null maps to -1 so that callers' "&lt;= 0" filters drop null ids together with
            /// invalid ones.
            /// </summary>
            private static long GetElementIdValue(ElementId elementId)
            {
                if (elementId == null)
                    return -1;

                return elementId.Value;
            }
        }

        public MinimalPythonExecutor(UIApplication uiApp)
        {
            this.uiApp = uiApp;
        }

        /// <summary>
        /// Called from the SEPARATE stop command (a second Revit call on a new
        /// Execute), NOT from the executing thread — a non-blocking flag flip, so it works while
        /// the previous command is still running. Sets the Python cancel flag inside the tracked
        /// execution scope; the tracing watchdog observes it and aborts cooperatively.
        /// </summary>
        public static void RequestUserCancel()
        {
            // The scope is copied under the lock, and the Python exec runs outside it, so the lock
            // is never held while waiting for the GIL.
            dynamic scope;

            lock (activeScopeLock)
            {
                scope = activeExecutionScope;
            }

            if (scope == null)
                return;

            try
            {
                using (Py.GIL())
                {
                    // The list element is changed in place, and the watchdog reads that same list
                    // object on its next trace event.
                    scope.Exec("_nexus_cancel[0] = True");
                }
            }
            catch
            {
                // Scope may already be torn down; the watchdog de-registers itself on completion.
            }
        }

        private static void ClearActiveExecutionScope()
        {
            lock (activeScopeLock)
            {
                activeExecutionScope = null;
            }
        }

        /// <summary>
        /// Executes AI-generated Python code with Revit access
        /// This now properly works with the embedded Python
        /// </summary>
        public ExecutionOutcome ExecuteAIGeneratedCode(string pythonCode, Document doc, string transactionName = "SoldaNex Generated Code", int scriptVersion = 0, string scriptId = "")
        {
            // Every failure is turned into an outcome, and this method never throws. The steps run
            // in order: initialize the engine, normalize the source (which needs the engine for
            // its compile probes), scan the normalized text that will actually run, check syntax,
            // then execute.
            try
            {
                ExecutionDiagnostics.Write($"EXECUTE-REQUEST txn='{transactionName}' scriptVersion={scriptVersion} " +
                    $"scriptId='{scriptId}' len={pythonCode?.Length ?? 0}");
                ExecutionDiagnostics.WriteBlock("SUBMITTED SCRIPT", pythonCode);

                // Ensure we're on STA thread
                if (!Thread.CurrentThread.GetApartmentState().Equals(ApartmentState.STA))
                {
                    return new ExecutionOutcome("Error: Code must execute on main STA thread", false);
                }

                ExecutionDiagnostics.SetPhase("initialize-python");
                InitializeMinimalPython();

                string executableCode = PreparePythonSource(pythonCode, out string prepNote);

                string unsafeOp = DetectUnsafeOperation(executableCode);
                if (unsafeOp != null)
                {
                    return new ExecutionOutcome($"Error: Potentially unsafe operation detected: {unsafeOp}", false);
                }

                string syntaxError = TryGetPythonSyntaxError(executableCode);
                if (syntaxError != null)
                {
                    string msg = $"Syntax error (script not executed): {syntaxError}";

                    // Any normalization note is attached to the syntax error, so the caller can
                    // see the text was rewritten before it failed.
                    if (!string.IsNullOrEmpty(prepNote))
                        msg += "\n" + prepNote;

                    return new ExecutionOutcome(msg, false);
                }

                ExecutionOutcome execution = ExecutePythonWithTransaction(executableCode, doc, transactionName, scriptVersion, scriptId);

                if (!string.IsNullOrEmpty(prepNote) && execution.Output != null)
                {
                    return new ExecutionOutcome(
                        prepNote + "\n" + execution.Output,
                        execution.ModifiedRevitModel,
                        execution.ChangedElementIds,
                        execution.AddedElementIds);
                }

                return execution;
            }
            catch (Exception ex)
            {
                string scopeCapturedOutput = (ex as ScriptExecutionException)?.CapturedOutput;

                return new ExecutionOutcome(ExecutionFailureFormatter.FormatOuterExecutionError(ex, scopeCapturedOutput), false);
            }
        }

        /// <summary>
        /// Initializes Python.NET engine with embedded Python (once per session)
        /// </summary>
        private void InitializeMinimalPython()
        {
            // This fast path runs outside the lock; the state is checked again inside it.
            if (sessionPythonInitialized && PythonEngine.IsInitialized)
                return;

            // PythonEngine.Initialize() leaves the main thread holding a lasting Python thread
            // state, which would block PythonEngine.Shutdown() later. The GIL is therefore
            // released right after initialization, and every scripted block takes it in a
            // scoped using.

            lock (initLock)
            {
                if (sessionPythonInitialized && PythonEngine.IsInitialized)
                    return;

                try
                {
                    // Shutdown first to clear any stale state
                    if (PythonEngine.IsInitialized)
                    {
                        PythonEngine.Shutdown();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }

                    // Determine the location of the compiled DLL
                    string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                    string assemblyDir = Path.GetDirectoryName(assemblyLocation);

                    // Read python_dir from install location (installer writes this)
                    string pythonDirRecord = Path.Combine(assemblyDir, "python_dir.txt");
                    // The path recorded by the installer wins. Trim drops a trailing newline from
                    // the file.
                    string pythonDir = File.Exists(pythonDirRecord)
                        ? File.ReadAllText(pythonDirRecord).Trim()
                        : Path.Combine(assemblyDir, "bin", "python");

                    if (!Directory.Exists(pythonDir))
                    {
                        throw new DirectoryNotFoundException(
                            $"Embedded Python not found at: {pythonDir}");
                    }

                    // CRITICAL: Set Python environment variables before initialization
                    Environment.SetEnvironmentVariable("PYTHONHOME", pythonDir);
                    // Force UTF-8 for Python's stdout/stderr. Without this, Python on
                    // Windows defaults to cp1252 and crashes with UnicodeEncodeError
                    // whenever a script prints a non-Latin-1 character (em-dash, smart
                    // quote, etc.).
                    Environment.SetEnvironmentVariable("PYTHONIOENCODING", "utf-8");
                    // Don't write .pyc files on every invocation — saves disk I/O on the
                    // hot path and keeps the install folder clean.
                    Environment.SetEnvironmentVariable("PYTHONDONTWRITEBYTECODE", "1");

                    // Build complete Python path including standard library and site-packages
                    var pathComponents = new List<string>
                    {
                        Path.Combine(pythonDir, "python39.zip"),
                        pythonDir,
                        Path.Combine(pythonDir, "Lib"),
                        Path.Combine(pythonDir, "Lib", "site-packages")
                    };

                    // Per-user site-packages for optionally installed packages. Inserted FIRST
                    // so packages installed there take precedence; skipped when the folder
                    // does not exist.
                    string nexusUserLib = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "SoldaNex", "python-packages");
                    // Inserting at index 0 puts the per-user folder ahead of python39.zip and Lib,
                    // so a package found there shadows a bundled copy of the same name.
                    if (Directory.Exists(nexusUserLib))
                    {
                        pathComponents.Insert(0, nexusUserLib);
                    }

                    string pythonPath = string.Join(Path.PathSeparator.ToString(), pathComponents);
                    Environment.SetEnvironmentVariable("PYTHONPATH", pythonPath);

                    // Set Python.NET specific paths
                    string pythonDLL = Path.Combine(pythonDir, "python39.dll");
                    // If the DLL is not at this path, Runtime.PythonDLL is left as it was.
                    if (File.Exists(pythonDLL))
                    {
                        Runtime.PythonDLL = pythonDLL;
                    }

                    // Configure Python.NET paths
                    PythonEngine.PythonHome = pythonDir;
                    PythonEngine.PythonPath = pythonPath;

                    // Python.NET relies on BinaryFormatter during engine shutdown on .NET 8.
                    System.AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);

                    // Initialize Python
                    PythonEngine.Initialize();

                    // Release the GIL permanently so Revit's main thread does not hold a
                    // lasting Python thread state between commands — that would block
                    // PythonEngine.Shutdown() on plugin unload. Every Py.GIL() acquisition
                    // re-takes it for the duration of its using block.
                    PythonEngine.BeginAllowThreads();

                    // The flag is set only after Initialize and BeginAllowThreads both succeed.
                    // Any failure clears it and rethrows with the original as the inner exception.
                    sessionPythonInitialized = true;
                }
                catch (Exception ex)
                {
                    sessionPythonInitialized = false;
                    throw new Exception($"Failed to initialize minimal Python: {ex.Message}", ex);
                }
            }
        }

        /// <summary>
        /// Injects SoldaNex's built-in helper functions into the Python scope
        /// These helpers are always available to AI-generated scripts
        /// </summary>
        private void InjectNexusHelpers(dynamic scope, Document doc)
        {
            // All helpers are defined in a single try block, so a failure in one leaves every
            // later helper undefined. Each Python wrapper looks up its handler at call time, so
            // the handler may be set after the def.
            try
            {
                // Define nexus_inspect helper function; the per-element work is done by a C# handler
                string nexusInspectFunction = @"
def nexus_inspect(elements, keywords=None):
    '''SoldaNex built-in: Display filtered parameters for one element per type
    
    Args:
        elements: Single element or iterable of elements
        keywords: List of keywords to filter parameters (e.g., ['height', 'width', 'level'])
                 Only parameters containing these keywords will be collected.
                 If None, all useful parameters are collected.
    '''
    import clr
    from System.Collections.Generic import List
    
    # Convert keywords to lowercase for case-insensitive matching
    filter_keywords = []
    if keywords is not None:
        if isinstance(keywords, str):
            filter_keywords = [keywords.lower()]
        else:
            try:
                filter_keywords = [kw.lower() for kw in keywords]
            except:
                pass
    
    # Convert elements to list
    element_list = []
    try:
        # Handle single element
        if hasattr(elements, 'Id'):
            element_list.append(elements)
        # Handle iterable
        else:
            for elem in elements:
                element_list.append(elem)
    except:
        pass
    
    if len(element_list) == 0:
        print('No elements provided to nexus_inspect')
        return
    
    # Group elements by type
    type_groups = {}
    for elem in element_list:
        type_id = elem.GetTypeId()
        type_key = str(type_id)
        if type_key not in type_groups:
            type_groups[type_key] = elem  # Store first element of each type
    
    print(f'Inspecting {len(type_groups)} unique element types from {len(element_list)} total elements')
    print(f'Filter keywords: {filter_keywords if filter_keywords else ""No filter - collecting all useful parameters""}')
    print('')
    
    # Call C# handler for one element per type
    for type_key, elem in type_groups.items():
        _nexus_inspect_handler(elem, filter_keywords)
";

                scope.Exec(nexusInspectFunction);

                // Define the C# handler as a Python-callable function.
                // The handler prints its result itself while still inside the Python call.
                Action<object, object> inspectHandler = (element, keywords) =>
                {
                    try
                    {
                        Element elem = null;

                        // Handle Python.NET wrapped PyObject
                        if (element is PyObject pyObj)
                        {
                            elem = pyObj.As<Element>();
                        }
                        else if (element is Element revitElement)
                        {
                            elem = revitElement;
                        }

                        if (elem != null)
                        {
                            // Convert keywords if it's a Python list
                            List<string> filterKeywords = new List<string>();

                            // Keywords arrive lowercased from the Python wrapper, and parameter
                            // names are lowercased before the ordinal Contains, so the match is
                            // case-insensitive. An argument that is not a PyObject leaves the list
                            // empty, which means no filter.
                            if (keywords is PyObject pyKeywords)
                            {
                                try
                                {
                                    // Convert Python list to C# List<string>
                                    using (Py.GIL())
                                    {
                                        // Iterate through Python list
                                        foreach (dynamic item in new PyIterable(pyKeywords))
                                        {
                                            filterKeywords.Add(item.ToString());
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            string paramOutput = CollectElementParameters(elem, doc, filterKeywords);

                            // Print directly in the handler while we're still in the Python.NET execution context
                            PrintThroughPython(paramOutput);
                        }
                    }
                    catch (Exception ex)
                    {
                        PrintThroughPython("Error in nexus_inspect: " + ex.Message);
                    }
                };

                // Expose the handler to Python
                scope.Set("_nexus_inspect_handler", inspectHandler);

                // Define nexus_abort sentinel + helper. Calling it raises a tagged
                // exception that the executor catches so it can roll back the transaction
                // and downgrade the failure into a clean "aborted" message instead of a
                // generic "Python.Runtime.PythonException" blob. Scripts should reach for
                // this when a downstream step would be meaningless without a missing
                // prerequisite — preventing model state leakage.
                string nexusAbortDefinition = @"
class NexusAbort(Exception):
    '''SoldaNex sentinel: abort the task and roll back every change so the model stays clean.'''
    pass

def nexus_abort(reason=''):
    '''SoldaNex built-in: abort this task automation. The ENTIRE transaction is rolled back
    (no partial commit), leaving the model exactly as it was. Call this instead of catching
    an exception and continuing when a REQUIRED build step fails.'''
    raise NexusAbort('NEXUS_ABORT_MARKER: ' + str(reason))
";
                scope.Exec(nexusAbortDefinition);

                // Define nexus_export_view + its C# handler. Runs on the main API
                // thread, so it renders directly. Returns one base64-encoded PNG per call
                // ('' on failure); scripts loop if they want multiple views.
                string exportHelperDefinition = @"
def nexus_export_view(view=None):
    '''SoldaNex built-in: export a Revit view to a base64-encoded PNG string.
    Pass a View, an ElementId, an int element id, or None for the active view.
    Returns '' on failure (never raises).'''
    return _nexus_export_view_handler(view)
";
                scope.Exec(exportHelperDefinition);

                Func<object, string> exportHandler = (viewArg) =>
                {
                    try
                    {
                        // An invalid id, or no active view when none was given, yields "" instead
                        // of an exception.
                        ElementId viewId = ResolveViewId(viewArg, doc);

                        if (viewId == null || viewId == ElementId.InvalidElementId)
                            return "";

                        ViewImageExporter.ExportResult result = ViewImageExporter.ExportViewToBase64(doc, viewId);
                        return result.Success ? (result.ImageBase64 ?? "") : "";
                    }
                    catch (Exception)
                    {
                        return "";
                    }
                };

                scope.Set("_nexus_export_view_handler", exportHandler);

                // nexus_changes() — the tracked-elements introspection API.
                // During the main script the change set is not available yet (it is evaluated
                // after commit); in the post-commit verification epilogue it is populated, so a
                // verifier can iterate what changed without re-deriving element sets.
                string changesHelperDefinition = @"
def nexus_changes():
    '''SoldaNex built-in: return {'added': [ElementId...], 'changed': [ElementId...]} for the
    elements this run created/modified/deleted. Empty during the main script; populated in the
    post-commit verification epilogue.'''
    try:
        added = list(_nexus_added_ids)
    except Exception:
        added = []
    try:
        changed = list(_nexus_changed_ids)
    except Exception:
        changed = []
    return {'added': added, 'changed': changed}
";
                scope.Exec(changesHelperDefinition);
            }
            catch (Exception)
            {
                // Fail silently - helper functions are optional
            }
        }

        /// <summary>
        /// Prints text through Python's (redirected) stdout, passing it as a variable so its
        /// content is never parsed as Python source.
        /// </summary>
        private static void PrintThroughPython(string text)
        {
            // print goes to the interpreter-wide sys.stdout, so while a script runs the text lands
            // in that script's StringIO. Passing the text as a variable means its content is never
            // parsed as source.
            using (Py.GIL())
            using (PyDict printLocals = new PyDict())
            using (PyString printText = new PyString(text ?? ""))
            {
                printLocals.SetItem("_nexus_print_text", printText);
                PythonEngine.Exec("print(_nexus_print_text)", null, printLocals);
            }
        }

        /// <summary>
        /// Resolves an AI-supplied view argument (View, ElementId, int, or null) to a Revit ElementId.
        /// Falls back to the active uiDoc view when the argument is null or unrecognized.
        /// Pre-unwraps PyObject via .As<T>() so the C# switch matches the actual .NET type.
        /// </summary>
        private ElementId ResolveViewId(object viewArg, Document doc)
        {
            try
            {
                if (viewArg == null)
                    return uiApp?.ActiveUIDocument?.ActiveView?.Id;

                // Python.NET passes user kwargs through as PyObject; unwrap once and re-dispatch.
                if (viewArg is PyObject py)
                {
                    // Conversions are tried from the most specific to the least: View, then
                    // ElementId, then an integer id. A failed conversion falls through to the
                    // next. If none succeeds, the active view is used, and it may be null when
                    // there is no UI document.
                    try { var v = py.As<View>(); if (v != null) return v.Id; } catch { }
                    try { var e = py.As<ElementId>(); if (e != null) return e; } catch { }
                    try { var i = py.As<long>(); return RevitHandler.MakeElementId(i); } catch { }
                    return uiApp?.ActiveUIDocument?.ActiveView?.Id;
                }

                if (viewArg is View view)
                    return view.Id;

                if (viewArg is ElementId eid)
                    return eid;

                if (viewArg is long lng)
                    return RevitHandler.MakeElementId(lng);

                if (viewArg is int i32)
                    return RevitHandler.MakeElementId(i32);
            }
            catch
            {
                // fall through to active view
            }

            return uiApp?.ActiveUIDocument?.ActiveView?.Id;
        }

        /// <summary>
        /// Runs a verification script in a FRESH post-commit Python scope, with the committed
        /// change set injected (_nexus_changed_ids / _nexus_added_ids as ElementId lists), and returns
        /// its captured stdout. Called OUTSIDE the build transaction after a successful commit.
        /// Failures never propagate: the caller treats an empty result as "no verification output".
        /// </summary>
        public string RunVerificationEpilogue(string verificationCode, Document doc, IReadOnlyCollection<ElementId> changedIds, IReadOnlyCollection<ElementId> addedIds)
        {
            if (string.IsNullOrWhiteSpace(verificationCode) || doc == null)
                return "";

            try
            {
                InitializeMinimalPython();

                DateTime deadlineUtc = DateTime.UtcNow.AddSeconds(ExecutionBudgetSeconds);
                StringBuilder verifyOutput = new StringBuilder();

                // A fresh scope means no name from the build script is visible here. The epilogue
                // gets its own budget of ExecutionBudgetSeconds, counted from this call.
                using (Py.GIL())
                using (PyModule scope = Py.CreateScope())
                using (PyObject docObject = PyObject.FromManagedObject(doc))
                using (PyObject uiAppObject = PyObject.FromManagedObject(uiApp))
                using (PyObject appObject = PyObject.FromManagedObject(uiApp.Application))
                {
                    scope.Set("doc", docObject);
                    scope.Set("uiapp", uiAppObject);
                    scope.Set("app", appObject);

                    PyObject uiDocObject = null;

                    try
                    {
                        if (uiApp.ActiveUIDocument != null)
                        {
                            uiDocObject = PyObject.FromManagedObject(uiApp.ActiveUIDocument);
                            scope.Set("uidoc", uiDocObject);
                        }

                        scope.Exec(@"
import sys, io, warnings
warnings.filterwarnings('ignore')
import clr
clr.AddReference('RevitAPI')
clr.AddReference('RevitAPIUI')
from Autodesk.Revit.DB import *
from Autodesk.Revit.UI import *
from System.Collections.Generic import List
");

                        InjectNexusHelpers(scope, doc);

                        // The ids are copied into new lists, and nexus_changes reads them at call
                        // time. In the main run these names are never set, so it returns empty
                        // lists.
                        scope.Set("_nexus_changed_ids", new List<ElementId>(changedIds ?? EmptyChangedElementIds));
                        scope.Set("_nexus_added_ids", new List<ElementId>(addedIds ?? EmptyChangedElementIds));

                        scope.Exec(@"
_stdout = sys.stdout
_stderr = sys.stderr
sys.stdout = io.StringIO()
sys.stderr = io.StringIO()
");

                        InstallExecutionWatchdog(scope, deadlineUtc);

                        try
                        {
                            // The same watchdog applies here, so a user cancel also stops the
                            // epilogue.
                            scope.Exec(verificationCode);

                            string verifyStdout = scope.Eval("sys.stdout.getvalue()").ToString();

                            if (!string.IsNullOrEmpty(verifyStdout))
                                verifyOutput.Append(verifyStdout.TrimEnd());
                        }
                        catch (Exception)
                        {
                            // Epilogue failure/timeout: the build already committed; keep
                            // whatever output was flushed.
                        }
                        finally
                        {
                            ClearActiveExecutionScope();

                            try { scope.Exec("import sys as _nx_sys\n_nx_sys.settrace(None)"); } catch { }
                            try { scope.Exec("sys.stdout = _stdout; sys.stderr = _stderr"); } catch { }
                        }
                    }
                    finally
                    {
                        uiDocObject?.Dispose();
                    }
                }

                return verifyOutput.ToString().TrimEnd();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Collect all element parameters - per-element processing implemented in C#
        /// This eliminates function call overhead by doing per-element work in C#
        /// Filters out empty/irrelevant parameters to reduce output noise
        /// </summary>
        private string CollectElementParameters(Element element, Document doc, List<string> keywords = null)
        {
            StringBuilder output = new StringBuilder();

            try
            {
                output.AppendLine($"\n=== ELEMENT: {element.Id} ({element.Category?.Name ?? "Unknown"}) ===");

                // Instance parameters
                output.AppendLine($"\n--- INSTANCE PARAMETERS ---");
                int instanceCount = 0;
                
                foreach (Parameter param in element.Parameters)
                {
                    try
                    {
                        // Filter out empty/irrelevant parameters
                        if (!IsParameterUseful(param))
                        {
                            continue;
                        }

                        // Apply keyword filter if provided
                        if (keywords != null && keywords.Count > 0)
                        {
                            // Keywords must already be lowercase, because only the parameter name
                            // is lowercased before the ordinal Contains.
                            string paramNameLower = param.Definition.Name.ToLower();
                            bool matches = false;

                            foreach (var keyword in keywords)
                            {
                                if (paramNameLower.Contains(keyword))
                                {
                                    matches = true;
                                    break;
                                }
                            }

                            if (!matches)
                            {
                                continue; // Skip parameters that don't match keywords
                            }
                        }

                        // The display string is preferred, and the raw stored value is used only
                        // when there is none. Doubles are shown with three decimals in internal
                        // units, for example 3.28084 as "3.281".
                        string paramValue = param.AsValueString() ?? 
                                           (param.StorageType == StorageType.Double ? param.AsDouble().ToString("F3") :
                                            param.StorageType == StorageType.Integer ? param.AsInteger().ToString() :
                                            param.StorageType == StorageType.String ? param.AsString() :
                                            param.StorageType == StorageType.ElementId ? param.AsElementId().ToString() :
                                            "N/A");
                        output.AppendLine($"{param.Definition.Name}: {paramValue}");
                        instanceCount++;
                    }
                    catch { }
                }

                if (instanceCount == 0)
                {
                    output.AppendLine(keywords != null && keywords.Count > 0 
                        ? "(No instance parameters matching keywords)" 
                        : "(No significant instance parameters)");
                }

                // Type parameters
                var elemType = doc.GetElement(element.GetTypeId());
                if (elemType != null)
                {
                    output.AppendLine($"\n--- TYPE PARAMETERS ---");
                    int typeCount = 0;
                    
                    foreach (Parameter param in elemType.Parameters)
                    {
                        try
                        {
                            // Filter out empty/irrelevant parameters
                            if (!IsParameterUseful(param))
                            {
                                continue;
                            }

                            // Apply keyword filter if provided
                            if (keywords != null && keywords.Count > 0)
                            {
                                string paramNameLower = param.Definition.Name.ToLower();
                                bool matches = false;

                                foreach (var keyword in keywords)
                                {
                                    if (paramNameLower.Contains(keyword))
                                    {
                                        matches = true;
                                        break;
                                    }
                                }

                                if (!matches)
                                {
                                    continue; // Skip parameters that don't match keywords
                                }
                            }

                            string paramValue = param.AsValueString() ?? 
                                               (param.StorageType == StorageType.Double ? param.AsDouble().ToString("F3") :
                                                param.StorageType == StorageType.Integer ? param.AsInteger().ToString() :
                                                param.StorageType == StorageType.String ? param.AsString() :
                                                param.StorageType == StorageType.ElementId ? param.AsElementId().ToString() :
                                                "N/A");
                            output.AppendLine($"{param.Definition.Name}: {paramValue}");
                            typeCount++;
                        }
                        catch { }
                    }

                    if (typeCount == 0)
                    {
                        output.AppendLine(keywords != null && keywords.Count > 0
                            ? "(No type parameters matching keywords)"
                            : "(No significant type parameters)");
                    }
                }
            }
            catch (Exception ex)
            {
                output.AppendLine($"Error collecting parameters: {ex.Message}");
            }

            return output.ToString();
        }

        /// <summary>
        /// Check if a parameter has useful non-empty value
        /// Filters out zero-length strings, empty elements, N/A values, and zero doubles
        /// </summary>
        private bool IsParameterUseful(Parameter param)
        {
            try
            {
                // Check if parameter has a value
                string valueStr = param.AsValueString();
                
                // If AsValueString returns null or empty, check the raw value
                if (string.IsNullOrWhiteSpace(valueStr))
                {
                    // For Double type, check if it's 0
                    if (param.StorageType == StorageType.Double)
                    {
                        // A value below 0.001 in internal units counts as zero. For example,
                        // 0.0004 is hidden when the parameter has no display string.
                        if (Math.Abs(param.AsDouble()) < 0.001) // Basically zero
                        {
                            return false;
                        }
                    }
                    // For Integer type, check if it's 0 or -1 (empty/invalid)
                    else if (param.StorageType == StorageType.Integer)
                    {
                        int intVal = param.AsInteger();
                        if (intVal == 0 || intVal == -1)
                        {
                            return false;
                        }
                    }
                    // For String type, check if it's empty
                    else if (param.StorageType == StorageType.String)
                    {
                        // A String parameter whose display text is empty or whitespace is always
                        // hidden.
                        return false;
                    }
                    // For ElementId type, check if it's invalid
                    else if (param.StorageType == StorageType.ElementId)
                    {
                        ElementId elemId = param.AsElementId();
                        if (elemId == null || elemId.Value <= 0)
                        {
                            return false;
                        }
                    }
                }

                // Check if parameter is read-only and empty (likely not useful to report)
                if (param.IsReadOnly)
                {
                    if (param.StorageType == StorageType.Double)
                    {
                        if (Math.Abs(param.AsDouble()) < 0.001)
                        {
                            return false;
                        }
                    }
                    else if (param.StorageType == StorageType.Integer)
                    {
                        int intVal = param.AsInteger();
                        if (intVal == 0 || intVal == -1)
                        {
                            return false;
                        }
                    }
                }

                // If we got here, parameter has a useful value
                return true;
            }
            catch
            {
                return false; // If anything errors, assume not useful
            }
        }

        /// <summary>
        /// Scripts must end up with real newlines and tabs. Some agent payloads arrive FULLY
        /// escaped (literal \n, \t, \r sequences instead of real whitespace). Over-escaped source is
        /// one long line with no newlines, so it may still compile cleanly — but if the first logical
        /// line is a COMMENT, the whole script is silently swallowed and no-ops. We normalize up front
        /// and only occasionally need a compile-probe fallback for edge cases.
        /// </summary>
        private string PreparePythonSource(string pythonCode, out string prepNote)
        {
            prepNote = null;

            if (string.IsNullOrEmpty(pythonCode))
                return pythonCode;

            // The text as sent is kept so the rewrite can be undone. A one-line script such as
            // print("a\nb") would have its string literal split across two lines by the rewrite,
            // fail to compile, and be restored from this copy.
            string sent = pythonCode;
            pythonCode = NormalizeEscapedNewlines(pythonCode);

            // Without an engine no compile probe can run, so the normalized text is returned
            // unverified.
            if (!PythonEngine.IsInitialized)
                return pythonCode;

            // The compile probes run in a throwaway scope, so the _nexus_check_* names they set
            // never reach the scope that executes the script.
            using (Py.GIL())
            using (PyModule scope = Py.CreateScope())
            {
                // A valid one-line script whose string literal holds \n is kept as sent.
                if (pythonCode != sent && !PythonSourceCompiles(scope, pythonCode) && PythonSourceCompiles(scope, sent))
                    pythonCode = sent;
                var prepareOut = new StringBuilder();
                string result = MaybeAutoUnescapeOverEscapedPython(pythonCode, scope, prepareOut);
                if (prepareOut.Length > 0)
                    prepNote = prepareOut.ToString().TrimEnd();
                return result;
            }
        }

        /// <summary>
        /// Converts over-escaped source, where the agent emits literal \n, \t and \r sequences
        /// instead of real newlines and tabs. Only applies when the source contains no real newline
        /// but does contain a literal \n. Idempotent — proper code has nothing to replace.
        /// </summary>
        private static string NormalizeEscapedNewlines(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code;

            // The rewrite runs only when the text has no real newline but does contain a literal
            // backslash-n. For example, the 20-character text x = 1\nprint(x) with a literal
            // backslash becomes two lines. Source that already has real newlines is returned
            // untouched.
            if (code.Contains('\n') || !code.Contains("\\n"))
                return code;

            // Protect escaped backslashes before unescaping, so they survive as single backslashes.
            return code
                .Replace("\\\\", "\u00BACKSLASH\0")
                .Replace("\\n", "\n")
                .Replace("\\t", "\t")
                .Replace("\\r", "")
                .Replace("\\\"", "\"")
                .Replace("\u00BACKSLASH\0", "\\");
        }

        /// <summary>
        /// Checks Python source for dangerous imports/calls before execution.
        /// </summary>
        private static string DetectUnsafeOperation(string pythonCode)
        {
            if (string.IsNullOrEmpty(pythonCode))
                return null;

            // The specific module checks run before the generic pattern list, so the reported
            // label names the most precise operation found.
            if (UsesPythonModule(pythonCode, "socket"))
                return "socket";

            if (UsesHttpClientModule(pythonCode))
                return "http.client";

            if (UsesPythonModule(pythonCode, "subprocess"))
                return "subprocess";

            string osCall = DetectOsCommandOrDelete(pythonCode);
            if (osCall != null)
                return osCall;

            string[] patterns =
            {
                "os.system",
                "os.popen",
                "os.exec",
                "os.spawn",
                "exec(",
                "eval(",
                "compile(",
                "__import__",
                "importlib",
                "importlib.import_module",
                "__builtins__",
                "__loader__",
                "__spec__",
                "multiprocessing",
                "threading.Thread",
                "concurrent.futures",
                "ctypes",
                "cffi",
                "shutil",
                "winreg",
                "_winreg"
            };

            // A pattern that ends in "(" matches only where it begins a name and is not
            // re.compile. So literal_eval( and re.compile( pass, while eval( and compile( are
            // rejected. Every other pattern is a plain substring test and also trips inside
            // comments and string literals. The first pattern matched is the one reported.
            foreach (string pattern in patterns)
            {
                // A call pattern must begin a name: literal_eval( or re.compile( is no call to eval or compile.
                if (pattern.EndsWith("(") ? Regex.IsMatch(pythonCode, @"(?<!\w|\bre\.)" + Regex.Escape(pattern)) : pythonCode.Contains(pattern))
                    return pattern;
            }

            return null;
        }

        /// <summary>
        /// Finds the os functions that run commands or delete files, reached through the module or
        /// an alias of it (import os as o; o.system) or imported by name (from os import system).
        /// </summary>
        private static string DetectOsCommandOrDelete(string pythonCode)
        {
            // The alternation covers the exec* and spawn* families. The trailing \b makes remove(
            // match only the exact name, while removedirs is still caught by its own alternative.
            const string functions = @"(system|popen|exec\w*|spawn\w*|startfile|remove|unlink|rmdir|removedirs)\b";
            // This catches names imported straight from os, nt or posix, including a parenthesised
            // list that spans lines and a star import. For example, from os import (path,\n
            // remove) reports os.remove, and from os import * reports os.*.
            foreach (Match imported in Regex.Matches(pythonCode, @"(?m)^\s*from\s+(os|nt|posix)\s+import\s+(\([^)]*\)|[^\n]*)"))
            {
                Match name = Regex.Match(imported.Groups[2].Value, @"\*|\b" + functions);
                if (name.Success)
                    return imported.Groups[1].Value + "." + name.Value;
            }
            // os itself, and each name an import binds to os or to nt / posix beneath it.
            var modules = new List<string> { "os" };
            // Each import line adds the alias, or the bare name, bound to os, nt or posix. For
            // example, import os as o adds o. The (?!\.) guard skips os.path, so import os.path as
            // p does not add p.
            foreach (Match line in Regex.Matches(pythonCode, @"(?m)^\s*import\s[^\n]*"))
                foreach (Match module in Regex.Matches(line.Value, @"\b(os|nt|posix)\b(?!\.)(?:\s+as\s+(\w+))?"))
                    modules.Add(module.Groups[2].Success ? module.Groups[2].Value : module.Groups[1].Value);
            foreach (string module in modules)
            {
                // The lookbehind requires the module name to start a reference. Attribute chains
                // such as x.os.system and longer names such as myos.system do not match.
                Match call = Regex.Match(pythonCode, $@"(?<![\w.]){Regex.Escape(module)}\.{functions}");
                if (call.Success)
                    return call.Value;
            }
            return null;
        }

        /// <summary>
        /// Checks for actual module usage (import/from/module.call), not phrases inside help text.
        /// </summary>
        private static bool UsesPythonModule(string pythonCode, string moduleName)
        {
            string escapedModule = Regex.Escape(moduleName);
            // These matches are case-insensitive and anchored to the start of a line. A dotted
            // reference such as socket.connect trips anywhere, including inside a string literal,
            // while the bare word in prose does not.
            if (Regex.IsMatch(pythonCode, $@"(?im)^\s*import\s+{escapedModule}\b"))
                return true;
            if (Regex.IsMatch(pythonCode, $@"(?im)^\s*from\s+{escapedModule}\b"))
                return true;
            // Dotted-name reference ONLY (e.g. subprocess.call / socket.connect).
            // Plain mentions of the word (e.g. in a docstring) are not treated as unsafe.
            return Regex.IsMatch(pythonCode, $@"\b{escapedModule}\.");
        }

        private static bool UsesHttpClientModule(string pythonCode)
        {
            // A plain import http does not trip this check; only http.client as an import target
            // or a dotted reference does.
            if (Regex.IsMatch(pythonCode, @"(?im)^\s*import\s+http\.client\b"))
                return true;
            if (Regex.IsMatch(pythonCode, @"(?im)^\s*from\s+http\.client\b"))
                return true;
            return Regex.IsMatch(pythonCode, @"\bhttp\.client\.");
        }

        /// <summary>Compile-check only (does not execute): Python compile() error text for structural issues; null when source compiles or check fails.</summary>
        private static string TryGetPythonSyntaxError(string pythonCode)
        {
            if (string.IsNullOrEmpty(pythonCode) || !PythonEngine.IsInitialized)
                return null;

            using (Py.GIL())
            using (PyModule scope = Py.CreateScope())
            {
                try
                {
                    scope.Set("_nexus_check_src", pythonCode);
                    // This only compiles the source and never executes it. A non-SyntaxError
                    // compile failure, such as a ValueError, produces text with no "line N:"
                    // prefix, and FormatSyntaxErrorWithContext returns that text unchanged.
                    scope.Exec(
                        "_nexus_syntax_err = None\n" +
                        "try:\n" +
                        "    compile(_nexus_check_src, '<string>', 'exec')\n" +
                        "except SyntaxError as e:\n" +
                        "    _nexus_syntax_err = 'line ' + str(e.lineno) + ': ' + e.msg\n" +
                        "    if e.text:\n" +
                        "        _nexus_syntax_err += '\\n  caret: ' + e.text.rstrip()\n" +
                        "except Exception as e:\n" +
                        "    _nexus_syntax_err = str(e)\n");

                    using (PyObject errObj = scope.Get("_nexus_syntax_err"))
                    {
                        if (errObj == null || errObj.IsNone())
                            return null;
                        return FormatSyntaxErrorWithContext(pythonCode, errObj.As<string>());
                    }
                }
                catch
                {
                    // If the check itself fails, null is returned, and the caller treats null as
                    // "no syntax error" and goes on to execute.
                    return null;
                }
            }
        }

        /// <summary>Annotates a compile error with a source line context window.</summary>
        private static string FormatSyntaxErrorWithContext(string pythonCode, string baseError)
        {
            if (string.IsNullOrEmpty(baseError))
                return baseError;

            // The expected input is "line N: msg" as built above. Singleline lets group 2 carry
            // the appended caret line as well.
            Match lineMatch = Regex.Match(baseError, @"line (\d+): (.+)", RegexOptions.Singleline);
            if (!lineMatch.Success)
                return baseError;

            int errLine;
            if (!int.TryParse(lineMatch.Groups[1].Value, out errLine) || errLine <= 0)
                return baseError;

            string[] lines = pythonCode.Replace("\r\n", "\n").Split('\n');
            StringBuilder builder = new StringBuilder();
            builder.Append("line ");
            builder.Append(errLine);
            builder.Append(": ");
            builder.Append(lineMatch.Groups[2].Value.Trim());

            int idx = errLine - 1;
            int start = Math.Max(0, idx - 2);
            int end = Math.Min(lines.Length, idx + 3);

            builder.AppendLine();
            builder.AppendLine("Nearby source:");

            for (int i = start; i < end; i++)
            {
                builder.Append(i == idx ? "  >>> " : "      ");
                builder.Append(i + 1);
                builder.Append(": ");
                builder.AppendLine(lines[i]);
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Escape valve if normalization somehow missed: an over-escaped source does
        /// not compile raw but becomes valid after a second round of escape processing.
        /// Checked last — valid code that compiles raw is never touched.
        /// </summary>
        private static string MaybeAutoUnescapeOverEscapedPython(string pythonCode, dynamic scope, StringBuilder output)
        {
            if (string.IsNullOrEmpty(pythonCode))
                return pythonCode;

            // The second pass is considered only when literal \n, \t or \r sequences remain.
            // Source that compiles as is returns at the next check, so valid code holding such
            // escapes inside string literals is never altered.
            bool needsPass =
                pythonCode.Contains("\\n") ||
                pythonCode.Contains("\\t") ||
                pythonCode.Contains("\\r");

            if (!needsPass)
                return pythonCode;

            if (PythonSourceCompiles(scope, pythonCode))
                return pythonCode;

            // The literal \r\n pair is collapsed into a single newline before the individual
            // sequences are replaced. This keeps escaped CRLF line ends from turning into a CR
            // followed by an LF.
            string once = pythonCode
                .Replace("\\r\\n", "\n")
                .Replace("\\n", "\n")
                .Replace("\\r", "\r")
                .Replace("\\t", "\t");

            // If the replacement changed nothing, there is no alternative left to compile.
            if (string.Equals(once, pythonCode, StringComparison.Ordinal))
                return pythonCode;

            if (PythonSourceCompiles(scope, once))
            {
                output.AppendLine("SoldaNex auto-fix: source was over-escaped (literal \\n / \\t sequences instead of newlines); replaced with real control characters before execution.");
                return once;
            }

            return pythonCode;
        }

        private static bool PythonSourceCompiles(dynamic scope, string source)
        {
            try
            {
                scope.Set("_nexus_check_src", source ?? "");
                scope.Exec(
                    "_nexus_check_ok = False\n" +
                    "try:\n" +
                    "    compile(_nexus_check_src, '<string>', 'exec')\n" +
                    "    _nexus_check_ok = True\n" +
                    "except Exception:\n" +
                    "    pass\n");

                using (PyObject okObj = scope.Get("_nexus_check_ok"))
                {
                    return okObj.As<bool>();
                }
            }
            catch
            {
                return false;
            }
        }

        // Single tracing watchdog implementing both the deadline (deadline_epoch) and
        // cooperative user cancellation (_nexus_cancel). The cancel flag is checked on every
        // trace event; the clock is sampled every 500 events, with a throttled (~1/sec)
        // diagnostic breadcrumb written to the log so a runaway loop is visible.
        private static void InstallExecutionWatchdog(dynamic scope, DateTime deadlineUtc)
        {
            try
            {
                // Python's time.time() returns Unix epoch seconds, so the deadline is passed in
                // the same unit and compared directly. For example, a deadline 600 s after
                // 00:00:00 UTC on day 0 becomes 600.0.
                double deadlineEpoch = (deadlineUtc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

                scope.Set("_nexus_deadline_epoch", deadlineEpoch);
                scope.Set("_nexus_budget_seconds", ExecutionBudgetSeconds);
                scope.Set("_nexus_log_path", ExecutionDiagnostics.LogPath);

                // The tracer is installed on the current thread with sys.settrace and returns
                // itself, so line events are traced in every frame the script enters. Counters and
                // the cancel flag are one-element lists so the tracer can change them without a
                // global statement, and so RequestUserCancel can flip _nexus_cancel[0] in this
                // same scope. The marker text raised here must match TimeoutMarker and
                // CancelMarker exactly, because the C# side classifies failures by searching the
                // exception message for those strings.
                scope.Exec(@"
import sys as _nx_sys
import time as _nx_time

_nexus_cancel = [False]
_nx_check_counter = [0]
_nx_last_log = [0.0]


class _NexusAbortSignal(BaseException):
    '''Cooperative abort (timeout / user-cancel). Subclasses BaseException so a broad
    `except Exception:` in user code cannot swallow it and trap the watchdog in a loop.'''
    pass


def _nx_diag(frame):
    # Best-effort diagnostic breadcrumb; must never disrupt execution.
    try:
        with open(_nexus_log_path, 'a') as _f:
            _f.write(_nx_time.strftime('%H:%M:%S')
                     + '  PYLINE line=' + str(frame.f_lineno)
                     + ' file=' + str(frame.f_code.co_filename) + '\n')
    except Exception:
        pass


def _nexus_watchdog(frame, event, arg):
    if _nexus_cancel[0]:
        raise _NexusAbortSignal(
            'NEXUS_CANCEL_MARKER: execution stopped by user. '
            + 'The transaction was rolled back so the model is unchanged.')
    # Sample the clock every 500 line events; cheap counter check dominates.
    _nx_check_counter[0] += 1
    if _nx_check_counter[0] >= 500:
        _nx_check_counter[0] = 0
        _now = _nx_time.time()
        # Throttled diagnostic breadcrumb (~1/sec) so a runaway loop is visible in the log.
        if _now - _nx_last_log[0] >= 1.0:
            _nx_last_log[0] = _now
            _nx_diag(frame)
        if _now > _nexus_deadline_epoch:
            raise _NexusAbortSignal(
                'NEXUS_TIMEOUT_MARKER: script exceeded the '
                + str(_nexus_budget_seconds)
                + 's execution time budget and was stopped. '
                + 'The transaction was rolled back so the model is unchanged. '
                + 'If the script loops without end, fix the loop; if it is a genuinely long job, '
                + 'split it into smaller runs rather than retrying it unchanged.')
    return _nexus_watchdog

_nx_sys.settrace(_nexus_watchdog)
");

                // The scope is registered only after the tracer and _nexus_cancel exist, so
                // RequestUserCancel never targets a scope that lacks the flag. Only one scope is
                // tracked, and the most recently installed watchdog replaces any earlier one. If
                // installation throws, nothing is registered and cancel requests become no-ops for
                // this run.
                lock (activeScopeLock)
                {
                    activeExecutionScope = scope;
                }
            }
            catch
            {
                // Watchdog unavailable - execution proceeds unguarded rather than failing.
            }
        }

        /// <summary>
        /// Core Python execution - runs code in isolated scope with Revit context
        /// </summary>
        private string ExecutePythonCore(string pythonCode, Document doc, DateTime deadlineUtc)
        {
            StringBuilder output = new StringBuilder();

            using (Py.GIL())
            using (PyModule scope = Py.CreateScope())
            using (PyObject docObject = PyObject.FromManagedObject(doc))
            using (PyObject uiAppObject = PyObject.FromManagedObject(uiApp))
            using (PyObject appObject = PyObject.FromManagedObject(uiApp.Application))
            {
                // Inject Revit context
                scope.Set("doc", docObject);
                scope.Set("uiapp", uiAppObject);
                scope.Set("app", appObject);

                PyObject uiDocObject = null;

                try
                {
                    if (uiApp.ActiveUIDocument != null)
                    {
                        uiDocObject = PyObject.FromManagedObject(uiApp.ActiveUIDocument);
                        scope.Set("uidoc", uiDocObject);
                    }

                    // Python.NET automatically provides .NET exception details
                    // No manual CLR setup needed - TargetInvocationException includes Revit errors

                    // Import core modules and setup environment
                    scope.Exec(@"
import sys
import os
import warnings

# Suppress NumPy floating-point warnings in embedded context
warnings.filterwarnings('ignore', message='The value of the smallest subnormal')
warnings.filterwarnings('ignore', category=UserWarning, module='numpy')

# Basic environment
sys.dont_write_bytecode = True
");

                    // Setup Revit API access
                    scope.Exec(@"
import clr
clr.AddReference('RevitAPI')
clr.AddReference('RevitAPIUI')

# Import ALL Revit API classes (wildcard for maximum coverage)
from Autodesk.Revit.DB import *
from Autodesk.Revit.UI import *

# Common .NET collections
from System.Collections.Generic import List

# Revit 2026 compatibility: ElementId.IntegerValue was removed; .Value (long) is the
# replacement. Patch ElementId so scripts written against older APIs continue to work.
try:
    _test_id = ElementId.InvalidElementId
    if not hasattr(_test_id, 'IntegerValue'):
        ElementId.IntegerValue = property(lambda self: int(self.Value))
except Exception:
    pass

# Sub-namespace wildcards — Python.NET's 'from Autodesk.Revit.DB import *' only reaches
# types directly in that namespace, not child namespaces. Each is wrapped in try/except
# so a missing namespace in an older Revit version does not break script execution.
try:
    from Autodesk.Revit.DB.Structure import *        # StructuralType, RebarBarType, AnalyticalSurfaceType, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Mechanical import *       # Duct, DuctType, MechanicalSystemType, FlexDuct, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Electrical import *       # ElectricalSystem, Wire, WireType, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Plumbing import *         # Pipe, PipeType, FlexPipe, PipingSystem, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Architecture import *     # Stairs, Railing, TopographySurface, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Analysis import *         # SpatialFieldManager, AnalysisDisplayStyle, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.ExtensibleStorage import * # Schema, Entity, Field, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Fabrication import *      # FabricationPart, FabricationService, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Visual import *           # Asset, AppearanceAssetElement, ...
except Exception:
    pass
try:
    from Autodesk.Revit.DB.Lighting import *         # LightingFixture, LightSource, ...
except Exception:
    pass
try:
    from Autodesk.Revit.UI.Selection import *        # ISelectionFilter, ObjectType, ...
except Exception:
    pass
");

                    // Inject SoldaNex helper functions into scope
                    InjectNexusHelpers(scope, doc);

                    // Setup output redirection (fast StringIO only - lightweight)
                    scope.Exec(@"
import io
_stdout = sys.stdout
_stderr = sys.stderr
sys.stdout = io.StringIO()
sys.stderr = io.StringIO()
");

                    // Any auto-fix note this pass produces is written to output ahead of the
                    // script's captured stdout.
                    string executableCode = MaybeAutoUnescapeOverEscapedPython(pythonCode, scope, output);

                    // Cooperative cancel + timeout watchdog (see InstallExecutionWatchdog).
                    InstallExecutionWatchdog(scope, deadlineUtc);

                    try
                    {
                        // Execute the AI-generated code
                        ExecutionDiagnostics.SetPhase("scope.Exec(user-code)-start");
                        scope.Exec(executableCode);
                        ExecutionDiagnostics.SetPhase("scope.Exec(user-code)-returned");

                        // Read captured output from StringIO when execution succeeds
                        string stdout = scope.Eval("sys.stdout.getvalue()").ToString();
                        string stderr = scope.Eval("sys.stderr.getvalue()").ToString();

                        if (!string.IsNullOrEmpty(stdout))
                        {
                            output.AppendLine(stdout.TrimEnd());
                        }

                        if (!string.IsNullOrEmpty(stderr))
                        {
                            output.AppendLine("Errors:");
                            output.AppendLine(stderr.TrimEnd());
                        }
                    }
                    catch (Exception execEx)
                    {
                        // Attempt to read captured output while scope is still alive
                        string scopeCaptured = ExecutionFailureFormatter.TryReadCapturedScopeOutput(scope);
                        throw new ScriptExecutionException(execEx, scopeCaptured);
                    }
                    finally
                    {
                        // The scope is de-registered before teardown so a late cancel request
                        // cannot exec into a scope that is being disposed.
                        ClearActiveExecutionScope();

                        // settrace is per thread and outlives this scope. If it were not cleared,
                        // the watchdog would keep tracing any later Python run on this thread, and
                        // it would do so against the globals of a dead scope.
                        try
                        {
                            scope.Exec("import sys as _nx_sys\n_nx_sys.settrace(None)");
                        }
                        catch
                        {
                        }

                        // Restore original stdout/stderr
                        try
                        {
                            // sys.stdout is interpreter-wide rather than per-scope, so the
                            // original streams must be restored here. Otherwise later runs and
                            // PrintThroughPython would write into this run's StringIO.
                            scope.Exec("sys.stdout = _stdout; sys.stderr = _stderr");
                        }
                        catch
                        {
                            // If restore fails, scope may be corrupted - let outer handler deal with it
                        }
                    }
                }
                finally
                {
                    uiDocObject?.Dispose();
                }
            }

            return output.ToString().TrimEnd();
        }

        private static string FormatAutoResolvedWarnings(IReadOnlyList<string> warnings, int deletedElementCount)
        {
            // GroupBy keeps first-seen order, while the header count includes repeats. For
            // example, three copies of one text and one of another print "3 warning(s)" with a
            // "(x3)" entry.
            var grouped = warnings
                .GroupBy(w => w)
                .Select(g => new { Text = g.Key, Count = g.Count() })
                .ToList();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[Revit raised {warnings.Count} warning(s) that SoldaNex auto-resolved so the script could complete without a blocking dialog. They did NOT stop the operation; review them and address the underlying cause if any are unexpected:]");

            foreach (var g in grouped)
            {
                string line = g.Count > 1 ? $"  - {g.Text} (x{g.Count})" : $"  - {g.Text}";
                sb.AppendLine(line);
            }

            if (deletedElementCount > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"[IMPORTANT: resolving the above DELETED {deletedElementCount} element(s) from the model (duplicate/overlapping instances). This is element LOSS, NOT cosmetic — the committed model now has {deletedElementCount} fewer element(s) than the script created. A placement bug (two instances at the same point/host, or openings reusing another level's coordinates) is the likely cause. Re-place ONLY the missing element(s) at distinct, non-overlapping locations (do not rerun the whole script) and verify counts before reporting success.]");
            }

            return sb.ToString().TrimEnd();
        }


        private static string FormatRolledBackErrors(IReadOnlyList<string> errors)
        {
            StringBuilder sb = new StringBuilder();

            // When no error text was captured, a generic rollback explanation is returned.
            if (errors == null || errors.Count == 0)
            {
                sb.Append("Revit rolled the transaction back because the commit raised an error it could not auto-resolve (model unchanged). The operation produced an invalid result (e.g. degenerate geometry, an impossible roof/floor sketch, or elements that cannot coexist). Adjust the geometry or approach and try again.");
                return sb.ToString();
            }

            var grouped = errors
                .GroupBy(e => e)
                .Select(g => new { Text = g.Key, Count = g.Count() })
                .ToList();

            sb.AppendLine("Revit rolled the transaction back due to error(s) raised during commit (model unchanged). These are errors, not warnings, so they could not be auto-dismissed:");

            foreach (var g in grouped)
            {
                string line = g.Count > 1 ? $"  - {g.Text} (x{g.Count})" : $"  - {g.Text}";
                sb.AppendLine(line);
            }

            return sb.ToString().TrimEnd();
        }


        private static string FormatSuppressedDialogs(IReadOnlyList<string> dialogIds)
        {
            var grouped = dialogIds
                .GroupBy(d => d)
                .Select(g => new { Id = g.Key, Count = g.Count() })
                .ToList();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[SoldaNex auto-dismissed {dialogIds.Count} modal dialog(s) that Revit tried to show " +
                          $"during execution so the API thread would not freeze waiting for a click. " +
                          $"If the result looks wrong, the operation may need a different approach:]");

            foreach (var g in grouped)
            {
                string line = g.Count > 1 ? $"  - {g.Id} (x{g.Count})" : $"  - {g.Id}";
                sb.AppendLine(line);
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Executes Python code within a dedicated Revit transaction. The transaction is rolled
        /// back if anything inside fails, so a runtime error can never leave a half-applied edit
        /// in the Revit model.
        /// </summary>
        private ExecutionOutcome ExecutePythonWithTransaction(string pythonCode, Document doc, string transactionName, int scriptVersion = 0, string scriptId = "")
        {
            StringBuilder output = new StringBuilder();
            HashSet<ElementId> changedElementIds = new HashSet<ElementId>(new ElementIdComparer());
            HashSet<ElementId> addedElementIds = new HashSet<ElementId>(new ElementIdComparer());

            // DocumentChanged fires for every open document, so events are filtered by title.
            // Events with an empty or unreadable title are still counted. Added, modified and
            // deleted ids all go into the changed set, so a run that only deletes still reports a
            // modified model. Only added ids go into the added set.
            EventHandler<DocumentChangedEventArgs> onDocumentChanged = (sender, args) =>
            {
                try
                {
                    if (args == null)
                        return;

                    string changedDocumentTitle = args.GetDocument()?.Title;

                    if (!string.IsNullOrEmpty(changedDocumentTitle) &&
                        doc != null &&
                        !string.Equals(changedDocumentTitle, doc.Title, StringComparison.Ordinal))
                    {
                        return;
                    }

                    ICollection<ElementId> addedIds = args.GetAddedElementIds();

                    AddElementIds(changedElementIds, addedIds);
                    AddElementIds(changedElementIds, args.GetModifiedElementIds());
                    AddElementIds(changedElementIds, args.GetDeletedElementIds());

                    AddElementIds(addedElementIds, addedIds);
                }
                catch
                {
                }
            };

            Autodesk.Revit.ApplicationServices.Application revitApp = uiApp?.Application;

            if (revitApp != null)
            {
                try
                {
                    revitApp.DocumentChanged += onDocumentChanged;
                }
                catch (Exception)
                {
                }
            }

            SoldaNexFailureAutoResolver failureResolver = new SoldaNexFailureAutoResolver(doc);
            // The delegate is stored so the same instance can be detached in the finally block.
            EventHandler<FailuresProcessingEventArgs> onFailuresProcessing = failureResolver.OnFailuresProcessing;

            if (revitApp != null)
            {
                try
                {
                    revitApp.FailuresProcessing += onFailuresProcessing;
                }
                catch (Exception)
                {
                }
            }

            List<string> suppressedDialogs = new List<string>();
            EventHandler<DialogBoxShowingEventArgs> onDialogBoxShowing = (sender, e) =>
            {
                try
                {
                    string dialogId = null;
                    try { dialogId = e.DialogId; } catch { }

                    bool overridden = false;
                    TaskDialogShowingEventArgs taskDialog = e as TaskDialogShowingEventArgs;
                    if (taskDialog != null)
                    {
                        // Every dialog raised during the run is answered with Cancel. Only dialogs
                        // where Revit accepted the override are listed in the report.
                        overridden = taskDialog.OverrideResult((int)TaskDialogResult.Cancel);
                    }
                    else
                    {
                        overridden = e.OverrideResult((int)TaskDialogResult.Cancel);
                    }

                    if (overridden)
                        suppressedDialogs.Add(string.IsNullOrWhiteSpace(dialogId) ? "(unidentified dialog)" : dialogId);
                }
                catch
                {
                }
            };

            if (uiApp != null)
            {
                try { uiApp.DialogBoxShowing += onDialogBoxShowing; }
                catch (Exception) { }
            }

            Exception pythonError = null;
            string scopeOutput = null;
            // The deadline is fixed here, before the transaction and scope setup, so that setup
            // time also counts against the budget. The tracer can only stop execution while traced
            // Python is running.
            DateTime deadlineUtc = DateTime.UtcNow.AddSeconds(ExecutionBudgetSeconds);

            using (ExecutionDiagnostics.StartHeartbeat("execute-python", 3000))
            try
            {
                // Clearing here drops any events raised between subscribing and this point.
                changedElementIds.Clear();
                failureResolver.ResetErrors();
                ExecutionDiagnostics.SetPhase("execute-begin");

                // Revit cannot open a transaction while the document is read-only or already
                // modifiable (a command, sketch, or another transaction is open). Surface it as a
                // clean retryable message instead of a stack trace the caller must recognise.
                if (doc.IsReadOnly || doc.IsModifiable)
                {
                    return new ExecutionOutcome(
                        "Error: Revit is in an edit mode (a command, sketch, or another transaction is open), so SoldaNex can't modify the model right now. Finish what you're doing in Revit (or press Esc) and resend. Nothing was changed.",
                        false,
                        EmptyChangedElementIds);
                }

                using (Transaction transaction = new Transaction(doc, transactionName))
                {
                    try
                    {
                        FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                        failureOptions.SetFailuresPreprocessor(failureResolver);
                        // Failures from a rolled-back commit are cleared so they do not surface
                        // later. Non-modal handling lets the preprocessor settle warnings without
                        // a dialog.
                        failureOptions.SetClearAfterRollback(true);
                        failureOptions.SetForcedModalHandling(false);
                        transaction.SetFailureHandlingOptions(failureOptions);

                        ExecutionDiagnostics.SetPhase("transaction-start");
                        transaction.Start();

                        // Execute Python code inside the transaction
                        string executionOutput = ExecutePythonCore(pythonCode, doc, deadlineUtc);

                        ExecutionDiagnostics.SetPhase("commit-start");
                        TransactionStatus commitStatus = transaction.Commit();
                        ExecutionDiagnostics.SetPhase($"commit-done status={commitStatus}");

                        // A commit that was not applied is turned into an exception so it takes
                        // the same catch path as a script error. The script's output travels along
                        // as captured output.
                        if (commitStatus != TransactionStatus.Committed)
                        {
                            string commitFailureMessage = FormatRolledBackErrors(failureResolver.CollectedErrors);
                            throw new ScriptExecutionException(new Exception(commitFailureMessage), executionOutput);
                        }

                        output.Clear();
                        output.AppendLine(executionOutput);

                        if (failureResolver.CollectedWarnings.Count > 0)
                        {
                            output.AppendLine();
                            output.AppendLine("=== WARNINGS ===");
                            // Deletions are counted only after a successful commit, against the
                            // committed document.
                            int confirmedDeletions = failureResolver.CountConfirmedDeletions(doc);
                            output.AppendLine(FormatAutoResolvedWarnings(failureResolver.CollectedWarnings, confirmedDeletions));
                        }

                        if (suppressedDialogs.Count > 0)
                        {
                            output.AppendLine();
                            output.AppendLine(FormatSuppressedDialogs(suppressedDialogs));
                        }

                        // The model counts as modified when any add, modify or delete event for
                        // this document was seen during the run.
                        bool modifiedRevitModel = changedElementIds.Count > 0;
                        List<ElementId> actualChangedIds = changedElementIds.ToList();
                        List<ElementId> actualAddedIds = addedElementIds.ToList();

                        return new ExecutionOutcome(output.ToString().TrimEnd(), modifiedRevitModel, actualChangedIds, actualAddedIds);
                    }
                    catch (Exception ex)
                    {
                        ExecutionDiagnostics.SetPhase($"rollback (exType={ex?.GetType().Name ?? "null"})");
                        // Always roll back on any exception so a partial edit cannot leak
                        // into the model.
                        if (transaction.GetStatus() == TransactionStatus.Started)
                            transaction.RollBack();

                        pythonError = ex;

                        string failureMessage = ex.Message ?? string.Empty;

                        // nexus_abort sentinel: convert the tagged exception into a clean
                        // abort message; the transaction was already rolled back above.
                        int abortIndex = failureMessage.IndexOf("NEXUS_ABORT_MARKER:", StringComparison.Ordinal);
                        if (abortIndex >= 0)
                        {
                            output.Clear();
                            // The reason is the text after the marker, up to the first newline.
                            // For example, "NEXUS_ABORT_MARKER: no level found" followed by a
                            // traceback line yields "no level found". Empty text falls back to a
                            // default reason.
                            string abortReason = failureMessage.Substring(abortIndex + "NEXUS_ABORT_MARKER:".Length).Trim();
                            int newline = abortReason.IndexOf('\n');
                            if (newline >= 0) abortReason = abortReason.Substring(0, newline).Trim();
                            if (abortReason.Length == 0) abortReason = "a required step failed";
                            output.AppendLine($"Script aborted before commit (model unchanged): {abortReason}");
                            return new ExecutionOutcome(output.ToString().TrimEnd(), false, EmptyChangedElementIds);
                        }

                        // User-initiated cancel: same clean rollback, distinct message.
                        if (failureMessage.IndexOf(CancelMarker, StringComparison.Ordinal) >= 0)
                        {
                            output.Clear();
                            output.AppendLine("Execution stopped by user (model unchanged).");
                            return new ExecutionOutcome(output.ToString().TrimEnd(), false, EmptyChangedElementIds);
                        }

                        if (ex is ScriptExecutionException scriptEx)
                        {
                            scopeOutput = scriptEx.CapturedOutput;
                        }
                    }
                }

                // Transaction rolled back — return informative output.
                output.Clear();

                if (pythonError != null)
                {
                    string pythonErrorMessage = pythonError.Message ?? string.Empty;

                    int abortMarkerIndex = pythonErrorMessage.IndexOf("NEXUS_ABORT_MARKER:", StringComparison.Ordinal);
                    int cancelMarkerIndex = pythonErrorMessage.IndexOf(CancelMarker, StringComparison.Ordinal);
                    int timeoutMarkerIndex = pythonErrorMessage.IndexOf(TimeoutMarker, StringComparison.Ordinal);

                    if (abortMarkerIndex >= 0)
                    {
                        string abortReason = pythonErrorMessage.Substring(abortMarkerIndex + "NEXUS_ABORT_MARKER:".Length).Trim();
                        int newline = abortReason.IndexOf('\n');
                        if (newline >= 0) abortReason = abortReason.Substring(0, newline).Trim();
                        if (abortReason.Length == 0) abortReason = "a required step failed";
                        output.AppendLine($"Script aborted before commit (model unchanged): {abortReason}");
                    }
                    else if (cancelMarkerIndex >= 0)
                    {
                        // User cancel — same rollback, user-requested reason.
                        output.AppendLine("Execution stopped by user (model unchanged).");
                    }
                    else if (timeoutMarkerIndex >= 0)
                    {
                        // This uses the same extraction as abort: the text after the marker up to
                        // the first newline, with the budget text used when nothing is left.
                        string timeoutReason = pythonErrorMessage.Substring(timeoutMarkerIndex + TimeoutMarker.Length).Trim();
                        int newline = timeoutReason.IndexOf('\n');
                        if (newline >= 0) timeoutReason = timeoutReason.Substring(0, newline).Trim();
                        if (timeoutReason.Length == 0) timeoutReason = $"script exceeded the {ExecutionBudgetSeconds}s execution time budget and was stopped.";
                        output.AppendLine($"Execution timed out (model unchanged): {timeoutReason}");
                        output.AppendLine("Hint: the script ran past its time budget — usually an unbounded loop or a step that iterates over far more elements than expected. Add an explicit termination condition or narrow the element set, then try again.");
                    }
                    else
                    {
                    // The wrapper is unwrapped so the formatter receives the Python error itself.
                    // The captured output is passed separately as scopeOutput.
                    Exception underlyingPythonError = pythonError;
                    if (pythonError is ScriptExecutionException scriptWrapped)
                        underlyingPythonError = scriptWrapped.InnerException ?? pythonError;

                    output.AppendLine(ExecutionFailureFormatter.FormatRollback(underlyingPythonError, scopeOutput, failureResolver.CollectedWarnings));
                    }
                }
                else
                {
                    output.AppendLine("Transaction rolled back due to error — model unchanged.");
                }

                if (suppressedDialogs.Count > 0)
                {
                    output.AppendLine();
                    output.AppendLine(FormatSuppressedDialogs(suppressedDialogs));
                }

                return new ExecutionOutcome(output.ToString().TrimEnd(), false, EmptyChangedElementIds);
            }
            finally
            {
                // Detaching runs on every exit, including the edit-mode early return and thrown
                // exceptions, so no handler outlives the run.
                if (uiApp != null)
                {
                    try { uiApp.DialogBoxShowing -= onDialogBoxShowing; } catch (Exception) { }
                }

                if (revitApp != null)
                {
                    try
                    {
                        revitApp.DocumentChanged -= onDocumentChanged;
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        revitApp.FailuresProcessing -= onFailuresProcessing;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down the session-wide Python engine. MUST be called from Revit's main thread,
        /// otherwise Python.NET may deadlock waiting for the GIL. Intended to be invoked once
        /// when the SoldaNex Revit plugin unloads.
        /// </summary>
        public static void ShutdownSession()
        {
            if (!sessionPythonInitialized)
                return;

            try
            {
                if (PythonEngine.IsInitialized)
                {
                    // The main thread holds no GIL (Initialize then BeginAllowThreads), so
                    // acquiring it here does not block.
                    using (Py.GIL())
                    {
                        // Python-side garbage is collected first so its references to managed
                        // objects are dropped before Shutdown. The second GC.Collect reclaims
                        // objects whose finalizers ran after the first pass.
                        PythonEngine.Exec("import gc; gc.collect()");
                    }

                    PythonEngine.Shutdown();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }
            catch (Exception)
            {
                // Shutdown errors are non-fatal; the marker is reset below.
            }
            finally
            {
                // The flag is reset even when Shutdown throws, so the next InitializeMinimalPython
                // takes the full startup path.
                sessionPythonInitialized = false; // Allow re-initialisation on next plugin startup
            }
        }

        public void Dispose()
        {
            // Per-command disposal is a no-op: the session-wide engine is shut down once, by
            // ShutdownSession(), on Revit's main thread. Shutting the engine down here would force
            // repeated re-inits and is unsafe outside the main thread.
        }

        /// <summary>
        /// Null collections and null ids are skipped. Duplicates collapse through the set's
        /// ElementIdComparer.
        /// </summary>
        private static void AddElementIds(HashSet<ElementId> target, ICollection<ElementId> ids)
        {
            if (ids == null)
                return;

            foreach (ElementId id in ids)
            {
                if (id != null)
                    target.Add(id);
            }
        }
    }
}
