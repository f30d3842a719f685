/*
 * Turns a set of changed element ids into a plain-text report of at most 4000 characters plus a
 * truncation note. Build resolves each id against the document, counts ids that no longer resolve,
 * and gathers per-element facts through BuildElementInfo and the lookup helpers, each wrapped so a
 * failing property only leaves that field at its default. Up to 15 resolved elements are listed
 * one line each; more are grouped by category plus family/type. An MEP connectivity section is
 * then built from the same element list, and Trim applies the length cap last.
 */
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB;

namespace SoldaNex;

/// <summary>
/// Builds a code-generated description of what a pushed script actually changed, so the
/// model does not have to re-write (and re-get-right) a per-element inventory query after
/// every small, locally-correct edit.
/// </summary>
internal static class ChangeReportBuilder
{
    // Beyond this many changed elements, stop listing one line each and group by
    // category + family/type instead.
    private const int IndividualEnumerationThreshold = 15;

    // Hard cap on the returned string, so a huge delta can never flood the tool-result
    // size limit.
    private const int MaxReportChars = 4000;

    // Candidate MEP elements scanned for open connectors.
    private const int MaxMepElementsScanned = 500;

    // Max distinct "open connector" lines listed under MEP CONNECTIVITY.
    private const int MaxOpenConnectorLines = 20;

    /// <summary>
    /// Returns null for a null document, null or empty id set, or any unexpected exception, so
    /// callers get either a whole report or nothing.
    /// </summary>
    public static string? Build(Document doc, IReadOnlyCollection<ElementId>? changedElementIds)
    {
        if (doc == null || changedElementIds == null || changedElementIds.Count == 0)
            return null;

        try
        {
            var infos = new List<ElementInfo>();
            var deletedCount = 0;

            foreach (var elementId in changedElementIds)
            {
                // Invalid ids are skipped outright and are not counted as deleted, so they never
                // appear in the totals.
                if (elementId == null || elementId == ElementId.InvalidElementId)
                    continue;

                Element? element = null;
                try
                {
                    // A lookup that throws leaves element null, so that id is counted with the
                    // deleted ones rather than aborting the report.
                    element = doc.GetElement(elementId);
                }
                catch
                {
                }

                if (element == null)
                {
                    deletedCount++;
                    continue;
                }

                infos.Add(BuildElementInfo(doc, element, GetIdValue(elementId)));
            }

            var sb = new StringBuilder();
            sb.AppendLine("=== CHANGE REPORT ===");

            // Counts resolved plus unresolved ids; skipped invalid ids are excluded, so this can
            // be smaller than the input count.
            var total = infos.Count + deletedCount;
            if (infos.Count == 0)
            {
                sb.AppendLine(
                    $"{total} changed element id(s) reported by Revit; none are still resolvable " +
                    "(they were deleted, or are not introspectable).");
                return Trim(sb.ToString());
            }

            // At the threshold of 15, exactly 15 resolved elements are still listed individually,
            // while 16 switch to the grouped form.
            if (infos.Count <= IndividualEnumerationThreshold)
            {
                sb.AppendLine($"{infos.Count} element(s) changed" + (deletedCount > 0 ? $" (plus {deletedCount} deleted/unresolvable id(s))" : "") + ":");
                foreach (var info in infos)
                    sb.AppendLine("- " + FormatIndividual(info));
            }
            else
            {
                // The "\0" separator keeps keys distinct when category and type text would run
                // together, e.g. "A"+"BC" versus "AB"+"C". Groups are sorted largest first, and
                // equal-sized groups keep their first-seen order because OrderByDescending is
                // stable.
                var groups = infos
                    .GroupBy(i => i.Category + "\0" + i.FamilyAndType)
                    .OrderByDescending(g => g.Count())
                    .ToList();

                sb.AppendLine($"{infos.Count} element(s) changed across {groups.Count} type(s)" + (deletedCount > 0 ? $" (plus {deletedCount} deleted/unresolvable id(s))" : "") + ":");
                foreach (var group in groups)
                    sb.AppendLine("- " + FormatGroup(group.ToList()));
                sb.AppendLine("(grouped summary; re-run a targeted query for per-element detail if needed)");
            }

            // Runs for both the listed and grouped forms, but only when at least one element
            // resolved, since the empty case returned above.
            AppendMepConnectivity(infos, sb);

            return Trim(sb.ToString());
        }
        catch (Exception)
        {
            return null;
        }
    }

    #region Per-element introspection

    /// <summary>
    /// Holds the introspected facts for one element; a HostId of 0 means no host was found, and
    /// Element is kept for the later connector scan.
    /// </summary>
    private sealed class ElementInfo
    {
        public long Id;
        public string Category = "(uncategorized)";
        public string FamilyAndType = "";
        public Element? Element;
        public string? Level;
        public string? HostCategory;
        public long HostId;
        public string? Workset;
        public string? PhaseCreated;
        public string? PhaseDemolished;
        public string? BBox;
    }

    /// <summary>
    /// Each lookup sits in its own try so that, for example, a failing level lookup still leaves
    /// category, type and bounding box filled in.
    /// </summary>
    private static ElementInfo BuildElementInfo(Document doc, Element element, long idValue)
    {
        var info = new ElementInfo { Id = idValue, Element = element };

        try { info.Category = element.Category?.Name ?? "(uncategorized)"; } catch { }
        try { info.FamilyAndType = GetFamilyAndType(doc, element); } catch { }
        try { info.Level = GetLevelName(doc, element); } catch { }

        try
        {
            // Only family instances report a host; other element kinds leave the host fields
            // empty.
            var host = (element as FamilyInstance)?.Host;
            if (host != null)
            {
                info.HostId = GetIdValue(host.Id);
                try { info.HostCategory = host.Category?.Name; } catch { }
            }
        }
        catch { }

        try { info.Workset = GetWorksetName(doc, element); } catch { }

        try
        {
            info.PhaseCreated = GetPhaseName(doc, element, BuiltInParameter.PHASE_CREATED);
            info.PhaseDemolished = GetPhaseName(doc, element, BuiltInParameter.PHASE_DEMOLISHED);
        }
        catch { }

        // Passing null asks Revit for the model bounding box rather than one tied to a view.
        try { info.BBox = FormatBBox(element.get_BoundingBox(null)); } catch { }

        return info;
    }

    private static string FormatIndividual(ElementInfo info)
    {
        var parts = new List<string> { $"#{info.Id} {info.Category}" };
        if (!string.IsNullOrEmpty(info.FamilyAndType)) parts.Add(info.FamilyAndType);
        if (!string.IsNullOrEmpty(info.Level)) parts.Add("Level: " + info.Level);
        // Printed when either host field is set; with no host category the text reads like "hosted
        // to element #123".
        if (!string.IsNullOrEmpty(info.HostCategory) || info.HostId != 0)
            parts.Add($"hosted to {info.HostCategory ?? "element"} #{info.HostId}");
        if (!string.IsNullOrEmpty(info.PhaseCreated)) parts.Add("Phase created: " + info.PhaseCreated);
        if (!string.IsNullOrEmpty(info.PhaseDemolished)) parts.Add("Phase demolished: " + info.PhaseDemolished);
        if (!string.IsNullOrEmpty(info.Workset)) parts.Add("Workset: " + info.Workset);
        if (!string.IsNullOrEmpty(info.BBox)) parts.Add(info.BBox!);
        return string.Join(" | ", parts);
    }

    private static string FormatGroup(List<ElementInfo> group)
    {
        // Labels come from the first member, which is enough because the grouping key makes every
        // member share category and family/type.
        var parts = new List<string> { $"{group.Count}x {group[0].Category}" };
        if (!string.IsNullOrEmpty(group[0].FamilyAndType)) parts.Add(group[0].FamilyAndType);

        // Caps the summary at three distinct levels, two host categories and two sample ids so
        // large groups stay one short line.
        var levels = group.Select(g => g.Level).Where(l => !string.IsNullOrEmpty(l)).Distinct().Take(3).ToList();
        if (levels.Count > 0) parts.Add("levels: " + string.Join(", ", levels));

        var hosts = group.Select(g => g.HostCategory).Where(h => !string.IsNullOrEmpty(h)).Distinct().Take(2).ToList();
        if (hosts.Count > 0) parts.Add("hosted to " + string.Join(", ", hosts));

        var sampleIds = group.Take(2).Select(g => "#" + g.Id).ToList();
        parts.Add("e.g. " + string.Join(", ", sampleIds));

        return string.Join(" | ", parts);
    }

    #endregion

    #region MEP connectivity

    /// <summary>
    /// Only elements that expose a connector set count as MEP and toward the 500-element scan cap;
    /// elements without connectors are passed over without using up the cap. Listed lines stop at
    /// 20 even if more elements have open connectors.
    /// </summary>
    private static void AppendMepConnectivity(List<ElementInfo> infos, StringBuilder sb)
    {
        var scanned = 0;
        var mepElementCount = 0;
        var openLines = new List<string>();

        foreach (var info in infos)
        {
            if (scanned >= MaxMepElementsScanned)
                break;
            if (info.Element == null)
                continue;

            ConnectorSet? connectors = null;
            try
            {
                connectors = GetConnectors(info.Element);
            }
            catch
            {
            }

            if (connectors == null)
                continue;

            mepElementCount++;
            scanned++;

            var total = 0;
            var open = 0;
            try
            {
                foreach (Connector connector in connectors)
                {
                    total++;
                    // A connector whose state cannot be read is still counted in the total but not
                    // as open.
                    try { if (!connector.IsConnected) open++; } catch { }
                }
            }
            catch
            {
            }

            // Example: a pipe with 2 connectors, one unconnected, gives "- #<id> Pipes | 1 of 2
            // connector(s) open".
            if (open > 0 && openLines.Count < MaxOpenConnectorLines)
                openLines.Add($"- #{info.Id} {info.Category} | {open} of {total} connector(s) open");
        }

        if (mepElementCount == 0)
            return;

        sb.AppendLine();
        sb.AppendLine("=== MEP CONNECTIVITY ===");

        if (openLines.Count == 0)
        {
            sb.AppendLine($"All {mepElementCount} changed MEP element(s) have fully connected connectors.");
            return;
        }

        sb.AppendLine($"{openLines.Count} changed MEP element(s) have open (unconnected) connectors " +
                      "- confirm these are intended end-of-run terminations, not missed connections:");
        foreach (var line in openLines)
            sb.AppendLine(line);
    }

    /// <summary>
    /// Returns null for anything that is neither an MEP curve nor a family instance with an MEP
    /// model, which is how the caller tells non-MEP elements apart.
    /// </summary>
    private static ConnectorSet? GetConnectors(Element element)
    {
        if (element is MEPCurve curve)
            return curve.ConnectorManager?.Connectors;

        if (element is FamilyInstance fi)
        {
            var manager = fi.MEPModel?.ConnectorManager;
            return manager?.Connectors;
        }

        return null;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Prefers "Family: Type", falls back to the type name alone, then the element's own name, and
    /// finally an empty string if even that throws.
    /// </summary>
    private static string GetFamilyAndType(Document doc, Element element)
    {
        var typeId = element.GetTypeId();
        if (typeId != null && typeId != ElementId.InvalidElementId)
        {
            if (doc.GetElement(typeId) is ElementType type)
            {
                var familyName = type.FamilyName;
                var typeName = type.Name;
                if (!string.IsNullOrEmpty(familyName) && !string.IsNullOrEmpty(typeName))
                    return familyName + ": " + typeName;
                if (!string.IsNullOrEmpty(typeName))
                    return typeName;
            }
        }

        try { return element.Name; } catch { return ""; }
    }

    /// <summary>
    /// Uses the element's LevelId first and falls back to the instance reference level parameter,
    /// which covers elements whose LevelId is invalid.
    /// </summary>
    private static string? GetLevelName(Document doc, Element element)
    {
        var levelId = ElementId.InvalidElementId;

        try
        {
            if (element.LevelId != null && element.LevelId != ElementId.InvalidElementId)
                levelId = element.LevelId;
        }
        catch
        {
        }

        if (levelId == ElementId.InvalidElementId)
        {
            try
            {
                var param = element.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                if (param != null && param.HasValue)
                    levelId = param.AsElementId();
            }
            catch
            {
            }
        }

        if (levelId == null || levelId == ElementId.InvalidElementId) return null;

        var level = doc.GetElement(levelId) as Level;
        return level?.Name;
    }

    /// <summary>
    /// Worksets exist only in workshared documents, so the name is left null otherwise.
    /// </summary>
    private static string? GetWorksetName(Document doc, Element element)
    {
        if (!doc.IsWorkshared)
            return null;

        var worksetId = element.WorksetId;
        if (worksetId == null) return null;

        var table = doc.GetWorksetTable();
        var workset = table?.GetWorkset(worksetId);
        return workset?.Name;
    }

    /// <summary>
    /// Reads an element-id phase parameter and resolves it to a Phase name; a missing, empty or
    /// invalid value yields null.
    /// </summary>
    private static string? GetPhaseName(Document doc, Element element, BuiltInParameter bip)
    {
        var param = element.get_Parameter(bip);
        if (param == null || !param.HasValue) return null;

        var phaseId = param.AsElementId();
        if (phaseId == null || phaseId == ElementId.InvalidElementId) return null;

        var phase = doc.GetElement(phaseId) as Phase;
        return phase?.Name;
    }

    /// <summary>
    /// Coordinates are in Revit's internal feet. Example: min (0,0,0) and max (10,4,3) give "bbox
    /// ctr (5, 2, 1.5) size (10x4x3) ft".
    /// </summary>
    private static string? FormatBBox(BoundingBoxXYZ? box)
    {
        if (box?.Min == null || box.Max == null) return null;

        var center = (box.Min + box.Max) * 0.5;
        var size = box.Max - box.Min;
        return $"bbox ctr ({Round(center.X)}, {Round(center.Y)}, {Round(center.Z)}) " +
               $"size ({Round(size.X)}x{Round(size.Y)}x{Round(size.Z)}) ft";
    }

    /// <summary>
    /// One decimal with invariant culture keeps a dot as the decimal mark whatever the user's
    /// locale, e.g. 3.14159 becomes "3.1".
    /// </summary>
    private static string Round(double v) =>
        Math.Round(v, 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Cuts at 4000 characters, trims the trailing whitespace left at the cut, then appends a note,
    /// so the returned text can exceed the cap by the note's length.
    /// </summary>
    private static string Trim(string report)
    {
        var trimmed = report.TrimEnd();
        if (trimmed.Length <= MaxReportChars)
            return trimmed;

        return trimmed[..MaxReportChars].TrimEnd() + "\n... (change report truncated to fit the result size limit)";
    }

    /// <summary>
    /// Maps null or invalid ids to 0, which the host fields read as "no host".
    /// </summary>
    private static long GetIdValue(ElementId? elementId)
    {
        if (elementId == null || elementId == ElementId.InvalidElementId) return 0;
        return elementId.Value;
    }

    #endregion
}
