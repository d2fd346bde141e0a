namespace Declarations
{
    /// <summary>
    /// One declaration with its start, end, id, parent id, kind, parent name, parent kind, member
    /// kind and access.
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
        private int id;
        private int parentId;
        private string parentName;
        private string parentKind;
        private string memberKind;
        private string access;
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

        public int GetId()
        {
            return id;
        }

        public void SetId(int value)
        {
            id = value;
        }

        public int GetParentId()
        {
            return parentId;
        }

        /// <summary>
        /// The parent id is stored apart from line and column, and nothing here keeps the two consistent.
        /// </summary>
        public void SetParentId(int value)
        {
            parentId = value;
        }

        public string GetParentName()
        {
            return parentName;
        }

        public void SetParentName(string value)
        {
            parentName = value;
        }

        public string GetParentKind()
        {
            return parentKind;
        }

        public void SetParentKind(string value)
        {
            parentKind = value;
        }

        public string GetMemberKind()
        {
            return memberKind;
        }

        public void SetMemberKind(string value)
        {
            memberKind = value;
        }

        public string GetAccess()
        {
            return access;
        }

        public void SetAccess(string value)
        {
            access = value;
        }
    }
}
