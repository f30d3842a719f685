using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SoldaNex.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaNex
{
    /// <summary>
    /// Null-aware comparer for ElementId keys: two nulls are equal, a null never equals a non-null,
    /// and null hashes to 0.
    /// </summary>
    internal sealed class ElementIdComparer : IEqualityComparer<ElementId>
    {
        public bool Equals(ElementId x, ElementId y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return x == y;
        }
        public int GetHashCode(ElementId obj)
        {
            if (obj == null) return 0;
            return obj.GetHashCode();
        }
    }

    public class PythonExecutionHandler
    {
        private readonly ExternalEvent externalEvent;
        private static string lastExecutionResult = "";
        private static bool lastModifiedRevitModel = false;
        private static readonly object resultLock = new object();
        /// <summary>
        /// These 0/1 flags are touched only through Interlocked, so the HTTP threads and the Revit
        /// thread see each other's writes without taking resultLock.
        /// </summary>
        private static int isExecuting = 0;
        private static int cancelRequested = 0;
        // Execution generation counters separate a still-running Revit operation from
        // a request that already timed out.
        private static long activeGeneration = 0L;
        private static long completedGeneration = -1L;
        // The Revit handler event stamps this before it runs the queued work, so the
        // worker thread can tell an execution that has genuinely started apart from
        // one that is still queued behind an unrelated busy Revit command/dialog.
        private static long startedGeneration = -1L;
        private static long abandonedGeneration = -1L;

        /// <summary>
        /// The camelCase resolver lowers only the first letter, so names such as completed_at and
        /// modifiedRevitModel reach the client unchanged.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            StringEscapeHandling = StringEscapeHandling.Default,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        };

        public PythonExecutionHandler(ExternalEvent externalEvent)
        {
            this.externalEvent = externalEvent;
        }

        // The worker's execution deadline, counted from when the Revit handler starts
        // running the script.
        private const int HandlerTimeoutSeconds = 660;

        // Delay before the first busy toast is shown while the execution has not
        // started yet.
        private const int BusyDetectSeconds = 6;

        // Bounded wait for Revit to become idle, counted from THIS worker's own start.
        // This wait only runs while the execution has not actually started yet, so it
        // never charges an already-running Revit operation against the hard limits.
        private const int BusyWaitSeconds = 120;

        // Interval at which the waiting toast re-asserts itself while Revit stays
        // busy, so it stays visible across repeated wait windows.
        private const int ToastReminderSeconds = 30;

        /// <summary>
        /// The user clicked the overlay's Stop button. Arms a cancel flag that breaks the
        /// plugin out of its pre-start wait and asks the executor to stop the running
        /// script. Returns false when nothing is running.
        /// </summary>
        public static bool RequestCancel()
        {
            // No-op when nothing is actually running: otherwise the flag would linger
            // into the next request.
            if (Interlocked.CompareExchange(ref isExecuting, 1, 1) != 1) return false;
            Interlocked.Exchange(ref cancelRequested, 1);
            MinimalPythonExecutor.RequestUserCancel();
            return true;
        }

        /// <summary>
        /// Called by the Revit handler thread before running any Python. Marks the
        /// current execution generation as genuinely running; returns false when that
        /// generation has already been abandoned.
        /// </summary>
        public static bool TryBeginExecution()
        {
            lock (resultLock)
            {
                // A worker that already returned has abandoned its generation. Refusing it here
                // keeps that script from running with nobody waiting for its result, and
                // generations only grow, so an abandoned one can never start later.
                if (activeGeneration <= abandonedGeneration)
                {
                    return false;
                }
                startedGeneration = activeGeneration;
                return true;
            }
        }

        public async Task<string> HandlePythonExecution(string requestBody)
        {
            // Only one request may wait at a time, because all requests share one set of static
            // result fields; a second caller gets an immediate refusal instead of queuing.
            if (Interlocked.CompareExchange(ref isExecuting, 1, 0) != 0)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = "SoldaNex is still running the previous script in Revit. Please wait for it to finish (or stop it) before sending another."
                }, jsonSettings);
            }

            // Clears a Stop left over from an earlier request before this one can see it.
            Interlocked.Exchange(ref cancelRequested, 0);
            long myGeneration = -1;
            try
            {
                var executionRequest = JsonConvert.DeserializeObject<PythonExecutionRequest>(requestBody);
                // A body that deserializes to null gets the same answer as empty code.
                if (string.IsNullOrEmpty(executionRequest?.PythonCode))
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        message = "Python code is required"
                    }, jsonSettings);
                }

                var pinnedDoc = RevitHandler.GetCachedDocumentPin()
                    .WithRequested(executionRequest.TargetDocumentPath, executionRequest.TargetDocumentTitle);
                var pinnedViewId = RevitHandler.GetCachedActiveViewId();
                // A positive view id from the request overrides the cached active view; 0 or a
                // negative id keeps the cached one.
                if (executionRequest.TargetViewId > 0)
                    pinnedViewId = RevitHandler.MakeElementId(executionRequest.TargetViewId);
                RevitHandler.SetPendingCode(executionRequest.PythonCode,
                                            executionRequest.TransactionName ?? "SoldaNex Generated Code",
                                            executionRequest.ScriptVersion,
                                            executionRequest.ScriptId ?? "",
                                            pinnedDoc: pinnedDoc,
                                            pinnedViewId: pinnedViewId,
                                            verificationCode: executionRequest.VerificationCode ?? "");

                // The pending code is stored before the generation is bumped and the event is
                // raised, so the handler finds this request's code when it calls
                // TryBeginExecution. Resetting started and completed to -1 keeps values left by
                // the previous generation from matching this one.
                lock (resultLock)
                {
                    myGeneration = ++activeGeneration;
                    completedGeneration = -1;
                    startedGeneration = -1;
                    lastExecutionResult = "";
                    lastModifiedRevitModel = false;
                }

                externalEvent.Raise();

                // The execution deadline is counted from when the Revit handler event
                // actually starts, not from when this request started waiting, so a
                // busy-state wait can never cause a false "timed out" for a script that
                // just marginally fits inside HandlerTimeoutSeconds.
                var startUtc = DateTime.UtcNow;
                var busyWaitDeadlineUtc = startUtc.AddSeconds(BusyWaitSeconds);
                var nextToastUtc = startUtc.AddSeconds(BusyDetectSeconds);
                DateTime? executionDeadlineUtc = null;

                while (true)
                {
                    lock (resultLock)
                    {
                        // completedGeneration copies startedGeneration, so a result counts only if
                        // the handler began this very generation. If the handler never called
                        // TryBeginExecution, startedGeneration stays -1, and a late result from an
                        // older run does not match either; both are ignored.
                        if (completedGeneration == myGeneration)
                        {
                            string result = lastExecutionResult;
                            bool modifiedRevitModel = lastModifiedRevitModel;
                            lastExecutionResult = "";
                            lastModifiedRevitModel = false;

                            // Success is decided only by these message prefixes, so rewording an
                            // executor message changes the success flag reported here. A null
                            // result throws on StartsWith and is reported through the catch as an
                            // execution error.
                            bool isError = result.StartsWith("Error:", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Execution Error:", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Python Execution Error:", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Transaction rolled back", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Execution timed out", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Execution stopped by user", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Script aborted", StringComparison.OrdinalIgnoreCase)
                                || result.StartsWith("Syntax error", StringComparison.OrdinalIgnoreCase);

                            return isError
                                ? JsonConvert.SerializeObject(new
                                    {
                                        success = false,
                                        message = result,
                                        modifiedRevitModel,
                                        completed_at = DateTime.UtcNow
                                    }, jsonSettings)
                                : JsonConvert.SerializeObject(new
                                    {
                                        success = true,
                                        message = result,
                                        modifiedRevitModel,
                                        completed_at = DateTime.UtcNow
                                    }, jsonSettings);
                        }

                        var now = DateTime.UtcNow;
                        bool hasStarted = startedGeneration == myGeneration;

                        if (!hasStarted)
                        {
                            // The Stop button (RequestCancel) is honored here too, not just
                            // on the busy-wait timeout below, so a user who clicks Stop while
                            // Revit is still busy gets an answer right away.
                            if (Interlocked.CompareExchange(ref cancelRequested, 0, 0) == 1)
                            {
                                // Abandoning under the lock before returning makes a later
                                // TryBeginExecution for this generation return false, so a
                                // cancelled request cannot run afterwards.
                                if (myGeneration > abandonedGeneration) abandonedGeneration = myGeneration;
                                return JsonConvert.SerializeObject(new
                                {
                                    success = false,
                                    message = "Execution stopped by user before it started (Revit was busy and the user cancelled). " +
                                              "Nothing was changed. Do NOT retry or resend this automatically — stop now and wait " +
                                              "for the user.",
                                    completed_at = DateTime.UtcNow
                                }, jsonSettings);
                            }

                            if (now >= nextToastUtc)
                            {
                                // The first toast appears 6 s after the raise, then every 30 s
                                // while Revit stays busy.
                                nextToastUtc = now.AddSeconds(ToastReminderSeconds);
                                // Visual overlay reminding the user that Revit is busy.
                                StatusToast.ShowBusy("Finish your active Revit command so SoldaNex can run — waiting up to 2 minutes…");
                            }

                            if (now >= busyWaitDeadlineUtc)
                            {
                                if (myGeneration > abandonedGeneration) abandonedGeneration = myGeneration;
                                return JsonConvert.SerializeObject(new
                                {
                                    success = false,
                                    message = $"Revit stayed busy with an active command or dialog for {BusyWaitSeconds / 60} minutes, " +
                                              $"so SoldaNex couldn't run and nothing was changed. Do NOT retry or resend this automatically — " +
                                              $"stop now, and in your user message ask the user to finish (or press Esc to cancel) their " +
                                              $"active Revit command or dialog and then send their request again when Revit is ready.",
                                    completed_at = DateTime.UtcNow
                                }, jsonSettings);
                            }
                        }
                        else
                        {
                            // The deadline starts on the first poll that sees the start, up to
                            // about 100 ms late. The worst-case wait is therefore 120 s busy plus
                            // 660 s running.
                            if (executionDeadlineUtc == null)
                                executionDeadlineUtc = now.AddSeconds(HandlerTimeoutSeconds);

                            if (now >= executionDeadlineUtc.Value)
                            {
                                // Abandoning only stops this request from waiting. The running
                                // script is not interrupted here, and its eventual result will not
                                // match a newer generation.
                                if (myGeneration > abandonedGeneration) abandonedGeneration = myGeneration;
                                return JsonConvert.SerializeObject(new
                                {
                                    success = false,
                                    message = $"Execution timed out after {HandlerTimeoutSeconds}s. Revit is " +
                                              $"still processing a long-running operation that could not be interrupted, " +
                                              $"and nothing was changed. Do NOT retry or resend this automatically — stop " +
                                              $"now, and in your user message tell the user the operation was too heavy " +
                                              $"for the current model and ask them to try a smaller or more targeted " +
                                              $"request when they're ready.",
                                    completed_at = DateTime.UtcNow
                                }, jsonSettings);
                            }
                        }
                    }

                    // The lock is released during the delay so the Revit thread can call
                    // SetLastResult and TryBeginExecution.
                    await Task.Delay(100);
                }
            }
            catch (Exception ex)
            {
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    message = $"Execution error: {ex.Message}"
                }, jsonSettings);
            }
            finally
            {
                // Retire this generation as soon as this worker stops waiting, so a late
                // start of it is rejected by TryBeginExecution.
                lock (resultLock)
                {
                    // myGeneration stays -1 when the request failed before the bump, and -1 never
                    // exceeds abandonedGeneration, so nothing changes then. isExecuting is cleared
                    // last, so a new request cannot enter before this generation is retired.
                    if (myGeneration > abandonedGeneration)
                        abandonedGeneration = myGeneration;
                }
                Interlocked.Exchange(ref isExecuting, 0);
            }
        }

        public static void SetLastResult(string result, bool modifiedRevitModel = false)
        {
            lock (resultLock)
            {
                // Text and flag are written under the same lock the worker reads them with, so it
                // never pairs the text of one run with the flag of another.
                lastExecutionResult = result;
                lastModifiedRevitModel = modifiedRevitModel;
                // The run that began (TryBeginExecution) finished: a script that outlived its
                // request's deadline never answers a newer request.
                completedGeneration = startedGeneration;
            }
        }
    }
}
