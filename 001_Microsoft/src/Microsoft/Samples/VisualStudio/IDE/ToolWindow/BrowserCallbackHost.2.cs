using System.Runtime.InteropServices;
using FileExplorer;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Exposed to script in the browser view.
    /// Forwards navigation requests to the owning declaration tree control.
    /// </summary>
    [ComVisible(true)]
    public sealed class BrowserCallbackHost
    {
        private readonly DeclarationTreeControl _owner;

        internal BrowserCallbackHost(DeclarationTreeControl owner)
        {
            _owner = owner;
        }

        public void NavigateToFile(string filePath, int lineNumber)
        {
            // With no owner, calls from script do nothing instead of throwing.
            if (_owner != null)
                _owner.NavigateToSource(filePath, lineNumber);
        }

        public void NavigateToClass(string className)
        {
            // Blank or whitespace-only names are ignored, and surrounding spaces are trimmed
            // before the tree lookup.
            if (_owner != null && !string.IsNullOrWhiteSpace(className))
                _owner.SelectNode(className.Trim());
        }
    }
}
