// STAND-IN for WPF (PresentationCore), which Mono does not have: see PresentationFramework/Types.cs.
namespace System.Windows
{
    public struct Duration
    {
        private readonly TimeSpan timeSpan;
        public Duration(TimeSpan timeSpan) { this.timeSpan = timeSpan; }
    }
}

namespace System.Windows.Media
{
    // The type of the ribbon button's images in the Revit stand-in (RevitAPIUI).
    public abstract class ImageSource { }
}
