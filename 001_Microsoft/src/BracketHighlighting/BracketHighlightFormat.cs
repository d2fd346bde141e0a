/*
 * Gives the "BracketHighlight" classification a bold format that users can see and change under
 * its display name, ordered after high-priority formats.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;

namespace BracketHighlighting
{
    [Export(typeof(Microsoft.VisualStudio.Text.Classification.EditorFormatDefinition))]
    [Name("BracketHighlight")]
    [UserVisible(true)]
    [OrderAttribute(After = Priority.High)]
    [ClassificationType(ClassificationTypeNames = "BracketHighlight")]
    internal sealed class BracketHighlightFormat : Microsoft.VisualStudio.Text.Classification.ClassificationFormatDefinition
    {
        public BracketHighlightFormat()
        {
            // Only the weight is set and no colors are given, so this format changes boldness
            // alone.
            this.IsBold = true;
            this.DisplayName = "Brace Matching (My extension)";
        }
    }
}
