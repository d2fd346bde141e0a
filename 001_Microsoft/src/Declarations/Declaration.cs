namespace Declarations
{
    /// <summary>
    /// One declaration with its start, end, offset, kind, modifiers, type, owner and comment.
    /// Numbers default to 0 and strings to null until set, and nothing here is announced on change.
    /// </summary>
    internal sealed class Declaration
    {
        private int line;
        private int column;
        private string name;
        private string declarationText;
        private string kind;
        private int endLine;
        private int endColumn;
        private int offset;
        private string modifiers;
        private string typeName;
        private string owner;
        private string comment;
        public int GetLine()
        {
            return line;
        }

        public void SetLine(int value)
        {
            line = value;
        }

        public int GetColumn()
        {
            return column;
        }

        public void SetColumn(int value)
        {
            column = value;
        }

        public string GetName()
        {
            return name;
        }

        public void SetName(string value)
        {
            name = value;
        }

        public string DeclarationText
        {
            get { return declarationText; }
            set { declarationText = value; }
        }

        public string GetKind()
        {
            return kind;
        }

        public void SetKind(string value)
        {
            kind = value;
        }

        public int GetEndLine()
        {
            return endLine;
        }

        /// <summary>
        /// The end position is not checked to fall after the start.
        /// </summary>
        public void SetEndLine(int value)
        {
            endLine = value;
        }

        public int GetEndColumn()
        {
            return endColumn;
        }

        public void SetEndColumn(int value)
        {
            endColumn = value;
        }

        public int GetOffset()
        {
            return offset;
        }

        /// <summary>
        /// Offset is stored apart from line and column, and nothing here keeps the two consistent.
        /// </summary>
        public void SetOffset(int value)
        {
            offset = value;
        }

        public string GetModifiers()
        {
            return modifiers;
        }

        public void SetModifiers(string value)
        {
            modifiers = value;
        }

        public string GetTypeName()
        {
            return typeName;
        }

        public void SetTypeName(string value)
        {
            typeName = value;
        }

        public string GetOwner()
        {
            return owner;
        }

        public void SetOwner(string value)
        {
            owner = value;
        }

        public string GetComment()
        {
            return comment;
        }

        public void SetComment(string value)
        {
            comment = value;
        }
    }
}
