namespace App.Search
{
    /// <summary>One rewritten occurrence of a name in a source text, by its 1-based line.</summary>
    internal sealed class TextMatch
    {
        public int Line { get; set; }
    }
}
