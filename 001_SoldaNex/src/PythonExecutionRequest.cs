using Autodesk.Revit.DB;

namespace SoldaNex
{
    /// <summary>
    /// Request model for Python code execution from external sources
    /// </summary>
    public class PythonExecutionRequest
    {
        /// <summary>
        /// Python code to execute in Revit
        /// </summary>
        public string PythonCode { get; set; } = "";
        
        /// <summary>
        /// Transaction name for undo/redo
        /// </summary>
        public string TransactionName { get; set; } = "SoldaNex Generated Code";

        /// <summary>
        /// FieldGuard target script identity — echoed by the CLI for version-guard lookup.
        /// Empty when execution is not tied to a FieldGuard script (e.g., explain loop).
        /// </summary>
        public string ScriptId { get; set; } = "";

        /// <summary>
        /// Verification epilogue source run after the generated code has committed,
        /// referencing __element_ids__ / __added_ids__. Empty = no epilogue.
        /// </summary>
        public string VerificationCode { get; set; } = "";

        /// <summary>
        /// Document path captured at task start - ensures execution targets correct document
        /// regardless of Revit window focus changes during execution
        /// </summary>
        public string TargetDocumentPath { get; set; } = "";
        
        /// <summary>
        /// Document title captured at task start - for validation and fallback identification
        /// </summary>
        public string TargetDocumentTitle { get; set; } = "";
        
        /// <summary>
        /// Target view ID captured at task start - ensures execution targets correct view
        /// regardless of active view changes during execution  
        /// </summary>
        public long TargetViewId { get; set; }

        /// <summary>
        /// FieldGuard script version for XAML write-back guard (0 = no FieldGuard tracking).
        /// </summary>
        public int ScriptVersion { get; set; } = 0;
    }
}
