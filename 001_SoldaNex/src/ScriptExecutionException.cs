using System;

namespace SoldaNex
{
    /// <summary>
    /// Wraps a script failure together with the output captured before it failed
    /// </summary>
    public sealed class ScriptExecutionException : Exception
    {
        /// <summary>
        /// Output captured from the script before the failure
        /// </summary>
        public string CapturedOutput { get; }

        /// <summary>
        /// The inner message is reused so callers see the real failure text; output captured before
        /// the failure is never null.
        /// </summary>
        public ScriptExecutionException(Exception innerException, string capturedOutput)
            : base(innerException != null ? innerException.Message : "Script execution failed", innerException)
        {
            CapturedOutput = capturedOutput ?? string.Empty;
        }
    }
}
