namespace App.Records
{
    /// <summary>A rewritten file: its path, the first line changed and the count of changes.</summary>
    public sealed class ScanRecord
    {
        public string Label { get; set; }
        public int Ordinal { get; set; }
        public int Total { get; set; }
    }
}
