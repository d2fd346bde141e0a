using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace BlockRemoval
{
    internal static class BlockRemover
    {
        /// <summary>
        /// Offsets index the text snapshot read at the start of the scan. EndOffset is exclusive.
        /// </summary>
        private sealed class RemovalTarget
        {
            public int StartOffset;
            public int EndOffset;
            public string Kind;
            public string TargetName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int CountBlocksInActiveDocument(EnvDTE.DTE dte)
        {
            // DTE is a COM object, so it must be reached from the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(111856));
            EnvDTE.TextDocument document;
            string text;
            if (!TryGetActiveDocumentText(dte, out document, out text))
            {
                return 0;
            }

            // Runs the same scan as removal but edits nothing, so the count equals what removal
            // would delete.
            return FindTargets(text).Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int RemoveBlocksFromActiveDocument(EnvDTE.DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(130970));
            EnvDTE.TextDocument document;
            string text;
            if (!TryGetActiveDocumentText(dte, out document, out text))
            {
                return 0;
            }

            List<RemovalTarget> targets = FindTargets(text);
            if (targets.Count == 0)
            {
                return 0;
            }

            // Deletes from the end of the document backwards. Offsets and line/column positions
            // are computed from the original text, so removing a later block first leaves the
            // positions of earlier blocks valid.
            targets.Sort((RemovalTarget x, RemovalTarget y) => y.StartOffset.CompareTo(x.StartOffset));
            bool undoOpened = false;
            try
            {
                // Opens an undo context only if none is open, so all deletions undo as one step,
                // or join the caller's context.
                if (!dte.UndoContext.IsOpen)
                {
                    dte.UndoContext.Open(StringTable.StringTable.Lookup(130992), false);
                    undoOpened = true;
                }

                foreach (RemovalTarget target in targets)
                {
                    EditPoint startPoint = CreateEditPointAt(document, text, target.StartOffset);
                    EditPoint endPoint = CreateEditPointAt(document, text, target.EndOffset);
                    startPoint.Delete(endPoint);
                }
            }
            finally
            {
                // Closes the context only when this method opened it; a caller's context stays
                // open.
                if (undoOpened && dte.UndoContext.IsOpen)
                {
                    dte.UndoContext.Close();
                }
            }

            return targets.Count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryGetActiveDocumentText(EnvDTE.DTE dte, out EnvDTE.TextDocument document, out string text)
        {
            document = null;
            text = null;
            // Every early false here makes both public methods return 0 without touching the
            // document.
            if (dte == null || dte.ActiveDocument == null)
            {
                return false;
            }

            // The name must end with the looked-up suffix, compared case-insensitively; a null
            // name counts as empty.
            if (!(dte.ActiveDocument.Name ?? string.Empty).EndsWith(StringTable.StringTable
                    .Lookup(104818), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            document = ((dte.ActiveDocument.Object(StringTable.StringTable.Lookup(98566)) as
                EnvDTE.TextDocument));
            if (document == null)
            {
                return false;
            }

            EnvDTE.EditPoint editPoint = document.StartPoint.CreateEditPoint();
            text = editPoint.GetText(document.EndPoint) ?? string.Empty;
            // An empty document is rejected before the marker regex runs.
            if (text.Length == 0)
            {
                return false;
            }

            // Files with no start marker are skipped entirely.
            return MatchStartMarker(text).Success;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<RemovalTarget> FindTargets(string text)
        {
            List<RemovalTarget> targets = new List<RemovalTarget>();
            Match startMarker = MatchStartMarker(text);
            if (!startMarker.Success)
            {
                return targets;
            }

            Match endMarker = MatchEndMarker(text, startMarker);
            if (!endMarker.Success)
            {
                return targets;
            }

            // The enclosing block is the innermost brace still open at the start marker.
            int outerOpen = FindEnclosingOpenBrace(text, startMarker.Index);
            int outerClose = FindMatchingCloseBrace(text, outerOpen);
            // Its matching close must lie past the end marker, so both markers sit inside one
            // block. An unbalanced block gives -1 and is rejected.
            if (outerOpen < 0 || outerClose <= endMarker.Index)
            {
                return targets;
            }

            // The outer name is the identifier right after the outer closing brace, e.g. "} Foo;"
            // gives "Foo".
            string outerName = ReadIdentifier(text, outerClose + 1);
            if (string.IsNullOrEmpty(outerName))
            {
                return targets;
            }

            foreach (Match blockMatch in Regex.Matches(text.Substring(startMarker.Index + startMarker.Length, endMarker.Index - startMarker.Index - startMarker.Length), StringTable.StringTable.Lookup(109114)))
            {
                int blockStart = startMarker.Index + startMarker.Length + blockMatch.Index;
                // Searching from the match's last character finds a '{' that ends the match
                // itself.
                int innerOpen = text.IndexOf('{', blockStart + blockMatch.Length - 1);
                if (innerOpen < 0 || innerOpen >= endMarker.Index)
                {
                    continue;
                }

                int innerClose = FindMatchingCloseBrace(text, innerOpen);
                // An inner block must close before the end marker; blocks that run past it are
                // skipped.
                if (innerClose <= innerOpen || innerClose >= endMarker.Index)
                {
                    continue;
                }

                string innerName = ReadIdentifier(text, innerClose + 1);
                if (string.IsNullOrEmpty(innerName))
                {
                    continue;
                }

                Regex memberRegex = new Regex(StringTable.StringTable.Lookup(108700));
                for (Match member = memberRegex.Match(text, innerOpen + 1, innerClose - innerOpen - 1); member.Success; member = member.NextMatch())
                {
                    // Depth 1 from innerOpen keeps only members directly inside the inner block,
                    // not ones in nested braces.
                    if (GetBraceDepth(text, innerOpen, member.Index) == 1 && TryCreateTarget(text, member, innerOpen, innerClose, outerOpen, outerClose, outerName, innerName, out RemovalTarget target))
                    {
                        targets.Add(target);
                    }
                }
            }

            return targets;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryCreateTarget(string text, Match member, int blockOpen, int blockClose, int outerOpen, int outerClose, string outerName, string innerName, out RemovalTarget target)
        {
            target = null;
            string kind = member.Groups[1].Value;
            // When no '(' follows, parenOpen is -1, FindClosingParenthesis returns -1 and the
            // member is rejected.
            int parenOpen = text.IndexOf('(', member.Index + kind.Length);
            int parenClose = FindClosingParenthesis(text, parenOpen);
            if (parenOpen < 0 || parenClose < 0 || parenClose >= blockClose)
            {
                return false;
            }

            // A ';' before any '{' means a declaration with no body, which is not a target.
            int bodyOpen = FindBodyOpenBrace(text, parenClose, blockClose);
            if (bodyOpen < 0)
            {
                return false;
            }

            int bodyClose = FindMatchingCloseBrace(text, bodyOpen);
            if (bodyClose <= bodyOpen || bodyClose >= blockClose)
            {
                return false;
            }

            // Comments are stripped and the body trimmed, so only the bare statement is matched
            // against the pattern.
            Match match = Regex.Match(StripComments(text.Substring(bodyOpen + 1, bodyClose - bodyOpen - 1)).Trim(), StringTable.StringTable.Lookup(131018));
            if (!match.Success)
            {
                return false;
            }

            if (!string.Equals(match.Groups[StringTable.StringTable.Lookup(131208)].Value, outerName, StringComparison.Ordinal))
            {
                return false;
            }

            string targetName = match.Groups[StringTable.StringTable.Lookup(131218)].Value;
            // The prefix wraps innerName in the same looked-up string on both sides.
            string prefix = StringTable.StringTable.Lookup(294) + innerName + StringTable.StringTable.Lookup(294);
            if (!targetName.StartsWith(prefix, StringComparison.Ordinal))
            {
                return false;
            }

            // A target still referenced at the top level of the outer block is kept.
            if (FindReferenceInBlock(text, outerOpen, outerClose, targetName) >= 0)
            {
                return false;
            }

            int lineStart = GetLineStart(text, member.Index);
            int nextLineStart = GetNextLineStart(text, bodyClose + 1);
            string leading = text.Substring(lineStart, System.Math.Max(0, SkipSpacesAndTabs(text, lineStart, member.Index) - lineStart));
            int indentEnd = SkipSpacesAndTabs(text, lineStart, member.Index);
            // Ends before a "\r\n" or "\n", so trailing holds only the rest of the closing brace's
            // line.
            string trailing = text.Substring(bodyClose + 1, System.Math.Max(0, GetLineEnd(text, bodyClose + 1) - bodyClose - 1));
            int start = indentEnd;
            int end = bodyClose + 1;
            // When that rest of line is blank, the range widens to whole lines, from the line
            // start through the newline, so no empty indented line is left. Otherwise it runs from
            // the member's first non-blank character to just past the closing brace.
            if (string.IsNullOrWhiteSpace(leading) && string.IsNullOrWhiteSpace(trailing))
            {
                start = lineStart;
                end = nextLineStart;
            }

            target = new RemovalTarget
            {
                StartOffset = start,
                EndOffset = end,
                Kind = kind,
                TargetName = targetName
            };
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int SkipSpacesAndTabs(string text, int start, int end)
        {
            int i;
            for (i = start; i < end && (text[i] == ' ' || text[i] == '\t'); i++)
            {
            }

            return i;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindBodyOpenBrace(string text, int start, int end)
        {
            // Starts after the ')' and stops before end, so a body brace at or past the block's
            // close is never found.
            for (int i = start + 1; i < end; i++)
            {
                char ch = text[i];
                switch (ch)
                {
                    case '{':
                        return i;
                    case ';':
                        return -1;
                }
            }

            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string StripComments(string text)
        {
            // Singleline lets '.' in the first pattern span newlines. Multiline makes '^' and '$'
            // in the second act per line.
            return Regex.Replace(Regex.Replace(text ?? string.Empty, StringTable.StringTable.Lookup(109076), string.Empty, RegexOptions.Singleline), StringTable.StringTable.Lookup(109098), string.Empty, RegexOptions.Multiline);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Match MatchStartMarker(string text)
        {
            return Regex.Match(text ?? string.Empty, StringTable.StringTable.Lookup(108808), RegexOptions.Multiline);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Match MatchEndMarker(string text, Match startMarker)
        {
            if (startMarker == null || !startMarker.Success)
            {
                return Match.Empty;
            }

            Regex regex = new Regex(StringTable.StringTable.Lookup(107934), RegexOptions.Multiline);
            // The search starts after the start marker, so a marker before it cannot match.
            return regex.Match(text, startMarker.Index + startMarker.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindReferenceInBlock(string text, int blockOpen, int blockClose, string name)
        {
            if (blockOpen < 0 || blockClose <= blockOpen || string.IsNullOrEmpty(name))
            {
                return -1;
            }

            // The name is escaped so its characters match literally.
            Regex regex = new Regex(StringTable.StringTable.Lookup(109172) + Regex.Escape(name) + StringTable.StringTable.Lookup(109062));
            for (Match match = regex.Match(text, blockOpen + 1, blockClose - blockOpen - 1); match.Success; match = match.NextMatch())
            {
                // Only references at depth 1, directly inside the outer block, count.
                if (GetBraceDepth(text, blockOpen, match.Index) == 1)
                {
                    return match.Index;
                }
            }

            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindClosingParenthesis(string text, int openIndex)
        {
            if (openIndex < 0 || openIndex >= text.Length || text[openIndex] != '(')
            {
                return -1;
            }

            int depth = 0;
            bool inString = false;
            bool inChar = false;
            bool escaped = false;
            // Scanning starts on the '(' itself, so depth becomes 1 at once and the match is found
            // when it returns to 0.
            for (int i = openIndex; i < text.Length; i++)
            {
                char c = text[i];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (inString | inChar && c == '\\')
                {
                    escaped = true;
                    continue;
                }

                // Parentheses inside string and char literals are ignored; a backslash in a
                // literal skips the next character.
                if (inChar || c != '"')
                {
                    if (!inString && c == '\'')
                    {
                        inChar = !inChar;
                    }
                    else
                    {
                        if (inString | inChar)
                        {
                            continue;
                        }

                        switch (c)
                        {
                            case '(':
                                depth++;
                                break;
                            case ')' when --depth == 0:
                                return i;
                        }
                    }
                }
                else
                {
                    inString = !inString;
                }
            }

            return -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string ReadIdentifier(string text, int start)
        {
            int i = start;
            for (; i < text.Length && char.IsWhiteSpace(text[i]); i++)
            {
            }

            int identifierStart = i;
            // Letters include all Unicode letters, and a leading digit is accepted. An empty
            // result means no identifier follows.
            for (; i < text.Length && (text[i] == '_' || char.IsLetterOrDigit(text[i])); i++)
            {
            }

            if (i <= identifierStart)
            {
                return string.Empty;
            }

            return text.Substring(identifierStart, i - identifierStart);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindEnclosingOpenBrace(string text, int position)
        {
            Stack<int> stack = new Stack<int>();
            // Stack holds braces not yet closed before position. A stray '}' with an empty stack
            // is ignored.
            ScanBraces(text, 0, System.Math.Min(position, text.Length), delegate (int i)
            {
                stack.Push(i);
            }, delegate
            {
                if (stack.Count > 0)
                {
                    stack.Pop();
                }
            });
            if (stack.Count <= 0)
            {
                return -1;
            }

            return stack.Peek();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int FindMatchingCloseBrace(string text, int openIndex)
        {
            if (openIndex < 0 || openIndex >= text.Length || text[openIndex] != '{')
            {
                return -1;
            }

            int depth = 0;
            int result = -1;
            // The brace at openIndex makes depth 1. shouldStop ends the scan at the first return
            // to 0; -1 means unbalanced.
            ScanBraces(text, openIndex, text.Length, delegate
            {
                depth++;
            }, delegate (int i)
            {
                depth--;
                if (depth == 0 && result < 0)
                {
                    result = i;
                }
            }, () => result >= 0);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int GetBraceDepth(string text, int start, int end)
        {
            int depth = 0;
            // Counting includes start, so with start on a '{' a position directly inside it gives
            // 1. Extra '}' can make the result negative.
            ScanBraces(text, start, System.Math.Min(end, text.Length), delegate
            {
                depth++;
            }, delegate
            {
                depth--;
            });
            return depth;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ScanBraces(string text, int start, int end, Action<int> onOpen, Action<int> onClose, Func<bool> shouldStop = null)
        {
            bool inString = false;
            bool inChar = false;
            bool escaped = false;
            bool inBlockComment = false;
            bool inLineComment = false;
            for (int i = start; i < end; i++)
            {
                // Checked before each character, so the scan ends on the character after the stop
                // condition became true.
                if (shouldStop != null && shouldStop())
                {
                    break;
                }

                char current = text[i];
                char next = ((i + 1 < end) ? text[i + 1] : '\0');
                if (inLineComment)
                {
                    if (current == '\n')
                    {
                        inLineComment = false;
                    }
                }
                else if (inBlockComment)
                {
                    if (current == '*' && next == '/')
                    {
                        inBlockComment = false;
                        i++;
                    }
                }
                else if (escaped)
                {
                    escaped = false;
                }
                else if (inString | inChar && current == '\\')
                {
                    escaped = true;
                }
                else if (!inChar && current == '"')
                {
                    inString = !inString;
                }
                else if (!inString && current == '\'')
                {
                    inChar = !inChar;
                }
                else
                {
                    // Braces and comment openers inside literals are ignored.
                    if (inString || inChar)
                    {
                        continue;
                    }

                    if (current == '/' && next == '/')
                    {
                        inLineComment = true;
                        i++;
                    }
                    else if (current == '/' && next == '*')
                    {
                        inBlockComment = true;
                        i++;
                    }
                    else if (current == '{')
                    {
                        onOpen?.Invoke(i);
                    }
                    else if (current == '}')
                    {
                        onClose?.Invoke(i);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetLineStart(string text, int position)
        {
            position = System.Math.Max(0, System.Math.Min(position, text.Length));
            // Searches from position - 1 so a position right after a '\n' returns position itself.
            int newline = ((position > 0) ? text.LastIndexOf('\n', position - 1) : (-1));
            if (newline >= 0)
            {
                return newline + 1;
            }

            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetLineEnd(string text, int position)
        {
            int newline = text.IndexOf('\n', System.Math.Max(0, position));
            if (newline < 0)
            {
                newline = text.Length;
            }

            if (newline > 0 && text[newline - 1] == '\r')
            {
                return newline - 1;
            }

            return newline;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetNextLineStart(string text, int position)
        {
            int newline = text.IndexOf('\n', System.Math.Max(0, position));
            if (newline >= 0)
            {
                return newline + 1;
            }

            // On the last line the next line start is the end of text.
            return text.Length;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static EditPoint CreateEditPointAt(EnvDTE.TextDocument document, string text, int offset)
        {
            offset = System.Math.Max(0, System.Math.Min(offset, text.Length));
            int line = 1;
            int lineStart = 0;
            for (int i = 0; i < offset; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                    lineStart = i + 1;
                }
            }

            int column = offset - lineStart + 1;
            EditPoint editPoint = document.StartPoint.CreateEditPoint();
            editPoint.MoveToLineAndOffset(line, column);
            return editPoint;
        }
    }
}
