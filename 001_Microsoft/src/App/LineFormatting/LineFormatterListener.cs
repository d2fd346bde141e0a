using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;

namespace App.LineFormatting
{
    /// <summary>
    /// The editor creates one LineFormatter for each editable C/C++ view; the formatter detaches
    /// itself when the view closes.
    /// </summary>
    [Export(typeof(IWpfTextViewCreationListener))]
    [ContentType("C/C++")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class LineFormatterListener : IWpfTextViewCreationListener
    {
        [Import]
        internal ITextUndoHistoryRegistry UndoHistoryRegistry { get; set; }

        public void TextViewCreated(IWpfTextView textView)
        {
            new LineFormatter(textView, UndoHistoryRegistry);
        }
    }
}
