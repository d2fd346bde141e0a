/*
 * Supplies C/C++, C# and Basic views with a scrollbar tagger for BracketTag tags that wraps the
 * view's bracket highlight tagger. The inner tagger and the wrapper each live in the view's
 * property bag, keyed by their own types, so each view has one of each.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text;

namespace BracketScrollbarTagging
{
    [Export(typeof(IViewTaggerProvider))]
    [TagType(typeof(BracketTag))]
    [ContentType("C/C++")]
    [ContentType("CSharp")]
    [ContentType("Basic")]
    internal sealed class BracketScrollbarTaggerProvider : IViewTaggerProvider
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
            if (buffer != textView.TextBuffer) // Don't produce results for projections.
            {
                return null;
            }

            var classificationType = ClassificationTypeRegistry.GetClassificationType("BracketHighlight");

            var classifier = ClassifierAggregator.GetClassifier(buffer);

            // This uses the same type key as BracketHighlightTaggerProvider, so whichever provider
            // runs first creates the BracketTagger and the other reuses it, and both kinds of tags
            // come from one instance.
            var bracketTagger = textView.Properties.GetOrCreateSingletonProperty(typeof(BracketHighlightTagging.BracketTagger), () => new BracketHighlightTagging.BracketTagger(textView, buffer, classificationType, classifier));
            return textView.Properties.GetOrCreateSingletonProperty(typeof(BracketScrollbarTagger), () => new BracketScrollbarTagger(bracketTagger)) as ITagger<T>;
        }
    }
}
