using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace BracketHighlightTagging
{
    /// <summary>
    /// Follows the caret and tags the bracket beside it and its partner. Brackets that the
    /// classifier marks as comment or string are skipped.
    /// </summary>
    internal sealed class BracketTagger : ITagger<ClassificationTag>
    {
        private const string Open = "([{", Close = ")]}";
        private readonly ITextView _textView;
        private readonly ITextBuffer _buffer;
        private readonly ClassificationTag _tag;
        private readonly IClassifier _classifier;
        private SnapshotSpan[] _spans = new SnapshotSpan[0];

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public BracketTagger(ITextView textView, ITextBuffer buffer, IClassificationType classificationType, IClassifier classifier)
        {
            _textView = textView;
            _buffer = buffer;
            _tag = new ClassificationTag(classificationType);
            _classifier = classifier;
            _textView.Caret.PositionChanged += (s, e) => Update();
            _textView.LayoutChanged += (s, e) => { if (e.NewSnapshot != e.OldSnapshot) Update(); };
            Update();
        }

        public IEnumerable<ITagSpan<ClassificationTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            return GetSpans(spans).Select(s => new TagSpan<ClassificationTag>(s, _tag));
        }

        /// <summary>
        /// The two bracket spans, in the snapshot of the request, that meet the requested spans.
        /// </summary>
        internal IEnumerable<SnapshotSpan> GetSpans(NormalizedSnapshotSpanCollection spans)
        {
            if (spans.Count == 0)
                return Enumerable.Empty<SnapshotSpan>();
            return _spans.Select(s => s.TranslateTo(spans[0].Snapshot, SpanTrackingMode.EdgeExclusive)).Where(s => spans.IntersectsWith(new NormalizedSnapshotSpanCollection(s))).ToList();
        }

        private void Update()
        {
            var snapshot = _buffer.CurrentSnapshot;
            var caret = _textView.Caret.Position.Point.GetPoint(_buffer, PositionAffinity.Predecessor);
            bool hadSpans = _spans.Length > 0;
            _spans = new SnapshotSpan[0];
            if (caret.HasValue)
            {
                // The bracket after the caret comes first, then the one before it.
                foreach (int at in new[] { caret.Value.Position, caret.Value.Position - 1 })
                {
                    int partner = at >= 0 && at < snapshot.Length ? FindPartner(i => snapshot[i], snapshot.Length, at, i => IsCommentOrString(snapshot, i)) : -1;
                    if (partner >= 0)
                    {
                        _spans = new[] { new SnapshotSpan(snapshot, at, 1), new SnapshotSpan(snapshot, partner, 1) };
                        break;
                    }
                }
            }
            if (hadSpans || _spans.Length > 0)
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }

        /// <summary>
        /// Position of the bracket that pairs with the one at <paramref name="at"/>, or -1 when
        /// that is no bracket, is skipped, or has no partner. Skipped brackets are not counted.
        /// </summary>
        internal static int FindPartner(Func<int, char> text, int length, int at, Func<int, bool> skip)
        {
            char c = text(at);
            int kind = Open.IndexOf(c), step = 1;
            if (kind < 0)
            {
                kind = Close.IndexOf(c);
                step = -1;
            }
            if (kind < 0 || skip(at))
                return -1;
            char other = step > 0 ? Close[kind] : Open[kind];
            for (int i = at + step, depth = 1; i >= 0 && i < length; i += step)
            {
                char d = text(i);
                if ((d == c || d == other) && !skip(i) && (depth += d == c ? 1 : -1) == 0)
                    return i;
            }
            return -1;
        }

        private bool IsCommentOrString(ITextSnapshot snapshot, int position)
        {
            if (_classifier == null)
                return false;
            foreach (var span in _classifier.GetClassificationSpans(new SnapshotSpan(snapshot, position, 1)))
            {
                if (span.Span.Contains(position) &&
                    (span.ClassificationType.IsOfType(PredefinedClassificationTypeNames.Comment) || span.ClassificationType.IsOfType(PredefinedClassificationTypeNames.String)))
                    return true;
            }
            return false;
        }
    }
}
