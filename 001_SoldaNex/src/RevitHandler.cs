using System;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

namespace SoldaNex
{
    /// <summary>
    /// Handler class for external events, processes Python execution in Revit main thread
    /// </summary>
    public class RevitHandler : IExternalEventHandler
    {
        private UIApplication uiApp = null;
        private Autodesk.Revit.DB.Document doc = null;
        private static UIApplication staticUIApp = null;
                
        // Static variables for thread communication
        private static string pendingPythonCode = "";
        private static string pendingTransactionName = "SoldaNex Generated Code";

        // FieldGuard target script identity for the pending execution.
        private static string pendingScriptId = "";

        // Verification epilogue source to run after the generated code has committed.
        private static string pendingVerificationCode = "";

        // Document pin for the pending execution; empty pin skips the mismatch guard.
        private static DocumentPin pendingPinnedDoc = DocumentPin.Empty;

        // Stored active view id captured when the task started; InvalidElementId means "no pin".
        private static Autodesk.Revit.DB.ElementId pendingPinnedViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;

        // Static cache variables for cross-thread access - updated from external event context
        private static string cachedActiveViewName = "No View Cached";
        private static string cachedActiveViewType = "Unknown";
        private static Autodesk.Revit.DB.ElementId cachedActiveViewId = Autodesk.Revit.DB.ElementId.InvalidElementId;
        private static string cachedActiveDocPath = "";
        private static string cachedActiveDocTitle = "";
        private static string cachedActiveDocCreationGuid = "";
        private static int cachedActiveDocHash = 0;
        private static string cachedRevitVersion = "";
        private static DateTime lastViewUpdate = DateTime.MinValue;
        private static readonly object cacheLock = new object();
        
        // Event subscription tracking
        private static bool eventsSubscribed = false;
        private static bool idlingRecheckHooked = false;

        // Script version for FieldGuard's version-guarded XAML write-back. Set in SetPendingCode
        // and passed to ExecuteAIGeneratedCode.
        private static int pendingScriptVersion = 0;

        public UIApplication UIApp => uiApp;

        public RevitHandler(UIApplication uiApp)
        {
            this.uiApp = uiApp;
            staticUIApp = uiApp; // Store static reference
            Initialize();
            
            // Subscribe to view events for better caching
            SubscribeToViewEvents();
        }

        private void Initialize()
        {
            doc = uiApp.ActiveUIDocument?.Document;

            // Cache the Revit version up front so GetCachedRevitVersion never has to reach
            // into the API from the C# IPC thread mid-request (which races the capability payload).
            try
            {
                cachedRevitVersion = uiApp?.Application?.VersionNumber ?? "";
            }
            catch { /* ignore */ }

            // Initialize cache
            UpdateActiveViewCache();
        }

        public string GetName()
        {
            return "SoldaNex External Event Handler";
        }

        public void Execute(UIApplication uiapp)
        {
            UIDocument execUiDoc = null; // active UIDocument the switch was applied to; restored in finally
            Autodesk.Revit.DB.View activatedView = null; // view that was active before the switch; restore target

            try
            {
                uiApp = uiapp; // Update UIApplication reference
                staticUIApp = uiapp; // Update static reference
                
                // Always ensure cache is fresh before any operation
                UpdateActiveViewCache();
                
                // Every exit below clears pendingPythonCode, so a rejected or finished request is
                // never replayed on the next Execute; only an exception thrown before the script runs
                // leaves it set, and a newer request sent while a script ran keeps its own code.
                if (!string.IsNullOrEmpty(pendingPythonCode))
                {
                    // Check for cache-only update command
                    if (pendingPythonCode.Trim() == "# View update trigger")
                    {
                        pendingPythonCode = ""; // Clear the trigger
                        return;
                    }

                    // Prevent nested execution (re-entrancy guard)
                    if (!PythonExecutionHandler.TryBeginExecution())
                    {
                        pendingPythonCode = ""; // Clear to avoid queue buildup
                        return;
                    }

                    // Get the current active Revit document at execution time
                    UIDocument uidoc = uiApp.ActiveUIDocument;
                    Autodesk.Revit.DB.Document currentDoc = uidoc?.Document;
                    
                    if (currentDoc == null)
                    {
                        PythonExecutionServer.SetLastResult("Error: No active Revit document found.", false);
                        pendingPythonCode = "";
                        return;
                    }
                    
                    // === DOCUMENT PIN RESOLUTION ===
                    // If a pin was captured when the task started, resolve the exact document object
                    // and verify it's still the active one.
                    bool pinnedDocClosed;
                    // With an empty pin this returns currentDoc itself, so the ReferenceEquals
                    // check below always passes and execution targets whatever document is active.
                    Autodesk.Revit.DB.Document executionDoc = ResolvePinnedDocument(currentDoc, pendingPinnedDoc, out pinnedDocClosed);

                    bool activeViewSwitched;

                    // If pinned document was closed, block execution and do NOT auto-open
                    if (pinnedDocClosed)
                    {
                        string closedName = pendingPinnedDoc.DisplayName;
                        PythonExecutionServer.SetLastResult(
                            $"Error: The document this task started in ('{closedName}') is no longer open. " +
                            "Nothing was changed. Reopen it (or start the task from the document you want " +
                            "to modify) and resend.", false);
                        pendingPythonCode = "";
                        return;
                    }
                    
                    // Document mismatch: a different document is active while the pinned
                    // document is still open. Reject, name both targets in English.
                    if (!ReferenceEquals(executionDoc, currentDoc))
                    {
                        string pinnedTitle = executionDoc.Title;
                        string activeTitle = currentDoc.Title;
                        PythonExecutionServer.SetLastResult(
                            $"Error: SoldaNex needs the document '{pinnedTitle}' active to run this safely, but " +
                            $"Revit is now showing '{activeTitle}'. Switch back to '{pinnedTitle}' and " +
                            "resend. Nothing was changed.", false);
                        pendingPythonCode = "";
                        return;
                    }

                    doc = executionDoc;
                    
                    // While a command, sketch/edit mode or other transaction is open, editing
                    // fails cryptically. Refuse with a plain message instead.
                    if (doc.IsReadOnly || doc.IsModifiable)
                    {
                        PythonExecutionServer.SetLastResult(
                            "Error: Revit is in an edit mode (a command, sketch, or another transaction is " +
                            "open), so SoldaNex can't modify the model right now. Finish what you're doing in " +
                            "Revit (or press Esc) and resend. Nothing was changed.",
                            false);
                        pendingPythonCode = "";
                        return;
                    }

                    // The view switch happens only after every rejection check, so a rejected
                    // request never changes the user's active view and the finally block has
                    // nothing to restore.
                    Autodesk.Revit.DB.View previousView = TryActivatePinnedView(uidoc, pendingPinnedViewId, out activeViewSwitched);
                    // Both restore targets stay null unless the switch was really applied, which
                    // is what lets the finally block tell a switched run from an unswitched one.
                    activatedView = activeViewSwitched ? previousView : null;
                    execUiDoc = activeViewSwitched ? uidoc : null;

                    // Execute Python code
                    string runningCode = pendingPythonCode;
                    var outcome = ExecutePython(runningCode, pendingTransactionName,
                                                pendingScriptVersion, pendingScriptId,
                                                pendingVerificationCode);
                    // The result is recorded before the pending code is cleared, so a reader that
                    // polls for an empty queue already sees this outcome.
                    PythonExecutionServer.SetLastResult(outcome.Output, outcome.ModifiedRevitModel);

                    if (ReferenceEquals(pendingPythonCode, runningCode))
                        pendingPythonCode = ""; // Clear after processing
                }
            }
            catch (System.Exception ex)
            {
                PythonExecutionServer.SetLastResult("Error: " + ex.Message, false);
            }
            finally
            {
                // Restore the active view on the UIDocument we switched. pinnedDocClosed paths
                // skip the switch (activeViewSwitched = false), so execUiDoc stays null.
                if (execUiDoc != null && activatedView != null)
                {
                    try
                    {
                        // The prior view is restored only if it still exists and is not already
                        // active again; the generated script may have deleted it or changed the
                        // view itself.
                        if (activatedView.IsValidObject && (execUiDoc.ActiveView == null || execUiDoc.ActiveView.Id != activatedView.Id))
                            execUiDoc.ActiveView = activatedView;

                        // The cache is refreshed after the restore so readers see the user's view
                        // again and not the pinned view used during execution.
                        UpdateActiveViewCache();
                    }
                    catch (System.Exception) { /* view may be closed/invalid — skip */ }
                }
            }
        }

        /// <summary>
        /// Resolves the document pin to a live Document object, searching through
        /// the active document AND opened but non-active Revit documents (linked
        /// models excluded). Returns null and sets pinnedDocClosed=true if the
        /// pinned document is no longer open.
        /// </summary>
        private Autodesk.Revit.DB.Document ResolvePinnedDocument(
            Autodesk.Revit.DB.Document activeDoc,
            DocumentPin pin,
            out bool pinnedDocClosed)
        {
            // Set before any return so every path leaves the out value defined; only the final
            // fallthrough sets it to true.
            pinnedDocClosed = false;

            // Empty pin = no pinning (backward compat) — use the active document as-is
            if (pin == null || pin.IsEmpty)
                return activeDoc;

            // Build candidate list: active document first, then every open non-linked document.
            var candidates = new System.Collections.Generic.List<Autodesk.Revit.DB.Document> { activeDoc };
            try
            {
                // Linked models are skipped because they show up in Application.Documents but
                // cannot be the document a task was started in.
                foreach (Autodesk.Revit.DB.Document d in uiApp.Application.Documents)
                {
                    if (d == null || d.IsLinked || ReferenceEquals(d, activeDoc)) continue;
                    candidates.Add(d);
                }
            }
            catch (System.Exception)
            {
                // If enumeration fails, fall back to just the active document
            }

            // Because the active document is first in the list, it wins whenever it matches the
            // pin, even if another open document would match too.
            Autodesk.Revit.DB.Document resolved = pin.Resolve(candidates);
            if (resolved != null) return resolved;

            // Reaching here means no open document matched the pin, which the caller treats as the
            // pinned document having been closed.
            pinnedDocClosed = true;
            return null;
        }

        /// <summary>
        /// Switches the given UIDocument's active view to the pinned view id, capturing the
        /// prior view so the caller can restore it in its finally block. changedView is set
        /// true only when the switch was applied (caller uses that flag to pick which uidoc
        /// to restore against and whether to null-out the captured prior view).
        /// </summary>
        private static Autodesk.Revit.DB.View TryActivatePinnedView(
            UIDocument uidoc,
            Autodesk.Revit.DB.ElementId pinnedViewId,
            out bool changedView)
        {
            changedView = false;
            try
            {
                // A null or invalid id means no view was pinned, so the current view is left
                // alone.
                if (uidoc == null || pinnedViewId == null || pinnedViewId == Autodesk.Revit.DB.ElementId.InvalidElementId)
                    return null;

                Autodesk.Revit.DB.View current = uidoc.ActiveView;
                if (current != null && current.Id == pinnedViewId)
                    return null; // already active — nothing to switch/restore

                Autodesk.Revit.DB.View target = uidoc.Document.GetElement(pinnedViewId) as Autodesk.Revit.DB.View;
                // Templates are skipped because a view template cannot be made the active view.
                if (target == null || target.IsTemplate)
                    return null; // view no longer exists or is a template — skip silently

                Autodesk.Revit.DB.View previous = current;
                // A failure here leaves changedView false through the catch, so the caller never
                // tries to restore a switch that did not happen.
                uidoc.ActiveView = target;
                changedView = true;
                return previous;
            }
            catch (System.Exception)
            {
                // Passive by design: if the pinned view vanished or the switch fails, the
                // execution still runs against the pinned (inactive) view. Best effort.
                changedView = false;
                return null;
            }
        }

        /// <summary>
        /// This overwrites every pending field at once; a call made before Execute picks up the
        /// previous request replaces it, so only the latest request runs.
        /// </summary>
        public static void SetPendingCode(string pythonCode, string transactionName = "SoldaNex Generated Code", int scriptVersion = 0, string scriptId = "", DocumentPin pinnedDoc = null, Autodesk.Revit.DB.ElementId pinnedViewId = null, string verificationCode = "")
        {
            pendingPythonCode = pythonCode;
            pendingTransactionName = transactionName;
            pendingScriptVersion = scriptVersion;
            pendingScriptId = scriptId ?? "";
            // Null is stored as DocumentPin.Empty and null view ids as InvalidElementId, so
            // Execute can read these fields without null checks.
            pendingPinnedDoc = pinnedDoc ?? DocumentPin.Empty;
            pendingPinnedViewId = pinnedViewId ?? Autodesk.Revit.DB.ElementId.InvalidElementId;
            pendingVerificationCode = verificationCode ?? "";
        }
        
        /// <summary>
        /// Gets the static UIApplication reference for thread-safe access
        /// </summary>
        public static UIApplication GetStaticUIApplication()
        {
            return staticUIApp;
        }
        
        /// <summary>
        /// Gets the cached active view ID
        /// </summary>
        public static Autodesk.Revit.DB.ElementId GetCachedActiveViewId()
        {
            return cachedActiveViewId;
        }
        
        /// <summary>
        /// Gets the cached active view name (thread-safe, no Revit API access)
        /// </summary>
        public static string GetCachedActiveViewName()
        {
            return cachedActiveViewName;
        }
        
        /// <summary>
        /// Gets the cached active view type (thread-safe, no Revit API access) 
        /// </summary>
        public static string GetCachedActiveViewType()
        {
            return cachedActiveViewType;
        }

        public static string GetCachedActiveDocPath() => cachedActiveDocPath;
        public static string GetCachedActiveDocTitle() => cachedActiveDocTitle;

        /// <summary>
        /// All four fields are read under the lock, so the pin never mixes two documents, which
        /// could happen if a refresh ran halfway through the read.
        /// </summary>
        public static DocumentPin GetCachedDocumentPin()
        {
            lock (cacheLock)
            {
                return new DocumentPin(
                    cachedActiveDocHash,
                    cachedActiveDocCreationGuid,
                    cachedActiveDocPath,
                    cachedActiveDocTitle,
                    "",
                    "");
            }
        }
        
        /// <summary>
        /// Gets the Revit version from cached application info (thread-safe)
        /// </summary>
        public static string GetCachedRevitVersion()
        {
            // This falls back to a live API read only when Initialize could not cache the version;
            // a value once found is kept.
            if (string.IsNullOrEmpty(cachedRevitVersion))
            {
                // Try to get from static UIApplication if available
                try
                {
                    cachedRevitVersion = staticUIApp?.Application?.VersionNumber ?? "";
                }
                catch { /* ignore */ }
            }
            return cachedRevitVersion;
        }

        /// <summary>
        /// Fires when the cached active context (active view or active document) actually changes.
        /// Consumers (e.g. the WPF chat panel) use this to push an unsolicited update so a background
        /// AI task that never executes scripts (e.g. an explain/fix-verify loop) can still see a
        /// manual view change the user made from the Revit toolbar.
        /// </summary>
        public static event System.Action ActiveContextChanged;
        
        /// <summary>
        /// Creates an ElementId from a long value (for cross-thread PPR resolution)
        /// </summary>
        public static Autodesk.Revit.DB.ElementId MakeElementId(long value)
        {
            return new Autodesk.Revit.DB.ElementId(value);
        }
        
        /// <summary>
        /// Forces a view cache update by triggering execution with empty code
        /// This updates the cache using proper Revit API context
        /// </summary>
        public static void TriggerViewUpdate()
        {
            // Set a special flag to trigger view update
            SetPendingCode("# View update trigger");
        }
        
        /// <summary>
        /// Updates the active view cache
        /// </summary>
        private void UpdateActiveViewCache()
        {
            RefreshActiveDocumentCache(uiApp, null);
        }

        /// <summary>
        /// Resolves the active view + its owning document from a UIApplication (or an explicit
        /// view hint supplied by the ViewActivated event) and refreshes the static cache.
        /// Document/view Revit API calls run on the main thread (handler methods execute via
        /// IExternalEventHandler / view events), so no rejection guard is needed here.
        /// Fires ActiveContextChanged when the cached document or view changes.
        /// </summary>
        private static void RefreshActiveDocumentCache(UIApplication app, Autodesk.Revit.DB.View viewHint)
        {
            string newName = "";
            string newType = "";
            Autodesk.Revit.DB.ElementId newId = Autodesk.Revit.DB.ElementId.InvalidElementId;
            string newDocPath = "";
            string newDocTitle = "";
            string newDocCreationGuid = "";
            int newDocHash = 0;

            try
            {
                UIDocument uidoc = app?.ActiveUIDocument;
                // The ViewActivated hint is used first because, during that event,
                // ActiveUIDocument may not yet point to the newly activated view.
                Autodesk.Revit.DB.View activeView = viewHint ?? uidoc?.ActiveView;
                Autodesk.Revit.DB.Document activeDoc = activeView?.Document ?? uidoc?.Document;

                // With no view or no document, the empty defaults below are written, so the cache
                // is cleared rather than left holding a closed document.
                if (activeView != null && activeDoc != null)
                {
                    newName = activeView.Name ?? "Unnamed View";
                    newType = activeView.ViewType.ToString();
                    newId = activeView.Id;
                    newDocPath = activeDoc.PathName ?? "";
                    newDocTitle = activeDoc.Title ?? "";
                    newDocHash = DocumentPin.SafeHash(activeDoc);
                    newDocCreationGuid = DocumentPin.SafeCreationGuid(activeDoc);
                }
            }
            catch (System.Exception)
            {
                // On an API failure the old cache is kept untouched and no change event fires.
                return;
            }

            bool changed;
            lock (cacheLock)
            {
                // Every field is compared so that switching to a same-named view in another
                // document still counts as a change.
                changed = cachedActiveViewName != newName ||
                          cachedActiveViewType != newType ||
                          !Equals(cachedActiveViewId, newId) ||
                          cachedActiveDocPath != newDocPath ||
                          cachedActiveDocTitle != newDocTitle ||
                          cachedActiveDocHash != newDocHash ||
                          cachedActiveDocCreationGuid != newDocCreationGuid;

                cachedActiveViewName = newName;
                cachedActiveViewType = newType;
                cachedActiveViewId = newId;
                cachedActiveDocPath = newDocPath;
                cachedActiveDocTitle = newDocTitle;
                cachedActiveDocHash = newDocHash;
                cachedActiveDocCreationGuid = newDocCreationGuid;
                lastViewUpdate = DateTime.UtcNow;
            }

            // The event is raised outside the lock so subscribers can call the cached getters
            // without deadlocking.
            if (!changed) return;
            try { ActiveContextChanged?.Invoke(); }
            catch (System.Exception) { /* never let UI subscribers break the Revit API event */ }
        }
        
        /// <summary>
        /// Subscribes to Revit view change events for better cache updates
        /// </summary>
        private void SubscribeToViewEvents()
        {
            try
            {
                // The static flag keeps a second handler instance from subscribing the same static
                // handlers twice.
                if (eventsSubscribed || staticUIApp == null) return;

                staticUIApp.ViewActivated += OnViewActivatedStatic;

                // === DOCUMENT LIFECYCLE EVENTS ===
                // Keep the cached active document in sync so external readers
                // see saves/saveAs/close.
                var app = staticUIApp.Application;
                app.DocumentSaved += OnDocumentSavedStatic;
                app.DocumentSavedAs += OnDocumentSavedAsStatic;
                app.DocumentClosed += OnDocumentClosedStatic;

                eventsSubscribed = true;
            }
            catch (System.Exception)
            {
                // Events may not be available in all Revit versions
                // Fall back to manual cache updates during execution
            }
        }

        private static void OnViewActivatedStatic(object sender, ViewActivatedEventArgs e)
        {
            // Note: This runs on UI thread - safe to update cache immediately
            // Use e.CurrentActiveView directly and derive its document from it.
            RefreshActiveDocumentCache(staticUIApp, e.CurrentActiveView);
        }

        private static void OnDocumentSavedStatic(object sender, DocumentSavedEventArgs e)
        {
            RefreshActiveDocumentCache(staticUIApp, null);
        }

        private static void OnDocumentSavedAsStatic(object sender, DocumentSavedAsEventArgs e)
        {
            RefreshActiveDocumentCache(staticUIApp, null);
        }

        private static void OnDocumentClosedStatic(object sender, DocumentClosedEventArgs e)
        {
            RefreshActiveDocumentCache(staticUIApp, null);
            // During DocumentClosed, Revit can still report the just-closed document as
            // active until the next Idling tick. Hook a one-shot Idling recheck so the
            // cache settles on whatever is ACTUALLY active afterwards.
            ScheduleIdlingRecheck();
        }

        // === DOCUMENT-CLOSED IDLING RECHECK ===
        // Subscribe once to Idling, recheck the active document a moment after close, then
        // unsubscribe immediately.
        private static void ScheduleIdlingRecheck()
        {
            try
            {
                // The flag keeps repeated close events from stacking several Idling handlers; only
                // one recheck is ever pending.
                if (idlingRecheckHooked || staticUIApp == null) return;
                staticUIApp.Idling += OnIdlingRecheck;
                idlingRecheckHooked = true;
            }
            catch (System.Exception) { /* best effort */ }
        }

        private static void OnIdlingRecheck(object sender, IdlingEventArgs e)
        {
            // The handler unsubscribes first, so the recheck runs once even if the refresh below
            // throws.
            try { staticUIApp.Idling -= OnIdlingRecheck; }
            catch { /* ignore */ }
            // Clearing the flag lets a later document close schedule its own recheck.
            idlingRecheckHooked = false;
            RefreshActiveDocumentCache(staticUIApp, null);
        }

        /// <summary>
        /// Unsubscribes from Revit view change events
        /// </summary>
        public static void UnsubscribeFromViewEvents()
        {
            try
            {
                if (eventsSubscribed && staticUIApp != null)
                {
                    staticUIApp.ViewActivated -= OnViewActivatedStatic;
                    var app = staticUIApp.Application;
                    app.DocumentSaved -= OnDocumentSavedStatic;
                    app.DocumentSavedAs -= OnDocumentSavedAsStatic;
                    app.DocumentClosed -= OnDocumentClosedStatic;
                    if (idlingRecheckHooked)
                    {
                        staticUIApp.Idling -= OnIdlingRecheck;
                        idlingRecheckHooked = false;
                    }
                    eventsSubscribed = false;
                }
            }
            catch (System.Exception)
            {
                // Handle cleanup errors gracefully
            }
        }
        
        /// <summary>
        /// Executes Python code in Revit main thread context, followed by the optional verification epilogue
        /// </summary>
        public MinimalPythonExecutor.ExecutionOutcome ExecutePython(string pythonCode, string transactionName = "SoldaNex Python Execution", int scriptVersion = 0, string scriptId = "", string verificationCode = "")
        {
            try
            {
                // doc is set by Execute only after the pin checks pass; a direct caller gets the
                // document captured in Initialize or by the last Execute.
                if (doc == null)
                {
                    return new MinimalPythonExecutor.ExecutionOutcome(
                        "Error: No active Revit document found.",
                        false, null, null);
                }

                // Check for cache-only update command
                if (pythonCode.Trim() == "# View update trigger")
                {
                    return new MinimalPythonExecutor.ExecutionOutcome("View cache updated", false, null, null);
                }

                using (var executor = new MinimalPythonExecutor(uiApp))
                {
                    var outcome = executor.ExecuteAIGeneratedCode(pythonCode, doc, transactionName, scriptVersion, scriptId);
                    // The verification epilogue runs only when the script changed the model, and
                    // it gets the changed and added element ids from that run.
                    if (outcome.ModifiedRevitModel && !string.IsNullOrEmpty(verificationCode))
                    {
                        var epilogueLine = executor.RunVerificationEpilogue(
                            verificationCode, doc, outcome.ChangedElementIds, outcome.AddedElementIds);
                        if (!string.IsNullOrEmpty(epilogueLine))
                        {
                            // The epilogue text is appended after the script output with a blank
                            // line between them; it is used alone when the script printed nothing.
                            var combinedOutput = string.IsNullOrEmpty(outcome.Output)
                                ? epilogueLine
                                : outcome.Output + "\n\n" + epilogueLine;
                            outcome = new MinimalPythonExecutor.ExecutionOutcome(
                                combinedOutput,
                                outcome.ModifiedRevitModel,
                                outcome.ChangedElementIds,
                                outcome.AddedElementIds);
                        }
                    }
                    return outcome;
                }
            }
            catch (System.Exception ex)
            {
                return new MinimalPythonExecutor.ExecutionOutcome(
                    ExecutionFailureFormatter.FormatHandlerError(ex),
                    false, null, null);
            }
        }
        
        /// <summary>
        /// Cleanup event subscriptions when handler is disposed
        /// </summary>
        public static void Cleanup()
        {
            try
            {
                UnsubscribeFromViewEvents();
            }
            catch (System.Exception)
            {
                // Ignore cleanup errors
            }
        }
        
        /// <summary>
        /// Gets comprehensive Revit document information for API
        /// </summary>
        public static RevitDocumentInfo GetCurrentRevitInfo()
        {
            try
            {
                // Without an active document, only application-level fields are filled; the counts
                // keep their defaults of 0.
                if (staticUIApp?.ActiveUIDocument?.Document == null)
                {
                    return new RevitDocumentInfo
                    {
                        Version = staticUIApp?.Application?.VersionNumber ?? "Unknown",
                        BuildNumber = staticUIApp?.Application?.VersionBuild ?? "Unknown", 
                        DocumentTitle = "No Active Document",
                        UserName = staticUIApp?.Application?.Username ?? System.Environment.UserName,
                        CurrentViewName = "No Active Document",
                        CurrentViewType = "None"
                    };
                }

                var app = staticUIApp.Application;
                var doc = staticUIApp.ActiveUIDocument.Document;
                
                // Get cached values instead of accessing Revit API directly
                string activeViewName = cachedActiveViewName;
                string activeViewType = cachedActiveViewType;

                return new RevitDocumentInfo
                {
                    Version = app.VersionNumber,
                    BuildNumber = app.VersionBuild, // Use actual VersionBuild property
                    UserName = app.Username,
                    DocumentTitle = doc.Title,
                    DocumentPath = doc.PathName ?? "",
                    IsFamilyDocument = doc.IsFamilyDocument,
                    IsWorkshared = doc.IsWorkshared,
                    IsModified = doc.IsModified,
                    Units = GetDocumentUnits(doc),
                    PhaseCount = GetPhaseCount(doc),
                    ViewCount = GetViewCount(doc),
                    LevelCount = GetLevelCount(doc),
                    ElementCount = GetElementCount(doc),
                    CurrentViewName = activeViewName,
                    CurrentViewType = activeViewType,
                    CentralModelPath = GetCentralModelPath(doc),
                    ActiveWorksetName = GetActiveWorksetName(doc),
                    RevitLinks = GetRevitLinks(doc)
                };
            }
            catch (System.Exception ex)
            {
                return new RevitDocumentInfo
                {
                    Version = staticUIApp?.Application?.VersionNumber ?? "Unknown",
                    DocumentTitle = "Error retrieving document info",
                    UserName = System.Environment.UserName,
                    CurrentViewName = "Error",
                    CurrentViewType = "Error"
                };
            }
        }

        /// <summary>
        /// Gets quick Revit context (version and document title only) for UI display
        /// </summary>
        public static QuickRevitContext GetQuickRevitContext()
        {
            try
            {
                var doc = staticUIApp?.ActiveUIDocument?.Document;
                
                return new QuickRevitContext
                {
                    Version = staticUIApp?.Application?.VersionNumber ?? "Unknown",
                    DocumentTitle = doc?.Title ?? "No Active Document"
                };
            }
            catch (System.Exception ex)
            {
                return new QuickRevitContext
                {
                    Version = "Error",
                    DocumentTitle = "Error"
                };
            }
        }

        private static string GetDocumentUnits(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                if (doc == null)
                {
                    return "Unknown";
                }
                
                // Try getting units via Document's DisplayUnitSystem property
                try
                {
                    return GetUnitsFromDisplayUnitSystem(doc.DisplayUnitSystem);
                }
                catch (System.Exception ex)
                {
                    // Fallback to alternative method if DisplayUnitSystem fails
                    return GetUnitsFromAlternativeMethod(doc);
                }
            }
            catch (System.Exception ex)
            {
                return "Unknown";
            }
        }
        
        private static string GetUnitsFromDisplayUnitSystem(Autodesk.Revit.DB.DisplayUnit displayUnitSystem)
        {
            try
            {
                string displayUnitString = displayUnitSystem.ToString();
                
                // Check for Imperial/English indicators
                if (displayUnitString.ToUpper().Contains("IMPERIAL") || 
                    displayUnitString.ToUpper().Contains("ENGLISH") ||
                    displayUnitString.ToUpper().Contains("US"))
                {
                    return "Imperial";
                }
                // Check for Metric indicators
                else if (displayUnitString.ToUpper().Contains("METRIC") ||
                         displayUnitString.ToUpper().Contains("SI"))
                {
                    return "Metric";
                }
                else
                {
                    return "Custom (" + displayUnitString + ")";
                }
            }
            catch (System.Exception ex)
            {
                return displayUnitSystem.ToString();
            }
        }
        
        private static string GetUnitsFromAlternativeMethod(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var projectInfo = doc.ProjectInformation;
                
                return "Units detection method not available";
            }
            catch (System.Exception ex)
            {
                return "Unknown";
            }
        }
        
        private static int GetPhaseCount(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var phaseCollector = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Phase));
                
                return phaseCollector.GetElementCount();
            }
            catch (System.Exception ex)
            {
                return 0;
            }
        }
        
        private static int GetViewCount(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Count views, excluding templates
                var viewCollector = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .Where(v => !v.IsTemplate);
                
                return viewCollector.Count();
            }
            catch (System.Exception ex)
            {
                return 0;
            }
        }
        
        private static int GetLevelCount(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                var levelCollector = new FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.Level));
                
                return levelCollector.GetElementCount();
            }
            catch (System.Exception ex)
            {
                return 0;
            }
        }
        
        private static int GetElementCount(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Only instance elements with a category are counted; types and category-less
                // internal elements are excluded.
                var elementCollector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .Where(e => e.Category != null);
                
                return elementCollector.Count();
            }
            catch (System.Exception ex)
            {
                return 0;
            }
        }
        
        private static string GetCentralModelPath(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                // Non-workshared documents return null here, not a placeholder text, so the caller
                // can tell "not workshared" from a lookup failure.
                if (!doc.IsWorkshared)
                    return null;
                    
                var modelPath = doc.GetWorksharingCentralModelPath();
                if (modelPath != null)
                {
                    var centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                    return string.IsNullOrEmpty(centralPath) ? "Unknown Central Path" : centralPath;
                }
                
                return "No Central Path Available";
            }
            catch (System.Exception ex)
            {
                return "Error getting central path";
            }
        }
        
        private static string GetActiveWorksetName(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                if (!doc.IsWorkshared)
                    return null;
                    
                var worksetTable = doc.GetWorksetTable();
                var activeWorksetId = worksetTable.GetActiveWorksetId();
                var activeWorkset = worksetTable.GetWorkset(activeWorksetId);
                
                return activeWorkset.Name;
            }
            catch (System.Exception ex)
            {
                return "Unknown Workset";
            }
        }
        
        private static RevitLinkInfo[] GetRevitLinks(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                if (doc == null)
                    return new RevitLinkInfo[0];

                return new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>()
                    .OrderBy(linkType => linkType.Name, System.StringComparer.OrdinalIgnoreCase)
                    .Select(linkType => new RevitLinkInfo
                    {
                        Name = linkType.Name ?? "Unknown",
                        IsLoaded = linkType.GetLinkedFileStatus() == LinkedFileStatus.Loaded,
                        ElementId = GetElementIdValue(linkType.Id)
                    })
                    .ToArray();
            }
            catch (System.Exception ex)
            {
                return new RevitLinkInfo[0];
            }
        }

        private static long GetElementIdValue(Autodesk.Revit.DB.ElementId elementId)
        {
            // -1 stands for a missing id, so callers get a plain number and no null.
            if (elementId == null || elementId == Autodesk.Revit.DB.ElementId.InvalidElementId)
            {
                return -1;
            }

            return elementId.Value;
        }
    }
}
