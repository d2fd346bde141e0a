/*
 * Supporting helpers for the HTML renderer. They turn declarations and their kind strings into
 * anchors, labels and style classes. They decide whether a symbol and its ancestor chain carry
 * names fit to show, and they pull names, return types, parameter lists, initializers, array
 * suffixes and comments out of raw declaration text. Every fixed string, including each kind value
 * compared against, comes from StringTable lookups, so a kind matches only when it equals a table
 * entry exactly. The text parsers are separate scans that track bracket depth to ignore separators
 * nested in brackets, and none keeps state between calls; RenderDocumentPage writes a node's
 * children into a tree builder and a details builder in one pass and wraps both in the page frame.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;

namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        /// <summary>
        /// Returns the text unchanged unless it is null, empty or only whitespace, in which case a
        /// fixed table string is used instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FallbackIfBlank(string text)
        {
            if (!string.IsNullOrWhiteSpace(text)) return text;
            return StringTable.StringTable.Lookup(42818);
        }
        /// <summary>
        /// Builds the anchor from a prefix, the line number, a separator and the absolute hash code
        /// of the declaration text, with null text hashed as empty. The line keeps declarations on
        /// different lines apart, and the hash separates different texts on one line. It differs
        /// from BuildMemberAnchor only in the prefix entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
private static string BuildTypeAnchor(Declarations.Declaration declaration) { return StringTable.StringTable.Lookup(53288) + declaration.GetLine() + StringTable.StringTable.Lookup(294) + Math.Abs((declaration.DeclarationText ?? string.Empty).GetHashCode()); }

        /// <summary>
        /// Same layout as BuildTypeAnchor with a different prefix, so a type and a member on the
        /// same line with the same text still get distinct anchors.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
private static string BuildMemberAnchor(Declarations.Declaration declaration) { return StringTable.StringTable.Lookup(53302) + declaration.GetLine() + StringTable.StringTable.Lookup(294) + Math.Abs((declaration.DeclarationText ?? string.Empty).GetHashCode()); }


        /// <summary>
        /// Three-way split: one kind gets its own class, four other kinds share a second class, and
        /// every other value, null included, falls to a third.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ClassifyVisibility(string kind)
        {
            if (kind == StringTable.StringTable.Lookup(2254)) return StringTable.StringTable.Lookup(53318);
            if (kind == StringTable.StringTable.Lookup(2198) || kind == StringTable.StringTable.Lookup(2212) || kind == StringTable.StringTable.Lookup(2228) || kind == StringTable.StringTable.Lookup(2242))
                return StringTable.StringTable.Lookup(53326);
            return StringTable.StringTable.Lookup(53336);
        }

        /// <summary>
        /// Maps the same five kinds tested in ClassifyVisibility to one label each; any other kind,
        /// including null or blank, gets the shared default label.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetKindLabel(string kind)
        {
            if (kind == StringTable.StringTable.Lookup(2254)) return StringTable.StringTable.Lookup(16586);
            if (kind == StringTable.StringTable.Lookup(2198)) return StringTable.StringTable.Lookup(53348);
            if (kind == StringTable.StringTable.Lookup(2212)) return StringTable.StringTable.Lookup(53354);
            if (kind == StringTable.StringTable.Lookup(2228)) return StringTable.StringTable.Lookup(53364);
            if (kind == StringTable.StringTable.Lookup(2242)) return StringTable.StringTable.Lookup(53372);
            return StringTable.StringTable.Lookup(2308);
        }

        /// <summary>
        /// Wider version of GetKindLabel covering fifteen kinds, and for the five kinds both
        /// methods know it returns the same labels. An unknown kind that is not blank is shown as
        /// given. Only null or blank input falls back to the default label that GetKindLabel also
        /// uses.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetKindDisplayName(string kind)
        {
            if (kind == StringTable.StringTable.Lookup(16782)) return StringTable.StringTable.Lookup(17458);
            if (kind == StringTable.StringTable.Lookup(16846)) return StringTable.StringTable.Lookup(53388);
            if (kind == StringTable.StringTable.Lookup(16686)) return StringTable.StringTable.Lookup(17338);
            if (kind == StringTable.StringTable.Lookup(16896)) return StringTable.StringTable.Lookup(17492);
            if (kind == StringTable.StringTable.Lookup(2198)) return StringTable.StringTable.Lookup(53348);
            if (kind == StringTable.StringTable.Lookup(16650)) return StringTable.StringTable.Lookup(53412);
            if (kind == StringTable.StringTable.Lookup(2228)) return StringTable.StringTable.Lookup(53364);
            if (kind == StringTable.StringTable.Lookup(16872)) return StringTable.StringTable.Lookup(53400);
            if (kind == StringTable.StringTable.Lookup(16618)) return StringTable.StringTable.Lookup(53380);
            if (kind == StringTable.StringTable.Lookup(16940)) return StringTable.StringTable.Lookup(17526);
            if (kind == StringTable.StringTable.Lookup(16814)) return StringTable.StringTable.Lookup(17422);
            if (kind == StringTable.StringTable.Lookup(2254)) return StringTable.StringTable.Lookup(16586);
            if (kind == StringTable.StringTable.Lookup(2212)) return StringTable.StringTable.Lookup(53354);
            if (kind == StringTable.StringTable.Lookup(16972)) return StringTable.StringTable.Lookup(17562);
            if (kind == StringTable.StringTable.Lookup(2242)) return StringTable.StringTable.Lookup(53372);
            if (!string.IsNullOrWhiteSpace(kind)) return kind;
            return StringTable.StringTable.Lookup(2308);
        }

        /// <summary>
        /// Never returns null: a null declaration, or a text from which CodeTextHelper yields no
        /// name, gives an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetDeclaredName(Declarations.Declaration declaration)
        {
            if (declaration != null)
            {
                string name = CodeText.CodeTextHelper.ExtractDeclaredName(declaration.DeclarationText);
                if (name != null) return name;
                return string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// A name is hidden when it is blank, starts with one table entry, or contains either of
        /// two others anywhere; all tests are ordinal, so they are case-sensitive and
        /// culture-independent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsUserVisibleName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return
                !name.StartsWith(StringTable.StringTable.Lookup(294), StringComparison.Ordinal) &&
                name.IndexOf(StringTable.StringTable.Lookup(52974), StringComparison.Ordinal) < 0 &&
                name.IndexOf(StringTable.StringTable.Lookup(53012), StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Walks up the parent chain by id and returns false as soon as the declaration or an
        /// ancestor has a non-blank name that IsUserVisibleName rejects; blank names are passed
        /// over, not treated as hidden. The walk ends at parent id 0, at an id with no match in the
        /// list, or at once when the list is null, and each of these gives true, as a null
        /// declaration does. Each step is a linear search of the list, so cost grows with depth
        /// times list size.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
private static bool HasOnlyVisibleAncestors(Declarations.Declaration declaration, List<Declarations.Declaration> declarations) { ParentMatcher matcher = new ParentMatcher(); if (declaration == null) return true; string name = GetSymbolName(declaration); if (!string.IsNullOrWhiteSpace(name) && !IsUserVisibleName(name)) return false; matcher.parentId = declaration.GetParentId(); while (matcher.parentId != 0 && declarations != null) { Declarations.Declaration parent = declarations.FirstOrDefault(matcher.MatchesParent); if (parent == null) break; string parentName = GetSymbolName(parent); if (!string.IsNullOrWhiteSpace(parentName) && !IsUserVisibleName(parentName)) return false; matcher.parentId = parent.GetParentId(); } return true; }

        /// <summary>
        /// Exposure rests only on the name rule applied by HasOnlyVisibleAncestors to the symbol
        /// and its ancestors.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsExposedSymbol(Declarations.Declaration declaration, List<Declarations.Declaration> declarations) => HasOnlyVisibleAncestors(declaration, declarations);

        /// <summary>
        /// A null node yields the error page instead. Children are written at depth 0 with one
        /// counter passed by ref, so any count WriteNode keeps carries over from one child to the
        /// next, and each child receives both the tree and details builders. The kind class is the
        /// first annotation's member kind in lower case, and the label leaves its default only for
        /// two kinds; without annotations both keep their defaults. The node name and kind text are
        /// HTML-encoded before going into the fixed markup, which places HeaderNote, the tree, the
        /// details and FooterNote in that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string RenderDocumentPage(Explorer.Tree.TreeNodeViewModel node,
Func<string, string> linkResolver
) { if (node == null) return RenderError(StringTable.StringTable.Lookup(53420)); StringBuilder treeHtml = new StringBuilder(); StringBuilder detailsHtml = new StringBuilder(); int nodeIndex = 0; if (node.Children != null) { foreach (Explorer.Tree.TreeNodeViewModel child in node.Children) WriteNode(child, 0, treeHtml, detailsHtml, ref nodeIndex, linkResolver); } string kindClass = StringTable.StringTable.Lookup(53436); string kindLabel = StringTable.StringTable.Lookup(17030); if (node.GetAnnotations() != null && node.GetAnnotations().Count > 0) { Declarations.Declaration first = node.GetAnnotations()[0]; kindClass = first.GetMemberKind().ToLowerInvariant(); if (first.GetMemberKind() == StringTable.StringTable.Lookup(2212)) kindLabel = StringTable.StringTable.Lookup(17036); else if (first.GetMemberKind() == StringTable.StringTable.Lookup(2228)) kindLabel = StringTable.StringTable.Lookup(17042); } StringBuilder html = new StringBuilder(); html.AppendLine(StringTable.StringTable.Lookup(15008)); html.AppendLine(StringTable.StringTable.Lookup(49622)); html.AppendLine(StringTable.StringTable.Lookup(49664)); html.AppendLine(StringTable.StringTable.Lookup(49680)); html.AppendLine(StringTable.StringTable.Lookup(49740)); html.Append(StringTable.StringTable.Lookup(49862)).Append(HtmlEncode(node.Name)).AppendLine(StringTable.StringTable.Lookup(53450)); html.AppendLine(StringTable.StringTable.Lookup(49908)); html.AppendLine(HeaderNote); html.AppendLine(StringTable.StringTable.Lookup(53486)); html.AppendLine(StringTable.StringTable.Lookup(49934)); html.AppendLine(StringTable.StringTable.Lookup(3042)); html.AppendLine(StringTable.StringTable.Lookup(7022)); html.AppendLine(StringTable.StringTable.Lookup(65806)); html.AppendLine(StringTable.StringTable.Lookup(65866)); html.AppendLine(StringTable.StringTable.Lookup(65954)); html.Append(StringTable.StringTable.Lookup(66038)).Append(HtmlEncode(kindClass)).Append(StringTable.StringTable.Lookup(16042)).Append(HtmlEncode(kindLabel)).Append(StringTable.StringTable.Lookup(49134)); html.Append(StringTable.StringTable.Lookup(66132)).Append(HtmlEncode(node.Name)).AppendLine(StringTable.StringTable.Lookup(49134)); html.AppendLine(StringTable.StringTable.Lookup(50120)); html.AppendLine(StringTable.StringTable.Lookup(66238)); html.AppendLine(treeHtml.ToString()); html.AppendLine(StringTable.StringTable.Lookup(50120)); html.AppendLine(StringTable.StringTable.Lookup(66318)); html.AppendLine(StringTable.StringTable.Lookup(66350)); html.AppendLine(StringTable.StringTable.Lookup(66492)); html.AppendLine(detailsHtml.ToString()); html.AppendLine(StringTable.StringTable.Lookup(66318)); html.AppendLine(StringTable.StringTable.Lookup(66598)); html.AppendLine(StringTable.StringTable.Lookup(50204)); html.AppendLine(FooterNote); html.AppendLine(StringTable.StringTable.Lookup(66622)); html.AppendLine(StringTable.StringTable.Lookup(50276)); html.AppendLine(StringTable.StringTable.Lookup(7692)); html.AppendLine(StringTable.StringTable.Lookup(50306)); return html.ToString(); }

        /// <summary>
        /// Encoding is done by WebUtility.HtmlEncode, so characters such as &lt;, &gt; and &amp;
        /// become entities before the text is placed into markup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string HtmlEncode(string text) { return System.Net.WebUtility.HtmlEncode(text); }

        /// <summary>
        /// Letters, digits and '_' are kept and anything else becomes '_', so the id is safe in
        /// markup and script.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ToAnchorId(string name) { return new string((name ?? string.Empty).Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray()); }

        /// <summary>
        /// The declaration text on one line, with whitespace runs collapsed to one space.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string NormalizeDeclaration(string text) { return System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"\s+", " ").Trim(); }

        /// <summary>
        /// Builds one paragraph from doc-comment lines: blank lines are skipped, and each kept line
        /// is trimmed and set off from earlier text by one space. For example "Gets the", then "
        /// ", then " count. " give "Gets the count.".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AppendDocLine(StringBuilder builder, string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (builder.Length > 0) builder.Append(' ');
            builder.Append(line.Trim());
        }

        /// <summary>
        /// The name alone; the owner is already shown in the qualified header above it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string FormatSignatureName(string name, string modifiers) { return HtmlEncode(name); }

        /// <summary>
        /// With a blank doc comment the source is returned alone; otherwise the comment goes on its
        /// own line above the source, joined by Environment.NewLine.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BuildSourceSnippet(string docComment, string source) { return string.IsNullOrWhiteSpace(docComment) ? source : docComment + Environment.NewLine + source; }

        /// <summary>
        /// Splits off the first comment outside a string literal. The text before it is returned and
        /// the comment text, without its markers, goes to comment (null when there is none).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExtractInlineComment(string text, out string comment)
        {
            // Null text is searched as empty so FindCommentStart always gets a string; when no
            // comment is found the input is returned as it came, trailing spaces included.
            int start = FindCommentStart(text ?? string.Empty);
            if (start < 0) { comment = null; return text; }
            // The comment runs from start to the end of the text, and StripCommentMarker drops
            // leading slashes, stars, '!' and '<' and trailing stars and slashes, so "//! note"
            // becomes "note".
            comment = StripCommentMarker(text.Substring(start));
            // Only the code part is trimmed, and only at its end, so its leading indentation is
            // kept.
            return text.Substring(0, start).TrimEnd();
        }

        /// <summary>
        /// The owner name (held in ParentName), the separator and the symbol name; the symbol name
        /// alone at top level.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetQualifiedName(Declarations.Declaration declaration, string separator)
        {
            // The declaration must not be null, since its parent name is read directly. Example:
            // parent "Widget", separator "::" and symbol "Resize" give "Widget::Resize"; a blank
            // parent name gives "Resize".
            string name = GetSymbolName(declaration);
            return string.IsNullOrWhiteSpace(declaration.GetParentName()) ? name : declaration.GetParentName() + separator + name;
        }

        /// <summary>
        /// Finds the first top-level parameter list: its '(' and matching ')', or -1 for both.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void FindParameterList(string text, out int open, out int close)
        {
            // Both outputs start at -1, so callers can test either one for a missing or unbalanced
            // list.
            open = -1;
            close = -1;
            // angle counts open '<', so everything inside generic or template arguments,
            // parentheses included, is skipped; depth counts parentheses outside them.
            int angle = 0;
            int depth = 0;
            // Trace for "int f(int (*g)(void))": the '(' at index 5 opens at depth 0 and becomes
            // open, and the inner pairs at 10–13 and 14–19 move depth between 1 and 2. The ')' at
            // 20 brings depth back to 0, so close is 20 and the scan stops. A ')' seen at depth 0
            // is ignored.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<') angle++;
                else if (c == '>' && angle > 0) angle--;
                else if (angle > 0) continue;
                else if (c == '(' && depth++ == 0 && open < 0) open = i;
                else if (c == ')' && depth > 0 && --depth == 0 && open >= 0) { close = i; return; }
            }
        }

        /// <summary>
        /// The last top-level word of the text before the parameter list, without pointer or
        /// reference marks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExtractFunctionName(string head, Declarations.Declaration declaration) { return head.Substring(LastTopLevelSpace(head) + 1).TrimStart('*', '&').Trim(); }

        /// <summary>
        /// The text in front of the name, such as "const int" for "const int *count".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExtractReturnType(string head, string name, Declarations.Declaration declaration)
        {
            // The last occurrence of the name is used, so a name that also appears earlier in the
            // type text still splits at its final position. An index of 0 means nothing precedes
            // the name, and a missing or empty name also gives an empty result. Example: "unsigned
            // long size" with name "size" gives "unsigned long".
            int index = string.IsNullOrEmpty(name) ? -1 : head.LastIndexOf(name, StringComparison.Ordinal);
            return index > 0 ? head.Substring(0, index).Trim() : string.Empty;
        }

        /// <summary>
        /// Returns the index of the last whitespace outside angle brackets, or -1 when there is
        /// none, in which case ExtractFunctionName takes the whole head as the name. For
        /// "std::map&lt;int, int&gt; lookup" the space after the comma lies inside the brackets and
        /// is skipped, so 18 is returned and the name is "lookup".
        /// </summary>
        private static int LastTopLevelSpace(string text)
        {
            int depth = 0;
            int last = -1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<') depth++;
                else if (text[i] == '>' && depth > 0) depth--;
                else if (char.IsWhiteSpace(text[i]) && depth == 0) last = i;
            }
            return last;
        }

        /// <summary>
        /// Splits at each separator that lies outside (), [], {} and &lt;&gt;.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> SplitTopLevel(string text, char separator)
        {
            // One depth counter covers all four bracket kinds without checking that closers match
            // openers; a closer at depth 0 is ignored.
            List<string> parts = new List<string>();
            int depth = 0;
            int start = 0;
            // Example with ',': "int a, pair<int, int> b, void (*f)(int, int)" gives "int a", "
            // pair<int, int> b" and " void (*f)(int, int)"; parts keep their surrounding spaces.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '(' || c == '[' || c == '{' || c == '<') depth++;
                else if ((c == ')' || c == ']' || c == '}' || c == '>') && depth > 0) depth--;
                else if (c == separator && depth == 0) { parts.Add(text.Substring(start, i - start)); start = i + 1; }
            }
            // The text after the last separator is always added, so empty text yields one empty
            // part and a trailing separator yields an empty last part.
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>
        /// Index of the first top-level '=' that is not part of ==, !=, &lt;= or &gt;=, or -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindDefaultValueSeparator(string text)
        {
            // Only (), [] and {} raise depth here; '<' and '>' matter only as the character before
            // an '='.
            int depth = 0;
            // Example: in "a == b = c" the '=' at index 2 is followed by '=' and the one at 3
            // follows '=', so both are skipped and 7 is returned; "int x = 5" gives 6.
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '(' || c == '[' || c == '{') depth++;
                else if ((c == ')' || c == ']' || c == '}') && depth > 0) depth--;
                else if (c == '=' && depth == 0 && (i + 1 >= text.Length || text[i + 1] != '=') && (i == 0 || "=!<>".IndexOf(text[i - 1]) < 0)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Drops a default value or initializer, so "int count = 10" becomes "int count"; text
        /// without a top-level '=' is returned as is, untrimmed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string StripInitializer(string text)
        {
            int separator = FindDefaultValueSeparator(text);
            return separator >= 0 ? text.Substring(0, separator).TrimEnd() : text;
        }

        /// <summary>
        /// Removes a leading array suffix such as "[16]" from text and returns it, or "".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string TakeArraySuffix(ref string text)
        {
            // Only brackets starting at index 0 count, and consecutive groups are taken together:
            // "[4][8] rest" yields "[4][8]" and leaves "rest". A space between groups ends the
            // suffix, and an unclosed '[' stops the scan with that group left in the text.
            int end = 0;
            while (end < text.Length && text[end] == '[')
            {
                int close = text.IndexOf(']', end);
                if (close < 0) break;
                end = close + 1;
            }
            string suffix = text.Substring(0, end);
            // The remainder is trimmed even when no suffix was found.
            text = text.Substring(end).Trim();
            return suffix;
        }

        /// <summary>
        /// Index of the last whole-word occurrence of name in text, or -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindIdentifier(string text, string name)
        {
            // Scans occurrences from last to first and returns the first one bounded by
            // non-identifier characters or the text edges. In "count counter" with name "count",
            // the match at 6 is rejected because 'e' follows it, and the one at 0 is returned.
            for (int i = text.LastIndexOf(name, StringComparison.Ordinal); i >= 0; i = i > 0 ? text.LastIndexOf(name, i - 1, StringComparison.Ordinal) : -1)
            {
                int end = i + name.Length;
                if ((i == 0 || !IsIdentifierChar(text[i - 1])) && (end >= text.Length || !IsIdentifierChar(text[end]))) return i;
            }
            return -1;
        }

        /// <summary>
        /// Same letter, digit or underscore rule that ToAnchorId keeps, used here for word
        /// boundaries.
        /// </summary>
        private static bool IsIdentifierChar(char c) { return char.IsLetterOrDigit(c) || c == '_'; }

        /// <summary>
        /// A documented parameter name that occurs in the text, else the text's last identifier.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GuessParameterName(string text, CommandSet doc)
        {
            // First tries the documented parameter names in the order their keys enumerate, taking
            // the first that appears as a whole word; blank keys are skipped, and a null doc skips
            // this step.
            string documented = doc?.Parameters.Keys.FirstOrDefault(key => !string.IsNullOrWhiteSpace(key) && FindIdentifier(text, key) >= 0);
            if (documented != null) return documented;
            // In the fallback, words start with an ASCII letter or '_', so bare numbers are never
            // taken: in "const char *label[8]" the words are const, char and label, giving
            // "label". Text with no word gives an empty string.
            System.Text.RegularExpressions.MatchCollection words = System.Text.RegularExpressions.Regex.Matches(text, @"[A-Za-z_]\w*");
            return words.Count > 0 ? words[words.Count - 1].Value : string.Empty;
        }

        /// <summary>
        /// One doc-comment line without its comment marks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string StripCommentMarker(string line) { return line.Trim().TrimStart('/', '*', '!', '<').TrimEnd('*', '/').Trim(); }

        /// <summary>
        /// Splits "name text" at the first whitespace.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SplitParamTag(string text, out string name, out string rest)
        {
            // Only space and tab split, so the text should arrive trimmed, since a leading space
            // would give an empty name. "count The number" gives name "count" and rest "The
            // number"; with no whitespace the whole text is the name and rest is empty.
            int space = text.IndexOfAny(new[] { ' ', '\t' });
            name = space < 0 ? text : text.Substring(0, space);
            rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
        }

        /// <summary>
        /// Only the title of the parsed comment is kept; ParseXmlDoc's other output is discarded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExtractSummaryText(string docComment) { return ParseXmlDoc(docComment).GetTitle(); }

        /// <summary>
        /// Wraps the raw text in a throwaway declaration and passes an empty CommandSet, so the
        /// parse has no documented names to draw on; only the resulting Name is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetFunctionPointerName(string text) { return ParseFunctionPointer(new Declarations.Declaration { DeclarationText = text }, new CommandSet()).Name; }

        /// <summary>
        /// Matches the declaration whose own id is parentId.
        /// </summary>
        private sealed class ParentMatcher
        {
            /// <summary>
            /// HasOnlyVisibleAncestors sets this before each lookup and moves it to the found
            /// parent's own parent id, so one matcher serves every step of the walk.
            /// </summary>
            public int parentId;
            /// <summary>
            /// Compares with GetId for equality; id 0 is never searched for, because the walk stops
            /// there first.
            /// </summary>
            internal bool MatchesParent(Declarations.Declaration d) { return d.GetId() == parentId; }
        }
    }
}
