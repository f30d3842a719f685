namespace SoldaNex
{
    /// <summary>
    /// How ViewCaptureResolver chose the view to capture after a change; Skip when nothing is captured.
    /// </summary>
    public enum ViewCaptureStrategy
    {
        Skip,
        OwnerViewId,
        ChangedView,
        LevelPlan,
        TempIsometric3D,
        ActiveView
    }
}
