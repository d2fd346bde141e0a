using System.Windows.Forms;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// The WinForms panel into which PlaceholderDesignerControl reparents a native window; it
    /// clips its children so the native window paints over no other part of the panel.
    /// </summary>
    internal sealed class NativeWindowHost : Panel
    {
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x02000000; // WS_CLIPCHILDREN
                return cp;
            }
        }
    }
}
