using Microsoft.VisualStudio.Shell;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PackageToolWindow : AsyncPackage
    {
        #region Nested Types

        private partial class IDefinitionLocation
        {
            /// <summary>
            /// The picker's display label; the path is in FilePath.
            /// </summary>
            public string GetLabel() { return this.label; }
            /// <summary>
            /// Any value, null included, replaces the label as given.
            /// </summary>
            public void SetLabel(string label) { this.label = label; }
        }

        #endregion
    }
}
