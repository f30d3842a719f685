/*
 * Captures a Revit view as a base64 PNG for asynchronous callers running off the Revit API thread.
 * HandleCaptureView parses the optional JSON body, writes the request into static pending fields,
 * raises an ExternalEvent and polls a shared result slot. ViewCaptureEventHandler.Execute, run
 * later by Revit, takes the pending request, resolves and exports the view, and reports JSON
 * through SetCaptureResult. A semaphore admits one request at a time, and generation numbers tie
 * each result to the request whose settings produced it. Named views are matched by exact name,
 * sheet number and substring, otherwise answered with fuzzy suggestions, and 3D keywords select or
 * create a 3D view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace SoldaNex
{
    /// <summary>
    /// Deserialized from the request body; a body without zoomToExtents keeps the true default from
    /// the property initializer.
    /// </summary>
    public class ViewCaptureRequest
    {
        [JsonProperty("viewName")]
        public string ViewName { get; set; }

        // When true (or omitted) the active view is zoomed to fit before
        // rendering so the capture shows the whole view.
        [JsonProperty("zoomToExtents")]
        public bool ZoomToExtents { get; set; } = true;
    }

    public class ViewCaptureHandler
    {
        /// <summary>
        /// Written by HandleCaptureView before Raise and read-and-reset by
        /// GetAndClearPendingRequest when Execute runs, so a later Execute cannot reuse an old view
        /// name.
        /// </summary>
        private static bool pendingZoomToExtents = true;
        private static string pendingViewName = null;
        /// <summary>
        /// Null means no result yet; the poller also compares resultGeneration, so a result left by
        /// another request is ignored.
        /// </summary>
        private static string lastCaptureResult = null;
        private static readonly object resultLock = new object();
        // One capture at a time, and each result carries the generation of the request the handler
        // read, so a request never returns another's image, nor a late one of a timed-out request.
        private static readonly System.Threading.SemaphoreSlim captureGate = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// lastGeneration counts requests, pendingGeneration marks the request waiting for Execute,
        /// capturingGeneration the one Execute took, and resultGeneration the one behind
        /// lastCaptureResult. Example: Execute takes request 3 but finishes after 3 timed out and 4
        /// began; the result carries 3, so request 4 keeps polling.
        /// </summary>
        private static long lastGeneration, pendingGeneration, capturingGeneration, resultGeneration;
        /// <summary>
        /// Raising it asks Revit to run the handler the event was created with on the API thread.
        /// </summary>
        private readonly ExternalEvent externalEvent;

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public ViewCaptureHandler(ExternalEvent externalEvent)
        {
            this.externalEvent = externalEvent;
        }

        // requestBody is an optional JSON body, e.g. {"viewName":"Bathroom"}.
        // Empty / null body -> capture the active view.
        public async Task<string> HandleCaptureView(string requestBody)
        {
            // Waits while another capture is in progress; the finally block releases it on every
            // exit, including timeout and exceptions.
            await captureGate.WaitAsync();
            try
            {
                ViewCaptureRequest req = null;
                // An empty or whitespace body means the active view with zoom; invalid JSON throws
                // and the catch returns it as an error result.
                if (!string.IsNullOrWhiteSpace(requestBody))
                    req = JsonConvert.DeserializeObject<ViewCaptureRequest>(requestBody);

                long myGeneration;
                // Clearing the old result and taking a new generation under one lock keeps a
                // previous request's image from being read as this one's.
                lock (resultLock) { lastCaptureResult = null; myGeneration = ++lastGeneration; }
                pendingZoomToExtents = req?.ZoomToExtents ?? true;
                // Blank names become null, which Execute treats as the active view; other names
                // are trimmed.
                pendingViewName = string.IsNullOrWhiteSpace(req?.ViewName) ? null : req.ViewName.Trim();
                // Set before Raise so that Execute reads this request's generation.
                pendingGeneration = myGeneration;
                externalEvent.Raise();

                // Polls every 100 ms for up to 30 seconds, about 300 checks, then reports a
                // timeout. A result that arrives later carries this request's generation, which no
                // later request accepts.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < deadline)
                {
                    lock (resultLock)
                    {
                        // Both checks are needed: a non-null result from an older generation is a
                        // late answer to a timed-out request.
                        if (lastCaptureResult != null && resultGeneration == myGeneration) return lastCaptureResult;
                    }
                    await Task.Delay(100);
                }

                // About 300 polls failed; Execute may still run later, but its result will carry
                // this request's generation.
                return JsonConvert.SerializeObject(
                    new { success = false, error = "Capture timed out" },
                    JsonSettings);
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(
                    new { success = false, error = ex.Message },
                    JsonSettings);
            }
            finally
            {
                captureGate.Release();
            }
        }

        /// <summary>
        /// Called from Execute on the Revit thread; the result is stamped with the generation
        /// Execute took, not with the newest request's.
        /// </summary>
        public static void SetCaptureResult(string result)
        {
            lock (resultLock) { lastCaptureResult = result; resultGeneration = capturingGeneration; }
        }

        /// <summary>
        /// Returns the pending settings, resets them to defaults and moves the generation from
        /// pending to capturing. An Execute with nothing pending gets generation 0, which no
        /// request uses because counting starts at 1.
        /// </summary>
        public static (bool zoomToExtents, string viewName) GetAndClearPendingRequest()
        {
            var zoomToExtents = pendingZoomToExtents;
            var viewName = pendingViewName;
            pendingZoomToExtents = true;
            pendingViewName = null;
            capturingGeneration = pendingGeneration;
            pendingGeneration = 0;
            return (zoomToExtents, viewName);
        }
    }

    /// <summary>
    /// Runs on the Revit API thread; success and failure alike are reported as JSON through
    /// SetCaptureResult, which the waiting request polls for.
    /// </summary>
    public class ViewCaptureEventHandler : IExternalEventHandler
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public string GetName() => "SoldaNex View Capture Event Handler";

        public void Execute(UIApplication uiapp)
        {
            // Read before the try, so the pending request is consumed even if the rest of Execute
            // fails.
            var (zoomToExtents, requestedViewName) = ViewCaptureHandler.GetAndClearPendingRequest();
            try
            {
                var uidoc = uiapp.ActiveUIDocument;
                if (uidoc == null)
                {
                    ViewCaptureHandler.SetCaptureResult(
                        JsonConvert.SerializeObject(
                            new { success = false, error = "No active document" },
                            JsonSettings));
                    return;
                }

                var doc = uidoc.Document;
                View targetView;
                bool switchedView;

                if (!string.IsNullOrWhiteSpace(requestedViewName))
                {
                    // 3D keywords are checked before name resolution, so a request such as "3D"
                    // never reaches substring or fuzzy matching.
                    if (IsThreeDRequest(requestedViewName))
                    {
                        CaptureThreeDView(doc);
                        return;
                    }
                    targetView = ResolveNamedView(doc, requestedViewName, out var suggestions);
                    if (targetView == null)
                    {
                        // On a miss the suggestions list from fuzzy matching goes into both the
                        // message and the JSON payload.
                        string msg = (suggestions != null && suggestions.Count > 0)
                            ? $"View '{requestedViewName}' not found. Did you mean: {string.Join(", ", suggestions.Select(s => "\"" + s + "\""))}?"
                            : $"View '{requestedViewName}' not found and no similar views were located.";
                        ViewCaptureHandler.SetCaptureResult(
                            JsonConvert.SerializeObject(
                                new { success = false, error = msg, suggestions },
                                JsonSettings));
                        return;
                    }
                    // Only marks that a named view was chosen: it is exported directly and the
                    // active view in the UI is not changed.
                    switchedView = true;
                }
                else
                {
                    targetView = doc.ActiveView;
                    if (targetView == null)
                    {
                        ViewCaptureHandler.SetCaptureResult(
                            JsonConvert.SerializeObject(
                                new { success = false, error = "No active view" },
                                JsonSettings));
                        return;
                    }
                    switchedView = false;
                }

                try
                {
                    ViewImageExporter.ExportResult exportResult;
                    // zoomToExtents is honoured only on the active-view branch; named views go
                    // through ViewImageExporter unchanged.
                    if (switchedView)
                    {
                        // ExportImage does not require the view to be the
                        // active view, so a named view is exported directly
                        // and the current view is left alone.
                        exportResult = ViewImageExporter.ExportViewToBase64(doc, targetView.Id);
                    }
                    else
                    {
                        // No name supplied -> capture whatever is currently
                        // active in the Revit UI.
                        exportResult = ExportActiveViewToBase64(
                            doc, uidoc, targetView, zoomToExtents);
                    }

                    if (!exportResult.Success)
                    {
                        ViewCaptureHandler.SetCaptureResult(
                            JsonConvert.SerializeObject(
                                new { success = false, error = exportResult.Error ?? "Export failed" },
                                JsonSettings));
                        return;
                    }

                    // viewName reports the resolved view's real name, which can differ from the
                    // requested text after a case-insensitive, sheet-number or substring match.
                    ViewCaptureHandler.SetCaptureResult(
                        JsonConvert.SerializeObject(
                            new
                            {
                                success = true,
                                imageBase64 = exportResult.ImageBase64,
                                format = "png",
                                viewName = targetView.Name
                            },
                            JsonSettings));
                }
                catch (Exception ex)
                {
                    ViewCaptureHandler.SetCaptureResult(
                        JsonConvert.SerializeObject(
                            new { success = false, error = "Export failed: " + ex.Message },
                            JsonSettings));
                }
            }
            catch (Exception ex)
            {
                ViewCaptureHandler.SetCaptureResult(
                    JsonConvert.SerializeObject(
                        new { success = false, error = ex.Message },
                        JsonSettings));
            }
        }

        // Captures the active view to a temp PNG, optionally activating it and
        // zooming it to fit first, and returns the image as base64.
        private static ViewImageExporter.ExportResult ExportActiveViewToBase64(
            Document doc, UIDocument uidoc, View targetView, bool zoomToExtents)
        {
            // A GUID in the name keeps concurrent or leftover captures from colliding in the
            // shared temp folder.
            var tempFile = Path.Combine(Path.GetTempPath(),
                "soldanex_capture_" + Guid.NewGuid().ToString("N") + ".png");
            string foundFile = null;

            try
            {
                // Zoom failures are swallowed so the capture still proceeds with the current
                // framing.
                if (zoomToExtents)
                {
                    try
                    {
                        uidoc.RequestViewChange(targetView);
                        var openUIViews = uidoc.GetOpenUIViews();
                        foreach (var ui in openUIViews)
                        {
                            // Only the open UI view showing the target is zoomed; the loop stops
                            // at the first match.
                            if (ui.ViewId == targetView.Id) { ui.ZoomToFit(); break; }
                        }
                    }
                    catch (Exception) { }
                }

                // VisibleRegionOfCurrentView exports the view as framed in the UI, which is why
                // the zoom step above matters.
                var options = new ImageExportOptions
                {
                    HLRandWFViewsFileType = ImageFileType.PNG,
                    ShadowViewsFileType = ImageFileType.PNG,
                    ImageResolution = ImageResolution.DPI_72,
                    PixelSize = 1920,
                    FilePath = tempFile,
                    ExportRange = ExportRange.VisibleRegionOfCurrentView
                };

                doc.ExportImage(options);

                if (File.Exists(tempFile))
                {
                    foundFile = tempFile;
                }
                else
                {
                    // Revit may append a view/index suffix.
                    var baseName = Path.GetFileNameWithoutExtension(tempFile);
                    // When the exact path is missing, the first temp file starting with the unique
                    // base name is taken as the export.
                    foreach (var f in Directory.GetFiles(Path.GetTempPath(), baseName + "*.png"))
                    {
                        foundFile = f;
                        break;
                    }
                }

                // Covers both the case of no match and a file that vanished between the search and
                // this check.
                if (foundFile == null || !File.Exists(foundFile))
                {
                    return new ViewImageExporter.ExportResult
                    {
                        Success = false,
                        Error = "Exported file not found"
                    };
                }

                var bytes = File.ReadAllBytes(foundFile);
                return new ViewImageExporter.ExportResult
                {
                    Success = true,
                    ImageBase64 = Convert.ToBase64String(bytes)
                };
            }
            catch (Exception ex)
            {
                return new ViewImageExporter.ExportResult
                {
                    Success = false,
                    Error = ex.Message
                };
            }
            finally
            {
                // Deletes whichever file was read, or the planned path if no file was found, so no
                // capture stays in the temp folder.
                if (foundFile != null)
                {
                    try { File.Delete(foundFile); } catch { }
                }
                else if (File.Exists(tempFile))
                {
                    try { File.Delete(tempFile); } catch { }
                }
            }
        }

        // Treat the request as "isometric/3D" when, ignoring case and
        // punctuation, it is one of these keywords.
        private static bool IsThreeDRequest(string requested)
        {
            if (string.IsNullOrWhiteSpace(requested)) return false;
            var normalized = new string(requested.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            return normalized == "3d"
                || normalized == "3dview"
                || normalized == "default3d"
                || normalized == "default3dview"
                || normalized == "isometric"
                || normalized == "iso"
                || normalized == "axon"
                || normalized == "axonometric";
        }

        // Prefer Autodesk's canonical "{3D}" view; otherwise use the first
        // isometric 3D view; otherwise fall back to any 3D view.
        private static View3D FindDefaultThreeDView(Document doc)
        {
            // Templates are excluded; the "{3D" test is a substring test, so names such as "{3D -
            // Copy 1}" also qualify.
            var candidates = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => v != null && !v.IsTemplate)
                .ToList();

            if (candidates.Count == 0) return null;

            var explicitDefault = candidates.FirstOrDefault(v =>
                (v.Name ?? "").IndexOf("{3D", StringComparison.OrdinalIgnoreCase) >= 0);
            if (explicitDefault != null) return explicitDefault;

            var iso = candidates.FirstOrDefault(v => !v.IsPerspective);
            return iso ?? candidates[0];
        }

        /// <summary>
        /// Uses an existing 3D view when there is one; otherwise creates a temporary isometric
        /// view, exports it and deletes it. Exceptions pass up to Execute's outer catch, which
        /// reports them.
        /// </summary>
        private static void CaptureThreeDView(Document doc)
        {
            var view = FindDefaultThreeDView(doc);
            if (view != null)
            {
                var result = ViewImageExporter.ExportViewToBase64(doc, view.Id);
                ViewCaptureHandler.SetCaptureResult(
                    result.Success
                        ? JsonConvert.SerializeObject(
                            new
                            {
                                success = true,
                                imageBase64 = result.ImageBase64,
                                format = "png",
                                viewName = view.Name
                            },
                            JsonSettings)
                        : JsonConvert.SerializeObject(
                            new { success = false, error = result.Error ?? "Export failed" },
                            JsonSettings));
                return;
            }

            ElementId tempId = null;
            try
            {
                using (var txn = new Transaction(doc, "SoldaNex Capture 3D View"))
                {
                    txn.Start();
                    // Committed before export, so the export runs with no transaction open; the
                    // finally block removes the view in a separate transaction.
                    var tempView = ViewCaptureResolver.CreateTemporaryIsometricView(doc, null, out _);
                    if (tempView == null)
                    {
                        // Rolled back so that nothing from the failed attempt stays in the
                        // document.
                        txn.RollBack();
                        ViewCaptureHandler.SetCaptureResult(
                            JsonConvert.SerializeObject(
                                new { success = false, error = "Could not create a 3D view (no 3D view family type found)." },
                                JsonSettings));
                        return;
                    }
                    tempId = tempView.Id;
                    txn.Commit();
                }

                var result = ViewImageExporter.ExportViewToBase64(doc, tempId);
                ViewCaptureHandler.SetCaptureResult(
                    result.Success
                        ? JsonConvert.SerializeObject(
                            new
                            {
                                success = true,
                                imageBase64 = result.ImageBase64,
                                format = "png",
                                viewName = "3D View"
                            },
                            JsonSettings)
                        : JsonConvert.SerializeObject(
                            new { success = false, error = result.Error ?? "Export failed" },
                            JsonSettings));
            }
            finally
            {
                // Runs only when a temporary view was committed; deletion errors are ignored so
                // that the result already reported stands.
                if (tempId != null && tempId != ElementId.InvalidElementId)
                {
                    try
                    {
                        using var cleanup = new Transaction(doc, "SoldaNex Capture 3D Cleanup");
                        cleanup.Start();
                        doc.Delete(tempId);
                        cleanup.Commit();
                    }
                    catch (Exception) { }
                }
            }
        }

        // Match a view name or sheet number. Order: exact (case-insensitive)
        // name -> exact sheet number -> "<sheetnumber> - <name>" -> contains
        // match -> fuzzy (returns the closest few as suggestions). We
        // deliberately do NOT pick an arbitrary fuzzy match: silently
        // switching to the wrong view is worse than telling the user it
        // wasn't found.
        private static View ResolveNamedView(Document doc, string requested, out List<string> suggestions)
        {
            // Always non-null; it stays empty unless the fuzzy step runs.
            suggestions = new List<string>();

            // Candidates are non-template views that can be printed, plus 3D views even if they
            // cannot.
            var allViews = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => v != null && !v.IsTemplate
                        && (v.CanBePrinted || v.ViewType == ViewType.ThreeD))
                .ToList();

            // 1. Exact view name (case-insensitive).
            var exactView = allViews.FirstOrDefault(v =>
                string.Equals(v.Name, requested, StringComparison.OrdinalIgnoreCase));
            if (exactView != null) return exactView;

            // 2. Sheet number match. Sheets carry both a SheetNumber
            //    ("A201") and a Name ("FLOOR PLAN"), and AI tools may talk
            //    about either depending on the model's convention.
            // A sheet number can match in two ways: the number alone, or "number - name", for
            // example "A201 - FLOOR PLAN".
            foreach (var sheet in allViews.OfType<ViewSheet>())
            {
                if (string.Equals(sheet.SheetNumber, requested, StringComparison.OrdinalIgnoreCase))
                    return sheet;

                var combined = (sheet.SheetNumber + " - " + sheet.Name);
                if (string.Equals(combined, requested, StringComparison.OrdinalIgnoreCase))
                    return sheet;
            }

            // 3. "Contains" match, prefer the shortest candidate.
            var contains = allViews
                .Where(v => v.Name?.IndexOf(requested, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(v => v.Name?.Length ?? int.MaxValue)
                .FirstOrDefault();
            if (contains != null) return contains;

            // 4. Fuzzy fallback: compute Levenshtein similarity over each view
            //    name and return top suggestions. We never auto-pick these.
            var requestedLower = requested.ToLowerInvariant();
            // A 0.5 bonus lifts 3D views in the ranking: a 3D view with similarity 0.6 scores 1.1
            // and ranks above a plan at 0.9.
            bool wants3D = requestedLower.Contains("3d") ||
                      requestedLower.Contains("iso") ||
                      requestedLower.Contains("axon") ||
                      requestedLower.Contains("perspective");

            // Up to five names with the highest scores; unnamed views are dropped and ties keep
            // collector order.
            suggestions = allViews
                .Select(v => new {
                    Name = v.Name ?? "",
                    Score = LevenshteinSimilarity(requestedLower, (v.Name ?? "").ToLowerInvariant())
                              + (wants3D && v.ViewType == ViewType.ThreeD ? 0.5 : 0)
                })
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .OrderByDescending(x => x.Score)
                .Take(5)
                .Select(x => x.Name)
                .ToList();

            return null;
        }

        // Returns 1.0 for identical strings, decreasing toward 0 with more
        // edits. Levenshtein distance normalised by max length.
        private static double LevenshteinSimilarity(string a, string b)
        {
            // Both empty count as identical, one empty gives 0. Example: "kitchen" against
            // "kitchens" has distance 1 and maximum length 8, so the similarity is 0.875.
            if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return 1.0;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;
            int dist = LevenshteinDistance(a, b);
            int maxLen = Math.Max(a.Length, b.Length);
            return 1.0 - (double)dist / maxLen;
        }

        private static int LevenshteinDistance(string a, string b)
        {
            // d[i,j] is the number of edits turning the first i characters of a into the first j
            // of b; deletion, insertion and substitution each cost 1, and the first row and column
            // count pure insertions or deletions.
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            return d[a.Length, b.Length];
        }
    }

    /// <summary>
    /// Outcome of matching a requested view name against the views that
    /// can be captured.
    /// </summary>
    public sealed class ViewCaptureResolution
    {
        /// <summary>Id of the view to capture.</summary>
        public ElementId ViewId { get; set; }

        public string ViewName { get; set; }

        /// <summary>
        /// Stays at Skip until a strategy is assigned.
        /// </summary>
        public ViewCaptureStrategy Strategy { get; set; } = ViewCaptureStrategy.Skip;

        /// <summary>Set when we created a temporary view that must be deleted after export.</summary>
        public bool RequiresTempViewCleanup { get; set; }

        /// <summary>Section box applied to the temporary view.</summary>
        public BoundingBoxXYZ SectionBox { get; set; }
    }
}
