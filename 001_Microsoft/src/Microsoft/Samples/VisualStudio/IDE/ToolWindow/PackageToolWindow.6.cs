using Microsoft.VisualStudio.Shell;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PackageToolWindow : AsyncPackage
    {
        #region Nested Types

        private partial class IDefinitionLocation
        {
            /// <summary>
            /// The path is kept in the description field; there is no separate member.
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
