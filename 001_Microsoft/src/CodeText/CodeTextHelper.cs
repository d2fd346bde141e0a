/*
 * Parses a source file into a flat list of Declaration records, one per type or member it
 * recognises, with nesting depth, parent id, name and kind, and the comment lines just above it.
 * ReadDeclarations splits the file into lines and hands the whole range to ParseRange. ParseRange
 * gathers the lines of one candidate declaration in a buffer until ScanLine finds a top-level
 * opening brace or semicolon, then classifies the text. For type bodies and some other blocks it
 * calls itself on the lines inside the braces; other bodies are skipped using FindBlockEnd. One
 * counter, passed by ref through the recursion, gives each type declaration a sequential id that
 * its members record as their parent id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Declarations;

namespace CodeText
{
    /// <summary>
    /// All members are static and keep no state between calls; parse state lives in locals and in
    /// ref parameters passed down the recursion.
    /// </summary>
    internal static class CodeTextHelper
    {
        /// <summary>
        /// A type's record is added before its members are parsed, so a parent always comes before
        /// its children in the returned list.
        /// </summary>
        public static List<Declaration> ReadDeclarations(string filePath)
        {
            // Errors from opening or reading the file are not caught here and reach the caller.
            var lines = SplitLines(ReadFile(filePath));
            var declarations = new List<Declaration>();
            // The counter is incremented before use, so the first type gets id 1 and parent id 0
            // can mark top-level entries.
            int counter = 0;
            // The top-level call uses depth 0 and null parent name and kind; AddDeclaration stores
            // the null parent kind as an empty string.
            ParseRange(lines, 0, lines.Count, 0, declarations, ref counter, 0, null, null);
            return declarations;
        }

        /// <summary>
        /// Walks lines from start up to, but not including, end, in two modes: searching for the
        /// first line of a declaration, or collecting the following lines until a top-level brace
        /// or semicolon ends it.
        /// </summary>
        private static void ParseRange(List<string> lines, int start, int end, int depth, List<Declaration> declarations, ref int counter, int parentId, string parentName, string parentKind)
        {
            // docLines holds the comment block just above the pending declaration. preambleLines
            // holds lines accepted by IsPreambleLine, which are placed in front of the next
            // declaration's text.
            var docLines = new List<string>();
            var preambleLines = new List<string>();
            var buffer = new StringBuilder();
            bool collecting = false;
            // startLine is 1-based and points at the first preamble line when there is one.
            int startLine = 0;
            // These depths carry over between lines, so braces or semicolons inside a parameter
            // list or indexer that spans several lines do not end the declaration early.
            int parenDepth = 0;
            int bracketDepth = 0;
            // The default access depends on the parent's kind: two parent kinds get one specifier,
            // a third gets another, and anything else, including the top level, gets null.
            var access = parentKind == StringTable.StringTable.Lookup(2212) || parentKind == StringTable.StringTable.Lookup(2228)
                ? StringTable.StringTable.Lookup(43584)
                : parentKind == StringTable.StringTable.Lookup(2198)
                    ? StringTable.StringTable.Lookup(43622)
                    : null;

            for (int index = start; index < end; index++)
            {
                string line = lines[index];
                string trimmed = line.Trim();

                if (!collecting)
                {
                    // A blank line drops any pending comment and preamble, so a comment separated
                    // from code by a blank line is not attached to it.
                    if (string.IsNullOrWhiteSpace(trimmed))
                    {
                        docLines.Clear();
                        preambleLines.Clear();
                        continue;
                    }

                    if (trimmed.StartsWith(StringTable.StringTable.Lookup(42802), StringComparison.Ordinal))
                    {
                        // ReadDocCommentBlock leaves index on the last comment line, so the loop's
                        // increment resumes on the line after the block.
                        docLines = ReadDocCommentBlock(lines, ref index);
                        preambleLines.Clear();
                        continue;
                    }

                    if (trimmed.StartsWith(StringTable.StringTable.Lookup(42810), StringComparison.Ordinal))
                    {
                        // A block comment also becomes the doc text, replacing any earlier one.
                        // index is left on the line where the comment closes.
                        docLines = ReadBlockComment(lines, ref index);
                        preambleLines.Clear();
                        continue;
                    }

                    // Lines with this prefix are ignored, and they clear any pending comment so it
                    // does not attach to later code.
                    if (trimmed.StartsWith(StringTable.StringTable.Lookup(44398), StringComparison.Ordinal))
                    {
                        docLines.Clear();
                        preambleLines.Clear();
                        continue;
                    }

                    // The line is kept untrimmed. docLines is not cleared, so a comment above a
                    // preamble still attaches to the declaration that follows.
                    if (IsPreambleLine(trimmed))
                    {
                        preambleLines.Add(line);
                        continue;
                    }

                    if (IsAccessSpecifierLine(trimmed))
                    {
                        // The new access applies to every later member in this range until another
                        // specifier line. Nested ranges start again from their own parent's
                        // default.
                        access = GetAccessSpecifier(trimmed);
                        docLines.Clear();
                        preambleLines.Clear();
                        continue;
                    }

                    if (IsStatementOrAccessor(trimmed))
                    {
                        // Skips ahead to the line where the brace block opening at or after this
                        // line closes. FindBlockEnd returns index itself when no block closes, and
                        // then only this line is dropped.
                        int skipEnd = FindBlockEnd(lines, index, end);
                        if (skipEnd >= index)
                        {
                            index = skipEnd;
                        }

                        docLines.Clear();
                        preambleLines.Clear();
                        continue;
                    }

                    // This line starts a declaration. The buffer gets the pending preamble lines
                    // first, so the stored text includes them.
                    buffer.Clear();
                    foreach (string preambleLine in preambleLines)
                    {
                        buffer.AppendLine(preambleLine);
                    }

                    buffer.AppendLine(line);
                    collecting = true;
                    // For example, at index 10 with two preamble lines, the result is 11 - 2 = 9,
                    // which is the 1-based number of the first preamble line at index 8.
                    startLine = index + 1 - preambleLines.Count;
                }
                else
                {
                    buffer.AppendLine(line);
                }

                // Runs on every collected line, including the first, and stops at the first
                // top-level brace or semicolon on that line.
                ScanLine(line, ref parenDepth, ref bracketDepth, out bool endsWithSemicolon, out bool opensBlock);

                if (opensBlock)
                {
                    // The normalized text has trimmed lines and no blank lines, which is the form
                    // the classification helpers expect.
                    string text = NormalizeText(buffer.ToString());
                    bool isExternBlock = IsExternBlock(text);
                    bool isTypeDeclaration = IsTypeDeclaration(text);

                    // The contents of this kind of block are parsed at the same depth, with the
                    // same parent and kind, so its members are reported as if declared directly in
                    // the enclosing range.
                    if (isExternBlock)
                    {
                        int externEnd = FindBlockEnd(lines, index, end);
                        // When the block closes on its opening line, or never closes, FindBlockEnd
                        // returns index and nothing inside is parsed.
                        if (externEnd > index)
                        {
                            ParseRange(lines, index + 1, externEnd, depth, declarations, ref counter, parentId, parentName, parentKind);
                            index = externEnd;
                        }
                    }
                    else if (isTypeDeclaration)
                    {
                        // The header is the buffered text cut at its first '{', so it holds the
                        // preamble and the signature but no body.
                        string header = NormalizeText(TakeHeader(buffer.ToString()));
                        string kind = GetDeclarationKind(header);
                        // The id is taken before AddDeclaration and before the recursion, so
                        // members receive it as their parent id. It is used up even when
                        // AddDeclaration returns null.
                        int id = ++counter;
                        string name = ExtractDeclaredName(header);
                        var declaration = AddDeclaration(declarations, startLine, JoinLines(docLines), header, kind, depth, parentId, parentName, parentKind, access);
                        if (declaration != null)
                        {
                            declaration.SetId(id);
                        }

                        int blockEnd = FindBlockEnd(lines, index, end);
                        if (blockEnd > index)
                        {
                            // Only lines strictly between the opening-brace line and the
                            // closing-brace line are parsed, so code that shares a line with
                            // either brace is not examined as a member.
                            ParseRange(lines, index + 1, blockEnd, depth + 1, declarations, ref counter, id, name, kind);
                            if (declaration != null)
                            {
                                // The end line is the 1-based number of the line holding the
                                // matching closing brace; for example, blockEnd 41 gives 42.
                                declaration.SetEndLine(blockEnd + 1);
                            }
                            index = blockEnd;
                        }
                    }
                    else
                    {
                        // A member with a body is stored as its header only: the text is cut after
                        // the first match of one of two markers and then given a terminator when
                        // it lacks one.
                        string memberText = EnsureTerminated(TrimDeclaration(buffer.ToString()));
                        if (IsDeclarationStatement(memberText))
                        {
                            AddDeclaration(declarations, startLine, JoinLines(docLines), memberText, GetDeclarationKind(memberText), depth, parentId, parentName, parentKind, access);
                        }

                        // The whole body is skipped, so nothing declared inside a member body is
                        // reported.
                        int bodyEnd = FindBlockEnd(lines, index, end);
                        if (bodyEnd > index)
                        {
                            index = bodyEnd;
                        }
                    }

                    // The state is reset after every block, whether or not a declaration was
                    // recorded, so a comment attaches to one declaration at most.
                    Reset(buffer, ref collecting, ref parenDepth, ref bracketDepth, docLines, preambleLines);
                }
                else if (endsWithSemicolon)
                {
                    // A top-level semicolon ends a statement that has no body.
                    // IsDeclarationStatement decides whether it is recorded.
                    string statement = NormalizeText(buffer.ToString());
                    if (IsDeclarationStatement(statement))
                    {
                        AddDeclaration(declarations, startLine, JoinLines(docLines), statement, GetDeclarationKind(statement), depth, parentId, parentName, parentKind, access);
                    }

                    Reset(buffer, ref collecting, ref parenDepth, ref bracketDepth, docLines, preambleLines);
                }
            }
        }

        /// <summary>
        /// Clears the buffer, the depths and both pending lists together, so the next declaration
        /// starts with no carried-over text or comment.
        /// </summary>
        private static void Reset(StringBuilder buffer, ref bool collecting, ref int parenDepth, ref int bracketDepth, List<string> docLines, List<string> preambleLines)
        {
            buffer.Clear();
            collecting = false;
            parenDepth = 0;
            bracketDepth = 0;
            docLines.Clear();
            preambleLines.Clear();
        }

        /// <summary>
        /// Returns null, and adds nothing, when the list is null or the text is blank. The end line
        /// starts equal to the start line; only type declarations overwrite it later.
        /// </summary>
        private static Declaration AddDeclaration(List<Declaration> declarations, int startLine, string docComment, string text, string kind, int depth, int parentId, string parentName, string parentKind, string access = null)
        {
            if (declarations == null || string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            var declaration = new Declaration();
            declaration.SetLine(startLine);
            declaration.SetEndLine(startLine);
            declaration.SetDocComment(docComment);
            declaration.DeclarationText = text;
            declaration.SetKind(kind);
            declaration.SetDepth(depth);
            declaration.SetParentId(parentId);
            declaration.SetParentName(parentName);
            declaration.SetParentKind(parentKind ?? string.Empty);
            // The member kind is worked out from the raw kind, the first code line and the parent,
            // so the same kind can resolve differently inside and outside a type.
            declaration.SetMemberKind(ResolveMemberKind(kind, text, parentKind, parentName));
            declaration.SetAccess(access);

            declarations.Add(declaration);
            return declaration;
        }

        /// <summary>
        /// Checks three prefixes in order and returns the first match. Any other line yields null,
        /// and ParseRange then stores null as the access for later members.
        /// </summary>
        private static string GetAccessSpecifier(string line)
        {
            if (line.StartsWith(StringTable.StringTable.Lookup(43584), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(43584);
            if (line.StartsWith(StringTable.StringTable.Lookup(43600), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(43600);
            if (line.StartsWith(StringTable.StringTable.Lookup(43622), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(43622);
            return null;
        }

        /// <summary>
        /// Reads the name from the first code line when it starts with one of seven keywords; the
        /// first matching keyword in array order wins. The name runs up to the first space, colon,
        /// '&lt;', '{', ';' or tab. For example, a remainder of "Foo&lt;T&gt; : Bar" stops at
        /// '&lt;' and gives "Foo". With no matching keyword the result is empty.
        /// </summary>
        internal static string ExtractDeclaredName(string text)
        {
            var firstLine = GetFirstCodeLine(text);
            string[] keywords = new string[]
            {
                StringTable.StringTable.Lookup(43238),
                StringTable.StringTable.Lookup(44404),
                StringTable.StringTable.Lookup(44420),
                StringTable.StringTable.Lookup(44438),
                StringTable.StringTable.Lookup(44454),
                StringTable.StringTable.Lookup(44480),
                StringTable.StringTable.Lookup(44508)
            };

            foreach (var keyword in keywords)
            {
                if (firstLine.StartsWith(keyword, StringComparison.Ordinal))
                {
                    string rest = firstLine.Substring(keyword.Length).Trim();
                    // When no stop character occurs, the whole trimmed remainder is the name.
                    int stop = rest.IndexOfAny(new[] { ' ', ':', '<', '{', ';', '\t' });
                    return stop >= 0 ? rest.Substring(0, stop).Trim() : rest.Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Six kinds are returned unchanged. Only two raw kinds are refined, and only when the
        /// parent is one of the three kinds treated as a type.
        /// </summary>
        internal static string ResolveMemberKind(string kind, string text, string parentKind, string parentName)
        {
            if (kind == StringTable.StringTable.Lookup(2254) || kind == StringTable.StringTable.Lookup(2198) || kind == StringTable.StringTable.Lookup(2212) || kind == StringTable.StringTable.Lookup(2228) || kind == StringTable.StringTable.Lookup(2242) || kind == StringTable.StringTable.Lookup(16686))
            {
                return kind;
            }

            string firstLine = GetFirstCodeLine(text);
            // The keyword check looks only at the first code line, and only at text before its
            // first '('.
            bool hasModifier = HasKeywordBeforeParen(firstLine);
            bool insideType = parentKind == StringTable.StringTable.Lookup(2198)
                              || parentKind == StringTable.StringTable.Lookup(2212)
                              || parentKind == StringTable.StringTable.Lookup(2228);

            // This kind is refined only when the parent has a name, because several checks build a
            // prefix from that name.
            if (kind == StringTable.StringTable.Lookup(16618))
            {
                if (insideType && !string.IsNullOrEmpty(parentName))
                {
                    // Leading modifiers are removed so that the checks below compare the start of
                    // the signature itself.
                    var stripped = StripModifiers(firstLine);
                    if (stripped.StartsWith(StringTable.StringTable.Lookup(43464), StringComparison.Ordinal))
                    {
                        return StringTable.StringTable.Lookup(16872);
                    }
                    // A signature that starts with the parent's name followed by a fixed marker
                    // resolves to entry 16846.
                    if (stripped.StartsWith(parentName + StringTable.StringTable.Lookup(44522), StringComparison.Ordinal) ||
                        stripped.StartsWith(StringTable.StringTable.Lookup(44528) + parentName + StringTable.StringTable.Lookup(44522), StringComparison.Ordinal) ||
                        stripped.StartsWith(StringTable.StringTable.Lookup(44550) + parentName + StringTable.StringTable.Lookup(44522), StringComparison.Ordinal))
                    {
                        return StringTable.StringTable.Lookup(16846);
                    }
                    // This check uses the raw first line, so the marker counts wherever it
                    // appears, modifiers included.
                    if (firstLine.Contains(StringTable.StringTable.Lookup(43470)))
                    {
                        return StringTable.StringTable.Lookup(16896);
                    }
                    return hasModifier ? StringTable.StringTable.Lookup(16782) : StringTable.StringTable.Lookup(16814);
                }
                return StringTable.StringTable.Lookup(16618);
            }

            if (kind == StringTable.StringTable.Lookup(16650))
            {
                // Outside a type this kind passes through unchanged.
                if (insideType)
                {
                    return hasModifier ? StringTable.StringTable.Lookup(16972) : StringTable.StringTable.Lookup(16940);
                }
                return StringTable.StringTable.Lookup(16650);
            }

            return kind;
        }

        /// <summary>
        /// Looks only at the first occurrence of the marker. It counts when it starts before the
        /// first '(', or anywhere if there is none, when the character before it is not a letter,
        /// digit or underscore, and when the character six places after its start is a space or
        /// tab. A line that ends there also counts, because a missing character reads as a space.
        /// </summary>
        private static bool HasKeywordBeforeParen(string line)
        {
            int parenIndex = line.IndexOf('(');
            if (parenIndex < 0) parenIndex = line.Length;
            int keywordIndex = line.IndexOf(StringTable.StringTable.Lookup(44574), StringComparison.Ordinal);
            if (keywordIndex < 0 || keywordIndex >= parenIndex) return false;
            char before = keywordIndex > 0 ? line[keywordIndex - 1] : ' ';
            char after = keywordIndex + 6 < line.Length ? line[keywordIndex + 6] : ' ';
            return !char.IsLetterOrDigit(before) && before != '_' && (after == ' ' || after == '\t');
        }

        /// <summary>
        /// Repeats full passes until one removes nothing, so modifiers are removed whatever order
        /// they appear in. Only the exact prefix strings are removed; whitespace is not trimmed
        /// between passes.
        /// </summary>
        private static string StripModifiers(string line)
        {
            string[] modifiers = new string[]
            {
                StringTable.StringTable.Lookup(44550),
                StringTable.StringTable.Lookup(44590),
                StringTable.StringTable.Lookup(44608),
                StringTable.StringTable.Lookup(44528),
                StringTable.StringTable.Lookup(44628),
                StringTable.StringTable.Lookup(44644),
                StringTable.StringTable.Lookup(44666)
            };

            var result = line;
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var modifier in modifiers)
                {
                    if (result.StartsWith(modifier, StringComparison.Ordinal))
                    {
                        result = result.Substring(modifier.Length);
                        changed = true;
                    }
                }
            }

            return result;
        }

        private static string ReadFile(string filePath)
        {
            // The second argument makes the reader detect the encoding from a byte-order mark,
            // falling back to its default UTF-8 when there is none.
            using (var reader = new System.IO.StreamReader(filePath, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// One table string is first replaced by another; then every remaining carriage return
        /// becomes a line feed, and the text is split on line feeds. Text ending in a line break
        /// gives a final empty element, which ParseRange treats as a blank line.
        /// </summary>
        private static List<string> SplitLines(string content)
        {
            return content
                .Replace(StringTable.StringTable.Lookup(2944), StringTable.StringTable.Lookup(43184))
                .Replace('\r', '\n')
                .Split('\n')
                .ToList();
        }

        /// <summary>
        /// Collects consecutive lines that start with the marker after leading whitespace is
        /// removed. Indentation is kept and only trailing whitespace is cut. index ends on the last
        /// line collected, and is clamped to the last line when the run reaches the end of the
        /// file.
        /// </summary>
        private static List<string> ReadDocCommentBlock(List<string> lines, ref int index)
        {
            var result = new List<string>();
            while (index < lines.Count)
            {
                var line = lines[index];
                var trimmedStart = line.TrimStart();
                if (!trimmedStart.StartsWith(StringTable.StringTable.Lookup(42802), StringComparison.Ordinal))
                {
                    // Stepping back one line lets the caller's loop increment land on the first
                    // line after the comment.
                    index--;
                    break;
                }

                result.Add(line.TrimEnd());
                index++;
            }

            if (index >= lines.Count)
            {
                index = lines.Count - 1;
            }

            return result;
        }

        /// <summary>
        /// Collects from the opening line up to and including the first line that contains the end
        /// marker, so a one-line comment gives one entry. If the comment never closes, index ends
        /// at lines.Count, which ends the caller's loop.
        /// </summary>
        private static List<string> ReadBlockComment(List<string> lines, ref int index)
        {
            var result = new List<string>();
            while (index < lines.Count)
            {
                var line = lines[index];
                result.Add(line.TrimEnd());
                if (line.Contains(StringTable.StringTable.Lookup(43330))) break;
                index++;
            }
            return result;
        }

        /// <summary>
        /// Lines with the first prefix count as preamble only when nothing follows their
        /// angle-bracket group, or when what follows starts with that prefix again. Lines starting
        /// with either of the two other prefixes always count.
        /// </summary>
        private static bool IsPreambleLine(string line)
        {
            if (line.StartsWith(StringTable.StringTable.Lookup(43136), StringComparison.Ordinal))
            {
                var rest = SkipTemplatePrefix(line);
                return string.IsNullOrWhiteSpace(rest) || rest.StartsWith(StringTable.StringTable.Lookup(43136), StringComparison.Ordinal);
            }

            return line.StartsWith(StringTable.StringTable.Lookup(43156), StringComparison.Ordinal)
                   || line.StartsWith(StringTable.StringTable.Lookup(43176), StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the line unchanged unless, after the skipped prefix and any whitespace, the next
        /// character is '&lt;'. It then skips one balanced group of angle brackets, nested ones
        /// included, and returns the trimmed rest. The result is empty when the group closes at the
        /// last character or never closes.
        /// </summary>
        private static string SkipTemplatePrefix(string line)
        {
            if (!line.StartsWith(StringTable.StringTable.Lookup(43136), StringComparison.Ordinal))
            {
                return line;
            }

            // Scanning starts eight characters in, which is where this method expects the prefix
            // to end.
            int position = 8;
            while (position < line.Length && char.IsWhiteSpace(line[position]))
            {
                position++;
            }

            if (position >= line.Length || line[position] != '<')
            {
                return line;
            }

            int angleDepth = 0;
            for (; position < line.Length; position++)
            {
                if (line[position] == '<')
                {
                    angleDepth++;
                }
                else if (line[position] == '>')
                {
                    angleDepth--;
                    if (angleDepth == 0)
                    {
                        position++;
                        break;
                    }
                }
            }

            return position < line.Length
                ? line.Substring(position).TrimStart()
                : string.Empty;
        }

        /// <summary>
        /// A specifier matches only when it is the whole line or is followed by a space, a tab or
        /// '/', so a prefix that runs straight into other characters does not match.
        /// </summary>
        private static bool IsAccessSpecifierLine(string line)
        {
            string[] specifiers = new string[]
            {
                StringTable.StringTable.Lookup(44684),
                StringTable.StringTable.Lookup(44702),
                StringTable.StringTable.Lookup(44722),
                StringTable.StringTable.Lookup(44746),
                StringTable.StringTable.Lookup(44766)
            };

            foreach (var specifier in specifiers)
            {
                if (line.Length >= specifier.Length && line.StartsWith(specifier, StringComparison.Ordinal))
                {
                    if (line.Length == specifier.Length) return true;

                    var next = line[specifier.Length];
                    if (next == ' ' || next == '\t' || next == '/') return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tests five prefixes of the first code line. GetDeclarationKind maps these same five to
        /// kinds, and ExtractDeclaredName accepts two more.
        /// </summary>
        private static bool IsTypeDeclaration(string text)
        {
            var firstLine = GetFirstCodeLine(text);
            return firstLine.StartsWith(StringTable.StringTable.Lookup(44404), StringComparison.Ordinal) ||
                   firstLine.StartsWith(StringTable.StringTable.Lookup(44420), StringComparison.Ordinal) ||
                   firstLine.StartsWith(StringTable.StringTable.Lookup(44438), StringComparison.Ordinal) ||
                   firstLine.StartsWith(StringTable.StringTable.Lookup(44508), StringComparison.Ordinal) ||
                   firstLine.StartsWith(StringTable.StringTable.Lookup(43238), StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires the first code line to start with the marker and to contain both a double quote
        /// and a second table marker.
        /// </summary>
        private static bool IsExternBlock(string text)
        {
            var firstLine = GetFirstCodeLine(text);
            if (!firstLine.StartsWith(StringTable.StringTable.Lookup(44912), StringComparison.Ordinal)) return false;
            return firstLine.IndexOf('"') >= 0 && firstLine.Contains(StringTable.StringTable.Lookup(43130));
        }

        /// <summary>
        /// Exposes GetFirstCodeLine to callers outside this class.
        /// </summary>
        internal static string NormalizeLine(string text)
        {
            return GetFirstCodeLine(text);
        }

        /// <summary>
        /// Returns the first trimmed, non-blank line that is not preamble. For lines with the
        /// angle-bracket prefix, it returns the text after the bracket group when that text is
        /// non-blank and does not start the prefix again. If no line qualifies, the whole trimmed
        /// text is returned, which may span several lines.
        /// </summary>
        private static string GetFirstCodeLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            foreach (var rawLine in text.Replace(StringTable.StringTable.Lookup(2944), StringTable.StringTable.Lookup(43184)).Replace('\r', '\n').Split('\n'))
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                if (line.StartsWith(StringTable.StringTable.Lookup(43136), StringComparison.Ordinal))
                {
                    var rest = SkipTemplatePrefix(line);
                    if (!string.IsNullOrWhiteSpace(rest) && !rest.StartsWith(StringTable.StringTable.Lookup(43136), StringComparison.Ordinal))
                    {
                        return rest;
                    }
                }
                else if (!line.StartsWith(StringTable.StringTable.Lookup(43156), StringComparison.Ordinal) &&
                         !line.StartsWith(StringTable.StringTable.Lookup(43176), StringComparison.Ordinal))
                {
                    return line;
                }
            }

            return text.Trim();
        }

        /// <summary>
        /// A line is only considered when it contains the marker somewhere. It must then start with
        /// one of thirteen prefixes or equal one exact string.
        /// </summary>
        private static bool IsStatementOrAccessor(string line)
        {
            if (!line.Contains(StringTable.StringTable.Lookup(43130))) return false;
            return line.StartsWith(StringTable.StringTable.Lookup(44782), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44792), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44802), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44814), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44826), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44842), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44858), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44876), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44894), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44902), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44928), StringComparison.Ordinal) ||
                   line == StringTable.StringTable.Lookup(44942) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44954), StringComparison.Ordinal) ||
                   line.StartsWith(StringTable.StringTable.Lookup(44968), StringComparison.Ordinal);
        }

        /// <summary>
        /// Counts braces from the start line onward, after removing literals and line comments. It
        /// returns the line where the depth comes back to zero or below, after at least one '{'.
        /// For example, "} else {" gives -1 then 0, and a later lone "}" gives -1 and returns that
        /// line. With no such line it returns start, which callers read as "no block".
        /// </summary>
        private static int FindBlockEnd(List<string> lines, int start, int end)
        {
            int braceDepth = 0;
            bool sawOpening = false;

            for (int lineIndex = start; lineIndex < end; lineIndex++)
            {
                var code = MaskLiterals(lines[lineIndex]);
                for (int charIndex = 0; charIndex < code.Length; charIndex++)
                {
                    var current = code[charIndex];
                    if (current == '{')
                    {
                        braceDepth++;
                        sawOpening = true;
                        continue;
                    }

                    if (current == '}')
                    {
                        braceDepth--;
                        if (sawOpening && braceDepth <= 0)
                        {
                            return lineIndex;
                        }
                    }
                }
            }

            return start;
        }

        /// <summary>
        /// Cuts at the first '{' anywhere in the text, with no literal masking, then normalizes the
        /// lines. Blank input returns empty.
        /// </summary>
        private static string TakeHeader(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var braceIndex = text.IndexOf('{');
            if (braceIndex >= 0)
            {
                text = text.Substring(0, braceIndex);
            }

            return NormalizeText(text);
        }

        /// <summary>
        /// Cuts the header just after the first occurrence of one marker, or else of a second; the
        /// first marker takes priority even if the second occurs earlier.
        /// </summary>
        private static string TrimDeclaration(string text)
        {
            var header = TakeHeader(text);
            var firstIndex = header.IndexOf(StringTable.StringTable.Lookup(43190), StringComparison.Ordinal);
            if (firstIndex >= 0)
            {
                return header.Substring(0, firstIndex + StringTable.StringTable.Lookup(43190).Length).TrimEnd();
            }

            var secondIndex = header.IndexOf(StringTable.StringTable.Lookup(43210), StringComparison.Ordinal);
            if (secondIndex >= 0)
            {
                return header.Substring(0, secondIndex + StringTable.StringTable.Lookup(43210).Length).TrimEnd();
            }

            return header;
        }

        /// <summary>
        /// Adds the terminator unless the text already ends with it, or unless its first code line
        /// starts with the keyword that is left unterminated. Blank input returns empty.
        /// </summary>
        private static string EnsureTerminated(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var trimmed = text.Trim();
            if (GetFirstCodeLine(trimmed).StartsWith(StringTable.StringTable.Lookup(43238), StringComparison.Ordinal))
            {
                return trimmed;
            }

            return trimmed.EndsWith(StringTable.StringTable.Lookup(42796), StringComparison.Ordinal) ? trimmed : trimmed + StringTable.StringTable.Lookup(42796);
        }

        /// <summary>
        /// Prefix tests on the first code line are tried in order, and the first match decides the
        /// kind. Other text goes to IsFunctionDeclaration after each line is trimmed, stripped of
        /// its line comment, and dropped if blank or preamble; the remaining lines are joined with
        /// a table separator. True gives entry 16618, otherwise 16650.
        /// </summary>
        internal static string GetDeclarationKind(string text)
        {
            var firstLine = GetFirstCodeLine(text);
            if (string.IsNullOrWhiteSpace(firstLine)) return string.Empty;
            if (firstLine.StartsWith(StringTable.StringTable.Lookup(43238), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(2254);
            if (firstLine.StartsWith(StringTable.StringTable.Lookup(44404), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(2198);
            if (firstLine.StartsWith(StringTable.StringTable.Lookup(44420), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(2212);
            if (firstLine.StartsWith(StringTable.StringTable.Lookup(44438), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(2228);
            if (firstLine.StartsWith(StringTable.StringTable.Lookup(44508), StringComparison.Ordinal)) return StringTable.StringTable.Lookup(2242);
            if (firstLine.StartsWith(StringTable.StringTable.Lookup(44982), StringComparison.Ordinal) ||
                firstLine.StartsWith(StringTable.StringTable.Lookup(45002), StringComparison.Ordinal))
            {
                return StringTable.StringTable.Lookup(16686);
            }

            return IsFunctionDeclaration(string.Join(StringTable.StringTable.Lookup(42818), (text ?? string.Empty)
                .Replace(StringTable.StringTable.Lookup(2944), StringTable.StringTable.Lookup(43184))
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => StripLineComment(line.Trim()))
                .Where(line => !string.IsNullOrWhiteSpace(line) &&
                               !line.StartsWith(StringTable.StringTable.Lookup(43136), StringComparison.Ordinal) &&
                               !line.StartsWith(StringTable.StringTable.Lookup(43156), StringComparison.Ordinal) &&
                               !line.StartsWith(StringTable.StringTable.Lookup(43176), StringComparison.Ordinal))))
                ? StringTable.StringTable.Lookup(16618)
                : StringTable.StringTable.Lookup(16650);
        }

        /// <summary>
        /// Tracks quoted runs so that a "//" inside a literal is kept. Inside a run, a backslash
        /// skips the next character, and the matching quote ends the run. For example, x = "a//b";
        /// // c becomes x = "a//b";.
        /// </summary>
        private static string StripLineComment(string line)
        {
            bool inLiteral = false;
            char quote = '"';
            for (int index = 0; index < line.Length; index++)
            {
                char current = line[index];
                if (inLiteral)
                {
                    if (current == '\\')
                    {
                        index++;
                    }
                    else if (current == quote)
                    {
                        inLiteral = false;
                    }
                    continue;
                }

                if (current == '"' || current == '\'')
                {
                    inLiteral = true;
                    quote = current;
                    continue;
                }

                if (current == '/' && index + 1 < line.Length && line[index + 1] == '/')
                {
                    return line.Substring(0, index).TrimEnd();
                }
            }

            return line;
        }

        /// <summary>
        /// Ignores everything inside angle and square brackets. The first top-level '(' that does
        /// not follow a listed keyword means a function, so void F(int a = 1) is one. A plain
        /// top-level '=' seen first means not one, so int x = F(1); is not. Text with neither also
        /// returns false.
        /// </summary>
        private static bool IsFunctionDeclaration(string text)
        {
            int angleDepth = 0;
            int parenDepth = 0;
            int bracketDepth = 0;

            for (int index = 0; index < text.Length; index++)
            {
                char current = text[index];
                if (current == '<')
                {
                    angleDepth++;
                    continue;
                }
                if (current == '>' && angleDepth > 0)
                {
                    angleDepth--;
                    continue;
                }

                if (angleDepth > 0)
                {
                    continue;
                }

                if (current == '[')
                {
                    bracketDepth++;
                    continue;
                }
                if (current == ']' && bracketDepth > 0)
                {
                    bracketDepth--;
                    continue;
                }
                if (bracketDepth > 0)
                {
                    continue;
                }

                if (current == '(')
                {
                    parenDepth++;
                    if (parenDepth == 1 && !IsKeywordBeforeParen(text, index))
                    {
                        return true;
                    }
                    continue;
                }
                if (current == ')' && parenDepth > 0)
                {
                    parenDepth--;
                    continue;
                }
                if (parenDepth > 0)
                {
                    continue;
                }

                if (current == '=')
                {
                    char next = index + 1 < text.Length ? text[index + 1] : '\0';
                    char previous = index > 0 ? text[index - 1] : '\0';
                    // The '=' does not count when it is part of ==, !=, <= or >=. It also does not
                    // count when the eight characters before it match the start of entry 43470 and
                    // begin at a word boundary.
                    if (next != '=' && previous != '!' && previous != '<' && previous != '>' && previous != '='
                        && !(index >= 8 && string.CompareOrdinal(text, index - 8, StringTable.StringTable.Lookup(43470), 0, 8) == 0
                             && (index == 8 || (!char.IsLetterOrDigit(text[index - 9]) && text[index - 9] != '_'))))
                    {
                        return false;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Walks back over whitespace, takes the identifier (letters, digits, underscores) that
        /// ends just before the parenthesis, and returns false when there is none. The hash only
        /// picks a candidate entry; the string comparison confirms it, so a hash collision cannot
        /// give a false match.
        /// </summary>
        private static bool IsKeywordBeforeParen(string text, int parenIndex)
        {
            int wordEnd = parenIndex - 1;
            while (wordEnd >= 0 && char.IsWhiteSpace(text[wordEnd]))
            {
                wordEnd--;
            }

            if (wordEnd < 0 || (!char.IsLetterOrDigit(text[wordEnd]) && text[wordEnd] != '_'))
            {
                return false;
            }

            int wordStart = wordEnd;
            while (wordStart > 0 && (char.IsLetterOrDigit(text[wordStart - 1]) || text[wordStart - 1] == '_'))
            {
                wordStart--;
            }

            string word = text.Substring(wordStart, wordEnd - wordStart + 1);
            switch (StringHasher.ComputeStringHash(word))
            {
                case 3203677861u:
                    if (word == StringTable.StringTable.Lookup(45070))
                    {
                        return true;
                    }
                    break;
                case 511188807u:
                    if (word == StringTable.StringTable.Lookup(45140))
                    {
                        return true;
                    }
                    break;
                case 3963370618u:
                    if (word == StringTable.StringTable.Lookup(45018))
                    {
                        return true;
                    }
                    break;
                case 1300359218u:
                    if (word == StringTable.StringTable.Lookup(45214))
                    {
                        return true;
                    }
                    break;
                case 4220941278u:
                    if (word == StringTable.StringTable.Lookup(45110))
                    {
                        return true;
                    }
                    break;
                case 1860254461u:
                    if (word == StringTable.StringTable.Lookup(45054))
                    {
                        return true;
                    }
                    break;
                case 1789175835u:
                    if (word == StringTable.StringTable.Lookup(45194))
                    {
                        return true;
                    }
                    break;
                case 3322352824u:
                    if (word == StringTable.StringTable.Lookup(45170))
                    {
                        return true;
                    }
                    break;
                case 1630765655u:
                    if (word == StringTable.StringTable.Lookup(45090))
                    {
                        return true;
                    }
                    break;
                case 3373888287u:
                    if (word == StringTable.StringTable.Lookup(45036))
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Replaces literals and comments first, then tracks paren and bracket depth, which never
        /// goes below zero. It stops at the first '{' or ';' found at depth zero and sets the
        /// matching flag, so at most one flag is true. The rest of the line is not scanned. For
        /// example, int[] a = { 1 }; sets opensBlock, because the brackets balance before the '{'.
        /// </summary>
        private static void ScanLine(string line, ref int parenDepth, ref int bracketDepth, out bool endsWithSemicolon, out bool opensBlock)
        {
            endsWithSemicolon = false;
            opensBlock = false;
            string code = MaskLiterals(line);

            for (int index = 0; index < code.Length; index++)
            {
                char current = code[index];
                if (current == '(')
                {
                    parenDepth++;
                    continue;
                }
                if (current == ')')
                {
                    if (parenDepth > 0) parenDepth--;
                    continue;
                }
                if (current == '[')
                {
                    bracketDepth++;
                    continue;
                }
                if (current == ']')
                {
                    if (bracketDepth > 0) bracketDepth--;
                    continue;
                }

                if (current == '{' && parenDepth == 0 && bracketDepth == 0)
                {
                    opensBlock = true;
                    return;
                }

                if (current == ';' && parenDepth == 0 && bracketDepth == 0)
                {
                    endsWithSemicolon = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Characters inside string and char literals, including the quotes and escaped characters,
        /// become spaces, so braces, parentheses and semicolons in literals are not counted. For
        /// example, s = "{;}"; becomes s = followed by spaces and a ';'. A line comment ends the
        /// output. A block comment's text is dropped without padding, and everything after it is
        /// dropped if it does not close on this line.
        /// </summary>
        private static string MaskLiterals(string line)
        {
            var result = new StringBuilder(line.Length);
            bool inString = false;
            bool inChar = false;
            bool escaped = false;
            for (int index = 0; index < line.Length; index++)
            {
                char current = line[index];

                if (!inString && !inChar && current == '/' && index + 1 < line.Length && line[index + 1] == '/')
                {
                    break;
                }

                if (!inString && !inChar && current == '/' && index + 1 < line.Length && line[index + 1] == '*')
                {
                    // The search for the end marker starts after the opening pair, so the opening
                    // characters cannot match it.
                    int commentEnd = line.IndexOf(StringTable.StringTable.Lookup(43330), index + 2, StringComparison.Ordinal);
                    if (commentEnd < 0) break;
                    index = commentEnd + 1;
                    continue;
                }

                if (escaped)
                {
                    escaped = false;
                    result.Append(' ');
                    continue;
                }

                if ((inString || inChar) && current == '\\')
                {
                    escaped = true;
                    result.Append(' ');
                    continue;
                }

                if (!inChar && current == '"')
                {
                    inString = !inString;
                    result.Append(' ');
                    continue;
                }

                if (!inString && current == '\'')
                {
                    inChar = !inChar;
                    result.Append(' ');
                    continue;
                }

                result.Append(inString || inChar ? ' ' : current);
            }

            return result.ToString();
        }

        /// <summary>
        /// Line breaks are flattened to a table separator before checking. The text must end with
        /// the terminator, or end with it just before a trailing comment marker found after
        /// position 0. The text is rejected when it is only the terminator, equals one of four
        /// fixed strings, or starts with one of eight prefixes.
        /// </summary>
        private static bool IsDeclarationStatement(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Only Environment.NewLine sequences are flattened; this matches NormalizeText, which
            // joins lines with it.
            var flat = text.Replace(Environment.NewLine, StringTable.StringTable.Lookup(42818)).Trim();
            if (!flat.EndsWith(StringTable.StringTable.Lookup(42796), StringComparison.Ordinal))
            {
                int commentIndex = flat.LastIndexOf(StringTable.StringTable.Lookup(42802), StringComparison.Ordinal);
                if (commentIndex > 0)
                {
                    var beforeComment = flat.Substring(0, commentIndex).TrimEnd();
                    if (beforeComment.EndsWith(StringTable.StringTable.Lookup(42796), StringComparison.Ordinal))
                        flat = beforeComment;
                }

                if (!flat.EndsWith(StringTable.StringTable.Lookup(42796), StringComparison.Ordinal)) return false;
            }
            if (flat == StringTable.StringTable.Lookup(42796)) return false;

            if (flat == StringTable.StringTable.Lookup(45234) || flat == StringTable.StringTable.Lookup(43232) || flat == StringTable.StringTable.Lookup(43130) || flat == StringTable.StringTable.Lookup(45242))
                return false;

            if (flat.StartsWith(StringTable.StringTable.Lookup(45252), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45270), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45284), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45304), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45318), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45334), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45110), StringComparison.Ordinal) || flat.StartsWith(StringTable.StringTable.Lookup(45370), StringComparison.Ordinal))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Trailing whitespace is cut from each line, and the final Trim removes the first line's
        /// indentation while later lines keep theirs. A null or empty list gives an empty string.
        /// </summary>
        private static string JoinLines(List<string> lines)
        {
            if (lines == null || lines.Count == 0)
            {
                return string.Empty;
            }

            return string.Join(Environment.NewLine, lines.Select(line => line.TrimEnd())).Trim();
        }

        /// <summary>
        /// Each line is trimmed, blank lines are dropped, and the rest are joined with
        /// Environment.NewLine, so indentation and blank lines are lost while line order is kept.
        /// </summary>
        internal static string NormalizeText(string text)
        {
            var lines = text
                .Replace(StringTable.StringTable.Lookup(2944), StringTable.StringTable.Lookup(43184))
                .Replace('\r', '\n')
                .Split('\n')
                .Select(line => line.Trim())
                .Where(line => !string.IsNullOrWhiteSpace(line))
                .ToList();

            return string.Join(Environment.NewLine, lines);
        }
    }
}
