using Autodesk.Revit.DB;

namespace SoldaNex;

/// <summary>
/// Post-execution auto-capture for scripts that CREATED new view(s): render the most
/// representative created view and attach it, so the post-check model sees the result.
/// Never throws; a failure is reported back on the returned result rather than failing
/// the already-successful execution.
/// </summary>
internal static class CreatedViewCaptureService
{
    // The ViewType set considered renderable for a created-view capture.
    private static readonly HashSet<ViewType> ExportableViewTypes = new()
    {
        ViewType.FloorPlan,
        ViewType.CeilingPlan,
        ViewType.EngineeringPlan,
        ViewType.AreaPlan,
        ViewType.Section,
        ViewType.Elevation,
        ViewType.Detail,
        ViewType.ThreeD,
        ViewType.DraftingView,
        ViewType.Rendering,
        ViewType.Walkthrough,
        ViewType.DrawingSheet
    };

    /// <summary>
    /// Pick the view to show for a script that created elements: among the newly added
    /// non-template views of an exportable type, the first 3D view wins, then the first
    /// section or elevation, then the first plan, and otherwise the first created view at all.
    /// </summary>
    public static AutoCaptureResult? TryCaptureCreatedView(
        Document doc,
        IReadOnlyCollection<ElementId>? addedElementIds)
    {
        // Returns null when no views were created or none is exportable; export or lookup failures
        // return a failed result instead.
        if (doc == null || addedElementIds == null || addedElementIds.Count == 0)
            return null;

        try
        {
            var selected = SelectRepresentativeCreatedView(doc, addedElementIds);
            if (selected == null)
                return null;

            var export = ViewImageExporter.ExportViewToBase64(doc, selected.Id);
            if (!export.Success)
            {
                return new AutoCaptureResult
                {
                    Success = false,
                    ViewName = selected.Name ?? "Created View",
                    Strategy = "CreatedView",
                    Error = export.Error ?? "Export failed"
                };
            }

            return new AutoCaptureResult
            {
                Success = true,
                ViewName = selected.Name ?? "Created View",
                Strategy = "CreatedView",
                ImageBase64 = export.ImageBase64
            };
        }
        catch (Exception ex)
        {
            return new AutoCaptureResult
            {
                Success = false,
                Strategy = "CreatedView",
                Error = ex.Message
            };
        }
    }

    private static View? SelectRepresentativeCreatedView(Document doc, IReadOnlyCollection<ElementId> addedElementIds)
    {
        View? firstCandidate = null;
        View? planCandidate = null;
        View? sectionCandidate = null;
        View? threeDCandidate = null;

        foreach (var elementId in addedElementIds)
        {
            if (elementId == null || elementId == ElementId.InvalidElementId)
                continue;

            Element? element = null;
            try
            {
                element = doc.GetElement(elementId);
            }
            catch
            {
                // An id that cannot be looked up is skipped rather than aborting the selection.
                continue;
            }

            if (element is not View candidateView)
                continue;
            // Templates are excluded because they are not views that show the model.
            if (candidateView.IsTemplate)
                continue;
            if (!ExportableViewTypes.Contains(candidateView.ViewType))
                continue;

            if (firstCandidate == null)
                firstCandidate = candidateView;

            // Drafting, detail, rendering, walkthrough and sheet views can only win through
            // firstCandidate, when no 3D, section, elevation or plan view was created.
            switch (candidateView.ViewType)
            {
                case ViewType.ThreeD:
                    if (threeDCandidate == null)
                        threeDCandidate = candidateView;
                    break;
                case ViewType.Section:
                case ViewType.Elevation:
                    if (sectionCandidate == null)
                        sectionCandidate = candidateView;
                    break;
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                    if (planCandidate == null)
                        planCandidate = candidateView;
                    break;
            }
        }

        // Priority: 3D view > section/elevation > plan > any created view at all.
        if (threeDCandidate != null)
            return threeDCandidate;
        if (sectionCandidate != null)
            return sectionCandidate;
        if (planCandidate != null)
            return planCandidate;
        return firstCandidate;
    }
}
