using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Media;
using System.Windows;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace BracketScrollbarHighlighting
{
    /// <summary>
    /// Defines an editor format with a green background and foreground for matching brackets shown in the scrollbar.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("BracketScrollbarHighlight")]
    [UserVisible(true)]
    internal sealed class BracketScrollbarHighlightFormat : EditorFormatDefinition
    {
        /// <summary>
        /// Green marks for matching brackets, with the lighter shade as background and the darker
        /// as foreground. UserVisible lets users change both colors.
        /// </summary>
        public BracketScrollbarHighlightFormat()
        {
            this.BackgroundColor = Color.FromRgb(96, 192, 96);
            this.ForegroundColor = Color.FromRgb(64, 160, 64);
            this.DisplayName = "Brace Matching Scrollbar";
        }
    }
}
