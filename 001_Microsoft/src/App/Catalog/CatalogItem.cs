using System.Collections.Generic;
using App.Search;

namespace App.Catalog
{
    /// <summary>A project file that a window rename rewrites, and the file it becomes.</summary>
    internal sealed class CatalogItem
    {
        public string SourceName { get; set; }
        public string TargetName { get; set; }
        public string NewText { get; set; }
        public List<TextMatch> Matches { get; } = new List<TextMatch>();
        public int Occurrences
        {
            get { return Matches.Count; }
        }
    }
}
