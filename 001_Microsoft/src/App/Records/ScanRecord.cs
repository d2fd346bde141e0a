namespace App.Records
{
    /// <summary>A rewritten file: its path, the first line changed and the count of changes.</summary>
    public sealed class ScanRecord
    {
        public string FilePath { get; set; }
        public int FirstLine { get; set; }
        public int MatchCount { get; set; }
    }
}
