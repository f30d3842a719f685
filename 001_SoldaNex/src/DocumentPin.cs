using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace SoldaNex
{
    /// <summary>
    /// Captured identity of the Revit document a brain session was pinned to
    /// when its first turn ran. Subsequent turns are required to resolve to
    /// the SAME document - if the pinned document was closed mid-session, the
    /// turn errors out rather than silently switching documents and getting
    /// confused.
    /// </summary>
    public sealed class DocumentPin
    {
        /// <summary>
        /// GetHashCode of the live Document; it only means something within this Revit process.
        /// </summary>
        public int SessionHash { get; }
        public string CreationGuid { get; }
        public string Path { get; }
        public string Title { get; }
        /// <summary>
        /// The document the caller asked for when this pin was minted.
        /// Empty when nothing was requested. Like the fields above it is
        /// IDENTITY, never the document itself.
        /// </summary>
        public string RequestedPath { get; }
        public string RequestedTitle { get; }

        public DocumentPin(int sessionHash, string creationGuid, string path, string title,
            string requestedPath, string requestedTitle)
        {
            SessionHash = sessionHash;
            // Null becomes empty so every string member can be tested with Length and never null.
            CreationGuid = creationGuid ?? "";
            Path = path ?? "";
            Title = title ?? "";
            RequestedPath = requestedPath ?? "";
            RequestedTitle = requestedTitle ?? "";
        }

        /// <summary>This pin with the requested document stamped on (see
        /// RequestedPath) — the tracked half is unchanged.</summary>
        public DocumentPin WithRequested(string requestedPath, string requestedTitle)
            => new DocumentPin(SessionHash, CreationGuid, Path, Title, requestedPath, requestedTitle);

        /// <summary>
        /// True only for a pin with nothing at all captured, like Empty.
        /// </summary>
        public bool IsEmpty =>
            SessionHash == 0 && CreationGuid.Length == 0 && Path.Length == 0 && Title.Length == 0
            && RequestedPath.Length == 0 && RequestedTitle.Length == 0;

        /// <summary>
        /// Human-friendly name for the pinned document, used in user-facing
        /// "this document is gone" error messages. Prefers the document
        /// title and falls back to the saved file path.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (Title.Length > 0) return Title;
                // The requested title is used before a tracked path so the user sees a name before
                // a full file path.
                if (RequestedTitle.Length > 0) return RequestedTitle;
                if (Path.Length > 0) return Path;
                return RequestedPath;
            }
        }

        /// <summary>
        /// Best-effort resolution of the pinned document against the current
        /// list of open documents. Returns null if none of the open documents
        /// match any of the captured identities.
        /// </summary>
        public Document Resolve(IList<Document> candidates)
        {
            if (candidates == null || candidates.Count == 0) return null;
            // A hash of zero means "not captured"; otherwise the same live object wins first.
            if (SessionHash != 0)
            {
                foreach (var d in candidates)
                    if (SafeHash(d) == SessionHash) return d;
            }
            // A GUID that matches two open documents is ambiguous, so fall
            // through to paths/titles rather than pick one at random.
            if (CreationGuid.Length > 0)
            {
                Document guidMatch = null;
                int guidMatches = 0;
                foreach (var d in candidates)
                {
                    if (!string.Equals(SafeCreationGuid(d), CreationGuid, StringComparison.OrdinalIgnoreCase)) continue;
                    if (guidMatch == null) guidMatch = d;
                    guidMatches++;
                }
                if (guidMatches == 1) return guidMatch;
            }
            // Tracked path and title are tried before requested ones; first match wins, in
            // candidate order.
            foreach (var d in candidates)
            {
                if (MatchesNames(d, Path, Title)) return d;
            }
            // Fall back to the requested identity.
            foreach (var d in candidates)
            {
                if (MatchesNames(d, RequestedPath, RequestedTitle)) return d;
            }
            return null;
        }

        private static bool MatchesNames(Document candidate, string path, string title)
        {
            if (candidate == null) return false;
            try
            {
                if (path.Length > 0)
                {
                    string p = candidate.PathName ?? "";
                    // An unsaved document has an empty PathName, so it can match only by title; a
                    // saved one matches by its path alone.
                    if (p.Length > 0) return string.Equals(p, path, StringComparison.OrdinalIgnoreCase);
                }
                if (title.Length > 0)
                    return string.Equals(NormalizeTitle(candidate.Title), NormalizeTitle(title), StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Revit's `Document.Title` sometimes includes the file extension
        /// (".rvt"/".rte"/".rfa"/".rft"), while `Document.PathName` always
        /// ends in it. Stripping it makes pin-matching and display work
        /// whichever form shows up, so a pin captured as e.g. "Untitled.rvt"
        /// still matches a later lookup by the bare "Untitled".
        /// </summary>
        public static string NormalizeTitle(string title)
        {
            if (string.IsNullOrEmpty(title)) return "";
            string t = title.Trim();
            // Only the four Revit extensions are stripped, so "Plan.v2" is kept unchanged.
            string ext = System.IO.Path.GetExtension(t);
            if (string.Equals(ext, ".rvt", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".rte", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".rfa", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ext, ".rft", StringComparison.OrdinalIgnoreCase))
                t = t.Substring(0, t.Length - ext.Length);
            return t;
        }

        public static int SafeHash(Document d)
        {
            // Zero on failure matches the "not captured" sentinel, so a failing document never
            // matches by hash.
            try { return d == null ? 0 : d.GetHashCode(); }
            catch { return 0; }
        }

        public static string SafeCreationGuid(Document d)
        {
            try { return d == null ? "" : d.CreationGUID.ToString(); }
            catch { return ""; }
        }

        public static readonly DocumentPin Empty = new DocumentPin(0, "", "", "", "", "");
    }
}
