/*
 * Supplies each C/C++, C# or Basic text view with a bracket tagger built from the
 * "BracketHighlight" classification type and the buffer's aggregated classifier. The tagger is
 * stored in the view's property bag, keyed by its type, so repeated requests on the same view get
 * the same instance.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using System.Windows;

namespace BracketHighlightTagging
{
    [Export(typeof(IViewTaggerProvider))]
    [TagType(typeof(ClassificationTag))]
    [ContentType("C/C++")]
    [ContentType("CSharp")]
    [ContentType("Basic")]
    internal sealed class BracketHighlightTaggerProvider : IViewTaggerProvider
    {
        [Import]
        internal IClassificationTypeRegistryService ClassificationTypeRegistry = null;

        [Import]
        internal IClassifierAggregatorService ClassifierAggregator = null;

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (textView == null || buffer == null)
            {
                return null;
            }
            // Only the view's own top-level buffer is tagged; any other buffer passed in gets
            // null.
            if (buffer != textView.TextBuffer) // Don't produce results for projections.
            {
                return null;
            }

            var classificationType = ClassificationTypeRegistry.GetClassificationType("BracketHighlight");

            var classifier = ClassifierAggregator.GetClassifier(buffer);

            // If the stored tagger is not an ITagger<T> for the requested T, the as cast gives
            // null instead of throwing.
            return textView.Properties.GetOrCreateSingletonProperty(typeof(BracketTagger), () => new BracketTagger(textView, buffer, classificationType, classifier)) as ITagger<T>;
        }
    }
}
