using System;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public class WindowStatus
    {
        public event EventHandler StatusChange;
    }
}
