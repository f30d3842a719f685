using Autodesk.Revit.DB;

namespace SoldaNex;

/// <summary>
/// Orchestrates the post-execution "<SHOW_VIEW>" capture: resolve what to capture and how,
/// materialise it (create and later delete a temporary 3D view when the active view is
/// unsuitable), export it, and always clean up the temporary view.
/// Never throws - a failure is reported back on the returned result.
/// </summary>
internal static class AutoViewCaptureService
{
    /// <summary>
    /// Returns null when there is nothing to show (no document, non-positive script version, no
    /// changed ids); otherwise always returns a result, with failures carried in Error.
    /// </summary>
    public static AutoCaptureResult? TryCapture(
        Document doc,
        IReadOnlyCollection<ElementId> changedElementIds,
        ElementId? activeViewId,
        int scriptVersion)
    {
        // No scoreable change / no valid document => nothing to show.
        if (doc == null || scriptVersion <= 0)
            return null;
        if (changedElementIds == null || changedElementIds.Count == 0)
            return null;

        try
        {
            // Resolver decides both the strategy and, for an existing view, its id and name; Skip
            // means no capture is wanted and yields null rather than a failed result.
            var resolution = ViewCaptureResolver.Resolve(doc, changedElementIds, activeViewId);
            if (resolution.Strategy == ViewCaptureStrategy.Skip)
                return null;

            var captureViewId = resolution.ViewId;
            ElementId? tempViewId = null;
            var viewName = resolution.ViewName;

            if (resolution.Strategy == ViewCaptureStrategy.TempIsometric3D)
            {
                // Creating the temporary view needs its own committed transaction so the export
                // below sees a real element; the using block ends it before export runs.
                using var transaction = new Transaction(doc, "SoldaNex Auto Capture View");
                transaction.Start();
                var temp = ViewCaptureResolver.CreateTemporaryIsometricView(doc, resolution.SectionBox, out viewName);
                if (temp == null)
                {
                    // Roll back so a half-created view is not left in the model when creation
                    // returns null.
                    transaction.RollBack();
                    return new AutoCaptureResult
                    {
                        Success = false,
                        Strategy = resolution.Strategy.ToString(),
                        Error = "Failed to create temporary 3D view"
                    };
                }

                tempViewId = temp.Id;
                // The temporary view replaces whatever id the resolver returned, and tempViewId
                // records it for deletion in the finally block.
                captureViewId = tempViewId;
                transaction.Commit();
            }

            // Guards strategies that resolved no usable view, so the exporter is never handed a
            // null or invalid id.
            if (captureViewId == null || captureViewId == ElementId.InvalidElementId)
            {
                return new AutoCaptureResult
                {
                    Success = false,
                    Strategy = resolution.Strategy.ToString(),
                    Error = "No capture view resolved"
                };
            }

            // The finally below runs on success, export failure and exceptions alike, so the
            // temporary view is deleted in every path after it was committed.
            try
            {
                var export = ViewImageExporter.ExportViewToBase64(doc, captureViewId);
                if (!export.Success)
                {
                    return new AutoCaptureResult
                    {
                        Success = false,
                        ViewName = viewName,
                        Strategy = resolution.Strategy.ToString(),
                        Error = export.Error ?? "Export failed"
                    };
                }

                return new AutoCaptureResult
                {
                    Success = true,
                    ViewName = viewName,
                    Strategy = resolution.Strategy.ToString(),
                    ImageBase64 = export.ImageBase64
                };
            }
            finally
            {
                // Best-effort cleanup of the temporary view. Must never replace the capture
                // result with a cleanup failure.
                if (resolution.RequiresTempViewCleanup && tempViewId != null)
                {
                    // Cleanup runs in a separate transaction after export; a failure here is
                    // swallowed so the already-built capture result is returned unchanged.
                    try
                    {
                        using var cleanup = new Transaction(doc, "SoldaNex Auto Capture Cleanup");
                        cleanup.Start();
                        doc.Delete(tempViewId);
                        cleanup.Commit();
                    }
                    catch (Exception)
                    {
                        // Ignore - the worst case is an orphaned temporary view.
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any unexpected exception becomes a failed result; no Strategy is set because the
            // failure may come before resolution.
            return new AutoCaptureResult
            {
                Success = false,
                Error = ex.Message
            };
        }
    }
}
