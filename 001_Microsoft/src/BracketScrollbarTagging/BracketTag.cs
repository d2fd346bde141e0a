using Microsoft.VisualStudio.Text.Tagging;

namespace BracketScrollbarTagging
{
    /// <summary>
    /// Scrollbar mark of a matched bracket, drawn in the "BracketScrollbarHighlight" format.
    /// </summary>
    internal sealed class BracketTag : IOverviewMarkTag
    {
        public string MarkKindName => "BracketScrollbarHighlight";
    }
}
