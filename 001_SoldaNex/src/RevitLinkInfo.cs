using System;

namespace SoldaNex
{
    /// <summary>
    /// Represents Revit link information for API responses
    /// </summary>
    public class RevitLinkInfo
    {
        /// <summary>
        /// Name of the Revit link
        /// </summary>
        public string Name { get; set; } = "";
        
        /// <summary>
        /// Whether the link is currently loaded
        /// </summary>
        public bool IsLoaded { get; set; }
        
        /// <summary>
        /// Element ID of the link
        /// </summary>
        public long ElementId { get; set; }
    }

    /// <summary>
    /// Represents comprehensive Revit document information for API responses
    /// </summary>
    public class RevitDocumentInfo
    {
        public string Version { get; set; } = "";
        public string BuildNumber { get; set; } = "";
        public string DocumentTitle { get; set; } = "";
        public string DocumentPath { get; set; } = "";
        public string Units { get; set; } = "";
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsModified { get; set; }
        public int PhaseCount { get; set; }
        public int ViewCount { get; set; }
        public int LevelCount { get; set; }
        public int ElementCount { get; set; }
        public string CurrentViewName { get; set; } = "";
        public string CurrentViewType { get; set; } = "";
        public string UserName { get; set; } = "";
        public string CentralModelPath { get; set; } = "";
        public string ActiveWorksetName { get; set; } = "";
        /// <summary>
        /// Defaults to an empty array, not null, so serialized responses always carry a list.
        /// </summary>
        public RevitLinkInfo[] RevitLinks { get; set; } = new RevitLinkInfo[0];
    }

    /// <summary>
    /// Quick Revit context for UI display
    /// </summary>
    public class QuickRevitContext
    {
        public string Version { get; set; } = "";
        public string DocumentTitle { get; set; } = "";
    }
}
