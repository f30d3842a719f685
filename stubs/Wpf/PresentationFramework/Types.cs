// STAND-IN for WPF (PresentationFramework), which Mono does not have. Mono compiles a whole method at
// once, so a method that calls StatusToast fails unless StatusToast's static fields can be laid out.
// These empty types let that class load; showing a toast still fails here (no window is rebuilt).
namespace System.Windows
{
    public class Window { }
}

namespace System.Windows.Controls
{
    public class TextBlock { }
}
