namespace Declarations
{
    /// <summary>
    /// One declaration with its start and end lines, doc comment, nesting depth, id, parent id,
    /// kind, parent name, parent kind, member kind and access.
    /// Numbers default to 0 and strings to null until set, and nothing here is announced on change.
    /// </summary>
    internal sealed class Declaration
    {
        private int line;
        private int endLine;
        private string docComment;
        private string declarationText;
        private string kind;
        private int depth;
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

        public int GetEndLine()
        {
            return endLine;
        }

        /// <summary>
        /// The end line is not checked to fall after the start.
        /// </summary>
        public void SetEndLine(int value)
        {
            endLine = value;
        }

        public string GetDocComment()
        {
            return docComment;
        }

        public void SetDocComment(string value)
        {
            docComment = value;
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

        public int GetDepth()
        {
            return depth;
        }

        public void SetDepth(int value)
        {
            depth = value;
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
        /// The parent id is stored apart from the start and end lines, and nothing here keeps them consistent.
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
