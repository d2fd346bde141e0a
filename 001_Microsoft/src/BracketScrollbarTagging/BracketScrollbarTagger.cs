using System;
using System.Collections.Generic;
using System.Linq;
using BracketHighlightTagging;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace BracketScrollbarTagging
{
    /// <summary>
    /// Passes the view's bracket spans on as scrollbar marks.
    /// </summary>
    internal sealed class BracketScrollbarTagger : ITagger<BracketTag>
    {
        private static readonly BracketTag Tag = new BracketTag();
        private readonly BracketTagger _bracketTagger;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public BracketScrollbarTagger(BracketTagger bracketTagger)
        {
            _bracketTagger = bracketTagger;
            _bracketTagger.TagsChanged += (s, e) => TagsChanged?.Invoke(this, e);
        }

        public IEnumerable<ITagSpan<BracketTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return _bracketTagger.GetSpans(spans).Select(s => new TagSpan<BracketTag>(s, Tag));
        }
    }
}
