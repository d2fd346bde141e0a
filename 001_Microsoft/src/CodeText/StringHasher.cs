namespace CodeText
{
    /// <summary>
    /// The 32-bit FNV-1a hash the compiler uses for switch statements on strings; the case
    /// constants in CodeTextHelper were made with it. Null hashes to 0.
    /// </summary>
    internal static class StringHasher
    {
        internal static uint ComputeStringHash(string text)
        {
            uint hash = 0;
            if (text != null)
            {
                hash = 2166136261u;
                foreach (char c in text)
                {
                    hash = unchecked((c ^ hash) * 16777619u);
                }
            }
            return hash;
        }
    }
}
