using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Python.Runtime;

namespace SoldaNex
{
    /// <summary>
    /// Builds user-facing error text for Revit execution failures (managed exception + embedded Python traceback).
    /// </summary>
    internal static class ExecutionFailureFormatter
    {
        private const int MaxTracebackChars = 2048;
        private const int MaxCapturedOutputChars = 1024;
        private const int MaxManagedStackChars = 1024;
        private const int MaxInnerExceptionDepth = 5;
        private const int MaxManagedStackFrames = 8;

        /// <summary>
        /// Matches frames run from code passed as a string ("&lt;string&gt;"), i.e. the generated
        /// script, and captures the line number.
        /// </summary>
        private static readonly Regex ScriptLineRegex = new Regex(
            @"File\s+""<string>"",\s*line\s+(\d+)",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string FormatRollback(Exception ex, string capturedOutput, IReadOnlyList<string> autoResolvedWarnings)
        {
            if (ex == null)
                return "Transaction rolled back due to error — model unchanged.\n\n(No exception details available.)";

            var sb = new StringBuilder();
            sb.AppendLine("Transaction rolled back due to error — model unchanged.");
            sb.AppendLine();
            AppendDiagnosticSections(sb, ex, capturedOutput, autoResolvedWarnings);
            return sb.ToString().TrimEnd();
        }

        public static string FormatOuterExecutionError(Exception ex, string capturedOutput = null)
        {
            if (ex == null)
                return "Execution Error: (no exception details available.)";

            var sb = new StringBuilder();
            sb.AppendLine("Execution Error:");
            sb.AppendLine();
            AppendDiagnosticSections(sb, UnwrapScriptExecution(ex), capturedOutput, null);
            return sb.ToString().TrimEnd();
        }

        public static string FormatHandlerError(Exception ex)
        {
            return "Error executing Python code:\n\n" + FormatOuterExecutionError(ex);
        }

        private static Exception UnwrapScriptExecution(Exception ex)
        {
            // Unwraps a single ScriptExecutionException layer so the report starts at the real
            // cause.
            if (ex is ScriptExecutionException scriptEx && scriptEx.InnerException != null)
                return scriptEx.InnerException;
            return ex;
        }

        private static void AppendDiagnosticSections(
            StringBuilder sb,
            Exception ex,
            string capturedOutput,
            IReadOnlyList<string> autoResolvedWarnings)
        {
            // Section order is fixed: cause, traceback, managed stack, output, warnings; empty
            // sections are left out.
            AppendCauseSection(sb, ex);
            AppendPythonTracebackSection(sb, ex);
            AppendManagedStackSection(sb, ex);
            AppendCapturedOutputSection(sb, capturedOutput);
            if (autoResolvedWarnings != null && autoResolvedWarnings.Count > 0)
                AppendWarningsSection(sb, autoResolvedWarnings);
        }

        private static void AppendCauseSection(StringBuilder sb, Exception ex)
        {
            sb.AppendLine("=== Cause ===");
            int depth = 0;
            Exception cur = ex;
            // Stops after five levels so long or cyclic inner chains cannot grow the report
            // without limit.
            while (cur != null && depth < MaxInnerExceptionDepth)
            {
                string prefix = depth == 0 ? "" : "Inner " + depth + ": ";
                sb.AppendLine(prefix + "Type: " + (cur.GetType().FullName ?? cur.GetType().Name));
                if (!string.IsNullOrWhiteSpace(cur.Message))
                    sb.AppendLine(prefix + "Message: " + cur.Message.Trim());
                // ArgumentNullException derives from ArgumentException, so it is tested first and
                // excluded below to print ParamName once.
                if (cur is ArgumentNullException ane && !string.IsNullOrEmpty(ane.ParamName))
                    sb.AppendLine(prefix + "ParamName: " + ane.ParamName);
                else if (cur is ArgumentException ae && !string.IsNullOrEmpty(ae.ParamName) && !(cur is ArgumentNullException))
                    sb.AppendLine(prefix + "ParamName: " + ae.ParamName);
                cur = cur.InnerException;
                depth++;
            }

            // The innermost "<string>" frame is the deepest script line; the whole traceback is
            // formatted again for this.
            int? scriptLine = TryGetScriptLineFromException(ex);
            if (scriptLine.HasValue)
                sb.AppendLine("Likely script line: " + scriptLine.Value + " (from Python traceback)");

            sb.AppendLine();
        }

        private static void AppendPythonTracebackSection(StringBuilder sb, Exception ex)
        {
            string traceback = TryFormatPythonTraceback(ex);
            if (string.IsNullOrWhiteSpace(traceback))
                return;

            sb.AppendLine("=== Python traceback ===");
            sb.AppendLine(Truncate(traceback.TrimEnd(), MaxTracebackChars));
            sb.AppendLine();
        }

        private static void AppendManagedStackSection(StringBuilder sb, Exception ex)
        {
            string stack = ExtractRelevantManagedStack(ex);
            if (string.IsNullOrWhiteSpace(stack))
                return;

            sb.AppendLine("=== Managed stack (Revit / Python.NET) ===");
            sb.AppendLine(Truncate(stack.TrimEnd(), MaxManagedStackChars));
            sb.AppendLine();
        }

        private static void AppendCapturedOutputSection(StringBuilder sb, string capturedOutput)
        {
            if (string.IsNullOrWhiteSpace(capturedOutput))
                return;

            sb.AppendLine("=== Captured output ===");
            sb.AppendLine(Truncate(capturedOutput.TrimEnd(), MaxCapturedOutputChars));
            sb.AppendLine();
        }

        private static void AppendWarningsSection(StringBuilder sb, IReadOnlyList<string> warnings)
        {
            sb.AppendLine("=== Revit warnings (before rollback) ===");
            int shown = 0;
            foreach (string w in warnings)
            {
                if (string.IsNullOrWhiteSpace(w))
                    continue;
                sb.AppendLine("  - " + w.Trim());
                shown++;
                // Caps at ten shown items; the "more" count uses the full list, so skipped blank
                // entries are counted there too.
                if (shown >= 10 && warnings.Count > shown)
                {
                    sb.AppendLine("  - ... (" + (warnings.Count - shown) + " more)");
                    break;
                }
            }

            sb.AppendLine();
        }

        private static string TryFormatPythonTraceback(Exception ex)
        {
            PythonException pex = FindPythonException(ex);
            if (pex == null)
                return null;

            // Without an initialized engine the GIL cannot be taken, so plain ToString is the only
            // option.
            if (!PythonEngine.IsInitialized)
                return pex.ToString();

            try
            {
                using (Py.GIL())
                {
                    dynamic tb = Py.Import("traceback");
                    // format_exception needs type, value and traceback; if any is missing, the
                    // catch-all result below is used.
                    if (pex.Type != null && pex.Value != null && pex.Traceback != null)
                    {
                        dynamic formatted = tb.format_exception(pex.Type, pex.Value, pex.Traceback);
                        using ((IDisposable)formatted)
                        {
                            return string.Concat((string[])formatted.As<string[]>());
                        }
                    }
                }
            }
            catch
            {
                /* fall through */
            }

            return pex.ToString();
        }

        private static PythonException FindPythonException(Exception ex)
        {
            Exception cur = ex;
            int depth = 0;
            while (cur != null && depth < MaxInnerExceptionDepth)
            {
                if (cur is PythonException pex)
                    return pex;
                cur = cur.InnerException;
                depth++;
            }
            return null;
        }

        private static int? TryGetScriptLineFromException(Exception ex)
        {
            string traceback = TryFormatPythonTraceback(ex);
            if (string.IsNullOrEmpty(traceback))
                return null;

            Match last = null;
            // Keeps the last match, since Python lists the innermost frame last.
            foreach (Match m in ScriptLineRegex.Matches(traceback))
                last = m;

            if (last == null || !last.Success)
                return null;

            return int.TryParse(last.Groups[1].Value, out int line) ? line : (int?)null;
        }

        private static string ExtractRelevantManagedStack(Exception ex)
        {
            if (ex == null || string.IsNullOrEmpty(ex.StackTrace))
                return null;

            var lines = ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var kept = new List<string>();
            foreach (string line in lines)
            {
                // Keeps only frames from Revit, Python.NET or this add-in, at most eight, to keep
                // the report short.
                if (line.IndexOf("Autodesk.Revit", StringComparison.OrdinalIgnoreCase) < 0 &&
                    line.IndexOf("Python.Runtime", StringComparison.OrdinalIgnoreCase) < 0 &&
                    line.IndexOf("SoldaNex", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                kept.Add(line.Trim());
                if (kept.Count >= MaxManagedStackFrames)
                    break;
            }

            return kept.Count == 0 ? null : string.Join(Environment.NewLine, kept);
        }

        private static string Truncate(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
                return text ?? string.Empty;
            // The cut is on characters, so the result can run past maxChars by the suffix length.
            return text.Substring(0, maxChars) + "\n... [truncated]";
        }

        public static string TryReadCapturedScopeOutput(PyModule scope)
        {
            if (scope == null)
                return string.Empty;

            try
            {
                // This only works if the scope's sys.stdout and sys.stderr were replaced with
                // objects that have getvalue(); otherwise the catch returns empty.
                string stdout = scope.Eval("sys.stdout.getvalue()").ToString();
                string stderr = scope.Eval("sys.stderr.getvalue()").ToString();
                var sb = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(stdout))
                {
                    sb.AppendLine("[stdout]");
                    sb.AppendLine(stdout.TrimEnd());
                }

                if (!string.IsNullOrWhiteSpace(stderr))
                {
                    sb.AppendLine("[stderr]");
                    sb.AppendLine(stderr.TrimEnd());
                }

                return sb.ToString().TrimEnd();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
