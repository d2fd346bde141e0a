/*
 * Holds the state shared while indexing declarations: a keyword list, a growing declaration list,
 * a set of names already seen, and a capacity number. The collections are created once in the
 * constructor and handed out by reference, so callers add to them in place rather than replacing
 * them.
 */
using System;
using System.Collections.Generic;

using Declarations;

namespace DeclarationIndexes
{
    internal sealed class DeclarationIndex
    {
        public DeclarationIndex(List<string> keywords)
        {
            // A null keyword list becomes an empty one, so GetKeywords never returns null.
            SetKeywords(keywords ?? new List<string>());
            SetDeclarations(new List<Declaration>());
            // Ordinal comparison makes the name check case-sensitive and culture-independent, so
            // "Foo" and "foo" are distinct entries.
            SetSeenNames(new HashSet<string>(StringComparer.Ordinal));
        }

        public List<string> GetKeywords()
        {
            return keywords;
        }

        private void SetKeywords(List<string> value)
        {
            keywords = value;
        }

        public List<Declaration> GetDeclarations()
        {
            return declarations;
        }

        private void SetDeclarations(List<Declaration> value)
        {
            declarations = value;
        }

        public HashSet<string> GetSeenNames()
        {
            return seenNames;
        }

        private void SetSeenNames(HashSet<string> value)
        {
            seenNames = value;
        }

        public int GetCapacity()
        {
            return capacity;
        }

        public void SetCapacity(int value)
        {
            // Capacity is 0 until set, and nothing here checks it against the declaration count.
            capacity = value;
        }

        private List<string> keywords;
        private List<Declaration> declarations;
        private HashSet<string> seenNames;
        private int capacity;
    }
}
