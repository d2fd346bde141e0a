using Microsoft.VisualStudio.Shell;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PackageToolWindow : AsyncPackage
    {
        #region Nested Types

        private partial class IDefinitionLocation
        {
            /// <summary>
            /// The picker's display label is kept in the description field; the path is in Text.
            /// </summary>
            public string GetFilePath() { return this.description; }
            /// <summary>
            /// Any value, null included, replaces description as given.
            /// </summary>
            public void SetFilePath(string a) { this.description = a; }
        }

        #endregion
    }
}
