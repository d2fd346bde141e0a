/*
 * Turns three kinds of input into finished pages: a dependency spec string, a block of source
 * code, and a parsed document's declarations. Each public entry point builds a body in a
 * StringBuilder and passes it to WrapInTemplate, and invalid input goes through RenderError
 * instead. For specs, RenderDependencyTree splits off the root, ParseDependencies turns the comma
 * list into name and qualifier pairs, and AppendTreeNode recurses through a caller-supplied
 * resolver while sharing one visited set. For code, RenderCodeListing normalizes line breaks,
 * writes a number column, and then feeds each tab-expanded line to HighlightLine. HighlightLine
 * carries a block-comment flag from line to line and hands lines starting with '#' to
 * AppendPreprocessorLine.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        private static readonly string HeaderNote;
        private static readonly string FooterNote;
        private static readonly System.Collections.Generic.HashSet<string> DirectDeclarationKinds;
        private static readonly System.Collections.Generic.HashSet<string> MethodMemberKinds;
        private static readonly System.Text.RegularExpressions.Regex IdentifierRegex;
        private static readonly System.Text.RegularExpressions.Regex TokenPattern;
        /// <summary>
        /// HighlightLine checks each whole identifier against this set, using the set's own
        /// comparer, to decide whether it gets the keyword wrapper.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Keywords;

		/// <summary>
		/// Expects a spec of the form "root|dep1, dep2", so "App|Lib, Core" gives root App with two
		/// top-level dependencies. A blank spec, a missing '|' and an empty list after it all
		/// produce the same error page. Dependencies are written before the root: the root's anchor
		/// comes last, after the nested output of its children.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string RenderDependencyTree(string spec, Func<string, string> resolveDependencies)
		{
			if (string.IsNullOrWhiteSpace(spec))
			{
				return RenderError(StringTable.StringTable.Lookup(45390));
			}
			int separatorIndex = spec.IndexOf('|');
			if (separatorIndex < 0)
			{
				return RenderError(StringTable.StringTable.Lookup(45390));
			}
			string root = spec.Substring(0, separatorIndex).Trim();
			List<Tuple<string, string>> dependencies = ParseDependencies(spec.Substring(separatorIndex + 1).Trim());
			if (dependencies.Count == 0)
			{
				return RenderError(StringTable.StringTable.Lookup(45390));
			}
			// The root is seeded into visited, so a dependency that names the root is written as a
			// leaf and is not expanded again.
			HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal)
			{
				root
			};
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.AppendLine(StringTable.StringTable.Lookup(45406));
			builder.AppendLine(StringTable.StringTable.Lookup(45474));
			builder.AppendLine(StringTable.StringTable.Lookup(45654));
			// A single dependency is written inline. Two or more get a group fragment, and each
			// child sits between its own opening and closing fragments.
			if (dependencies.Count == 1)
			{
				AppendTreeNode(builder, dependencies[0].Item1, dependencies[0].Item2, resolveDependencies, visited);
			}
			else
			{
				builder.AppendLine(StringTable.StringTable.Lookup(45794));
				foreach (Tuple<string, string> dependency in dependencies)
				{
					builder.AppendLine(StringTable.StringTable.Lookup(45654));
					AppendTreeNode(builder, dependency.Item1, dependency.Item2, resolveDependencies, visited);
					builder.AppendLine(StringTable.StringTable.Lookup(45958));
				}
				builder.AppendLine(StringTable.StringTable.Lookup(45958));
			}
			// The entry-point flag selects a different class string and leaves out the anchor-id
			// part that ordinary nodes get.
			AppendAnchor(builder, root, isEntryPoint: true);
			builder.AppendLine(StringTable.StringTable.Lookup(45958));
			builder.AppendLine(StringTable.StringTable.Lookup(45958));
			// The spec-derived body gets a fixed title, and both optional template arguments are
			// null.
			return WrapInTemplate(StringTable.StringTable.Lookup(2160), builder.ToString(), null, null);
		}

		/// <summary>
		/// Splits on commas, trims each entry and drops blank ones, so "A, , B" yields two entries.
		/// A null or blank text returns an empty list, which lets AppendTreeNode pass a resolver
		/// result of null straight in.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static List<Tuple<string, string>> ParseDependencies(string text)
		{
			List<Tuple<string, string>> result = new List<Tuple<string, string>>();
			if (string.IsNullOrWhiteSpace(text))
			{
				return result;
			}
			string[] parts = text.Split(',');
			foreach (string part in parts)
			{
				string entry = part.Trim();
				if (!string.IsNullOrWhiteSpace(entry))
				{
					string qualifier = "";
					string name = entry;
					string[] prefixes = new string[9]
					{
						StringTable.StringTable.Lookup(45974),
						StringTable.StringTable.Lookup(45992),
						StringTable.StringTable.Lookup(46016),
						StringTable.StringTable.Lookup(46036),
						StringTable.StringTable.Lookup(46070),
						StringTable.StringTable.Lookup(46110),
						StringTable.StringTable.Lookup(46146),
						StringTable.StringTable.Lookup(46180),
						StringTable.StringTable.Lookup(46220)
					};
					// The first prefix that matches with ordinal comparison wins, so array order
					// matters when one prefix begins another. The matched prefix, trimmed, becomes
					// the qualifier and the trimmed rest becomes the name. With no match, the
					// qualifier stays the empty string and the whole entry is the name.
					foreach (string prefix in prefixes)
					{
						if (entry.StartsWith(prefix, StringComparison.Ordinal))
						{
							qualifier = entry.Substring(0, prefix.Length).Trim();
							name = entry.Substring(prefix.Length).Trim();
							break;
						}
					}
					result.Add(Tuple.Create(name, qualifier));
				}
			}
			return result;
		}

		/// <summary>
		/// Writes a node's children first, then its own anchor, then its qualifier if present, then
		/// a closing fragment. The resolver is called only for names not yet in visited. A repeated
		/// name, including one in a cycle, is still written, but as a leaf, so each name is
		/// expanded at most once per render. Because visited is shared across siblings, a
		/// dependency reached through two branches shows its subtree only under the branch written
		/// first.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AppendTreeNode(StringBuilder builder, string name, string qualifier, Func<string, string> resolveDependencies, HashSet<string> visited)
		{
			List<Tuple<string, string>> children = new List<Tuple<string, string>>();
			if (!visited.Contains(name))
			{
				visited.Add(name);
				// A null resolver yields null here, which ParseDependencies maps to an empty list,
				// so the node becomes a leaf.
				children = ParseDependencies(resolveDependencies?.Invoke(name));
			}
			if (children.Count > 0)
			{
				if (children.Count == 1)
				{
					AppendTreeNode(builder, children[0].Item1, children[0].Item2, resolveDependencies, visited);
				}
				else
				{
					builder.AppendLine(StringTable.StringTable.Lookup(45794));
					foreach (Tuple<string, string> child in children)
					{
						builder.AppendLine(StringTable.StringTable.Lookup(45654));
						AppendTreeNode(builder, child.Item1, child.Item2, resolveDependencies, visited);
						builder.AppendLine(StringTable.StringTable.Lookup(45958));
					}
					builder.AppendLine(StringTable.StringTable.Lookup(45958));
				}
			}
			AppendAnchor(builder, name, false);
			if (!string.IsNullOrWhiteSpace(qualifier))
			{
				builder.Append(StringTable.StringTable.Lookup(46256)).Append(HtmlEncode(qualifier)).AppendLine(StringTable.StringTable.Lookup(45958));
			}
			builder.AppendLine(StringTable.StringTable.Lookup(46372));
		}

		/// <summary>
		/// Non-entry nodes get ToAnchorId(name) written twice between fixed fragments, while the
		/// visible name is passed through HtmlEncode.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AppendAnchor(StringBuilder builder, string name, bool isEntryPoint)
		{
			string cssClass = (isEntryPoint ? StringTable.StringTable.Lookup(46852) : StringTable.StringTable.Lookup(46502));
			builder.Append(StringTable.StringTable.Lookup(47172)).Append(cssClass).Append(StringTable.StringTable.Lookup(16198));
			if (!isEntryPoint)
			{
				builder.Append(StringTable.StringTable.Lookup(47200)).Append(ToAnchorId(name)).Append(StringTable.StringTable.Lookup(47290)).Append(ToAnchorId(name))
					.Append(StringTable.StringTable.Lookup(16198));
			}
			builder.Append(StringTable.StringTable.Lookup(16180)).Append(HtmlEncode(name)).AppendLine(StringTable.StringTable.Lookup(45958));
		}

		/// <summary>
		/// Null or empty code returns an error page. Otherwise two passes run over the same lines
		/// array: one writes the numbers 1 to n, the next writes the highlighted lines, so the
		/// counts always match.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string RenderCodeListing(string title, string code)
		{
			if (string.IsNullOrEmpty(code))
			{
				return RenderError(StringTable.StringTable.Lookup(47328));
			}
			// After the looked-up replacement, every remaining '\r' becomes '\n', so a lone
			// carriage return also ends a line. TrimEnd then drops trailing breaks, so "x\n\n"
			// gives one line, not three.
			string normalized = code.Replace(StringTable.StringTable.Lookup(2944), StringTable.StringTable.Lookup(43184)).Replace('\r', '\n').TrimEnd('\n');
			// Split on an empty string would return one empty element, so code made only of line
			// breaks yields no lines at all.
			string[] lines = ((normalized.Length == 0) ? new string[0] : normalized.Split('\n'));
			// Passed by ref to HighlightLine for every line, so a block comment opened on one line
			// colours the following lines until it is closed.
			bool inBlockComment = false;
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			builder.AppendLine(StringTable.StringTable.Lookup(47342));
			builder.AppendLine(StringTable.StringTable.Lookup(47360));
			builder.AppendLine(StringTable.StringTable.Lookup(47408));
			builder.AppendLine(StringTable.StringTable.Lookup(47456));
			builder.AppendLine(StringTable.StringTable.Lookup(47504));
			builder.AppendLine(StringTable.StringTable.Lookup(47552));
			builder.AppendLine(StringTable.StringTable.Lookup(47600));
			builder.AppendLine(StringTable.StringTable.Lookup(47648));
			builder.AppendLine(StringTable.StringTable.Lookup(47668));
			builder.AppendLine(StringTable.StringTable.Lookup(47968));
			builder.AppendLine(StringTable.StringTable.Lookup(48134));
			for (int i = 0; i < lines.Length; i++)
			{
				builder.Append(StringTable.StringTable.Lookup(48528)).Append(i + 1).AppendLine(StringTable.StringTable.Lookup(45958));
			}
			builder.AppendLine(StringTable.StringTable.Lookup(48688));
			builder.AppendLine(StringTable.StringTable.Lookup(48702));
			for (int j = 0; j < lines.Length; j++)
			{
				// Tabs are expanded to 3-column stops before highlighting, so the literal and
				// comment spans contain spaces only.
				string highlighted = HighlightLine(ExpandTabs(lines[j], 3), ref inBlockComment);
				// An empty result, such as from a blank source line, is replaced with a fixed
				// fragment so the row still holds some content.
				if (string.IsNullOrEmpty(highlighted))
				{
					highlighted = StringTable.StringTable.Lookup(48836);
				}
				builder.Append(StringTable.StringTable.Lookup(48852));
				builder.Append(highlighted);
				builder.AppendLine(StringTable.StringTable.Lookup(45958));
			}
			builder.AppendLine(StringTable.StringTable.Lookup(48688));
			builder.AppendLine(StringTable.StringTable.Lookup(49008));
			builder.AppendLine(StringTable.StringTable.Lookup(45958));
			return WrapInTemplate(title, builder.ToString(), null, StringTable.StringTable.Lookup(49054));
		}

		/// <summary>
		/// Scans left to right, and each branch consumes one token and wraps it. The tests run in
		/// this order: open block comment, line comment, block opener, quoted literal, identifier,
		/// number, and any other single character. Preprocessor handling is skipped while inside a
		/// block comment, so a '#' line inside a comment is coloured as comment text.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string HighlightLine(string line, ref bool inBlockComment)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			int index = 0;
			int length = line.Length;
			if (!inBlockComment && AppendPreprocessorLine(line, builder))
			{
				return builder.ToString();
			}
			while (index < length)
			{
				if (inBlockComment)
				{
					// If no terminator is found, the rest of the line is comment and the flag
					// stays set for the next line. If one is found, the span runs two characters
					// past the match, and the flag clears so normal scanning resumes.
					int commentEnd = line.IndexOf(StringTable.StringTable.Lookup(43330), index, StringComparison.Ordinal);
					if (commentEnd < 0)
					{
						builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(line.Substring(index))).Append(StringTable.StringTable.Lookup(49134));
						index = length;
						break;
					}
					builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(line.Substring(index, commentEnd + 2 - index))).Append(StringTable.StringTable.Lookup(49134));
					index = commentEnd + 2;
					inBlockComment = false;
					continue;
				}
				char current = line[index];
				if (current == '/' && index + 1 < length && line[index + 1] == '/')
				{
					builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(line.Substring(index))).Append(StringTable.StringTable.Lookup(49134));
					index = length;
					break;
				}
				// The flag is set before the terminator search, so an opener with no terminator on
				// this line leaves the flag set for later lines.
				if (current == '/' && index + 1 < length && line[index + 1] == '*')
				{
					inBlockComment = true;
					int blockEnd = line.IndexOf(StringTable.StringTable.Lookup(43330), index + 2, StringComparison.Ordinal);
					if (blockEnd < 0)
					{
						builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(line.Substring(index))).Append(StringTable.StringTable.Lookup(49134));
						index = length;
						break;
					}
					builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(line.Substring(index, blockEnd + 2 - index))).Append(StringTable.StringTable.Lookup(49134));
					index = blockEnd + 2;
					inBlockComment = false;
				}
				else if (current == '"' || current == '\'')
				{
					char quote = current;
					int literalStart = index;
					index++;
					while (index < length && line[index] != quote)
					{
						if (line[index] == '\\' && index + 1 < length)
						{
							index++;
						}
						index++;
					}
					if (index < length)
					{
						index++;
					}
					builder.Append(StringTable.StringTable.Lookup(49152)).Append(HtmlEncode(line.Substring(literalStart, index - literalStart))).Append(StringTable.StringTable.Lookup(49134));
				}
				else if (char.IsLetter(current) || current == '_')
				{
					// The scan starts only on a letter or '_' but continues through digits. A
					// non-keyword counts as call-like if the next non-whitespace character is '(',
					// so "Foo (" is treated like "Foo(". The lookahead does not consume that
					// whitespace, which the default branch emits later.
					int wordStart = index;
					while (index < length && (char.IsLetterOrDigit(line[index]) || line[index] == '_'))
					{
						index++;
					}
					string word = line.Substring(wordStart, index - wordStart);
					if (Keywords.Contains(word))
					{
						builder.Append(StringTable.StringTable.Lookup(49190)).Append(HtmlEncode(word)).Append(StringTable.StringTable.Lookup(49134));
					}
					else
					{
						int lookahead = index;
						while (lookahead < length && char.IsWhiteSpace(line[lookahead]))
						{
							lookahead++;
						}
						if (lookahead < length && line[lookahead] == '(')
						{
							builder.Append(StringTable.StringTable.Lookup(49228)).Append(HtmlEncode(word)).Append(StringTable.StringTable.Lookup(49134));
						}
						else
						{
							builder.Append(HtmlEncode(word));
						}
					}
				}
				else if (char.IsDigit(current) || (current == '.' && index + 1 < length && char.IsDigit(line[index + 1])))
				{
					int numberStart = index;
					if (current == '0' && index + 1 < length && (line[index + 1] == 'x' || line[index + 1] == 'X'))
					{
						index += 2;
						while (index < length && StringTable.StringTable.Lookup(49266).IndexOf(line[index]) >= 0)
						{
							index++;
						}
					}
					else if (current == '0' && index + 1 < length && (line[index + 1] == 'b' || line[index + 1] == 'B'))
					{
						index += 2;
						while (index < length && StringTable.StringTable.Lookup(49316).IndexOf(line[index]) >= 0)
						{
							index++;
						}
					}
					else
					{
						while (index < length && (char.IsDigit(line[index]) || StringTable.StringTable.Lookup(49326).IndexOf(line[index]) >= 0))
						{
							index++;
						}
					}
					builder.Append(StringTable.StringTable.Lookup(49350)).Append(HtmlEncode(line.Substring(numberStart, index - numberStart))).Append(StringTable.StringTable.Lookup(49134));
				}
				else
				{
					// Everything else, such as whitespace, operators and punctuation, is encoded
					// and emitted one character at a time.
					builder.Append(HtmlEncode(current.ToString()));
					index++;
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Each non-tab character advances the column by one, and a tab pads to the next multiple
		/// of tabSize. With tabSize 3, "ab\tc" has the tab at column 2, adds 3 - 2 % 3 = 1 space
		/// and gives "ab c". Input that is null, empty or tab-free is returned as the same
		/// instance.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static string ExpandTabs(string line, int tabSize)
		{
			if (string.IsNullOrEmpty(line) || line.IndexOf('\t') < 0)
			{
				return line;
			}
			System.Text.StringBuilder builder = new System.Text.StringBuilder(line.Length);
			int column = 0;
			for (int i = 0; i < line.Length; i++)
			{
				char current = line[i];
				if (current == '\t')
				{
					int spaces = tabSize - column % tabSize;
					for (int s = 0; s < spaces; s++)
					{
						builder.Append(' ');
					}
					column += spaces;
				}
				else
				{
					builder.Append(current);
					column++;
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Returns false without writing anything when the first non-whitespace character is not
		/// '#', and HighlightLine then scans the line normally. On true the whole line has been
		/// written. For "  #define X // y" the directive is "#define", its name is "define" and the
		/// rest is " X // y", which is split at index 3 into " X " and "// y". A lone "#" gives an
		/// empty name.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static bool AppendPreprocessorLine(string line, StringBuilder builder)
		{
			if (string.IsNullOrEmpty(line))
			{
				return false;
			}
			int i = 0;
			for (; i < line.Length && char.IsWhiteSpace(line[i]); i++)
			{
			}
			if (i >= line.Length || line[i] != '#')
			{
				return false;
			}
			if (i > 0)
			{
				builder.Append(HtmlEncode(line.Substring(0, i)));
			}
			int directiveEnd = i + 1;
			for (; directiveEnd < line.Length && !char.IsWhiteSpace(line[directiveEnd]); directiveEnd++)
			{
			}
			string directive = line.Substring(i, directiveEnd - i);
			string directiveName = ((directive.Length > 1) ? directive.Substring(1) : string.Empty);
			builder.Append(StringTable.StringTable.Lookup(49388)).Append(HtmlEncode(directive)).Append(StringTable.StringTable.Lookup(49134));
			string rest = line.Substring(directiveEnd);
			// Two looked-up directive names route the rest to AppendIncludeDirective. All others
			// split the rest at the first comment start found outside a double-quoted string.
			if (string.Equals(directiveName, StringTable.StringTable.Lookup(49426), StringComparison.Ordinal) || string.Equals(directiveName, StringTable.StringTable.Lookup(49444), StringComparison.Ordinal))
			{
				AppendIncludeDirective(rest, builder);
			}
			else
			{
				int commentStart = FindCommentStart(rest);
				if (commentStart >= 0)
				{
					builder.Append(StringTable.StringTable.Lookup(49388)).Append(HtmlEncode(rest.Substring(0, commentStart))).Append(StringTable.StringTable.Lookup(49134));
					builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(rest.Substring(commentStart))).Append(StringTable.StringTable.Lookup(49134));
				}
				else
				{
					builder.Append(StringTable.StringTable.Lookup(49388)).Append(HtmlEncode(rest)).Append(StringTable.StringTable.Lookup(49134));
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the index of the first '/' followed by '/' or '*' outside a double-quoted
		/// string, or -1 if there is none. Backslash escapes are honoured inside strings, and
		/// single quotes are not tracked. The loop stops one character early because it needs a
		/// pair. For "\"a//b\" //c" the result is 7.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static int FindCommentStart(string text)
		{
			bool inString = false;
			bool escaped = false;
			for (int i = 0; i + 1 < text.Length; i++)
			{
				char c = text[i];
				if (inString)
				{
					if (escaped)
					{
						escaped = false;
					}
					else if (c == '\\')
					{
						escaped = true;
					}
					else if (c == '"')
					{
						inString = false;
					}
				}
				else if (c == '"')
				{
					inString = true;
				}
				else if (c == '/' && (text[i + 1] == '/' || text[i + 1] == '*'))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Leading whitespace is emitted as plain text. If the next character is '&lt;' or '"' and
		/// its closing partner appears later, that span gets the literal wrapper. The remainder is
		/// searched with an ordinal match for a looked-up marker: the text before it is plain and
		/// the text from it onward gets the comment wrapper. With an unmatched opener, the opener
		/// stays in the remainder and goes through the same search. Empty input writes nothing.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void AppendIncludeDirective(string text, StringBuilder builder)
		{
			if (string.IsNullOrEmpty(text))
			{
				return;
			}
			int i = 0;
			for (; i < text.Length && char.IsWhiteSpace(text[i]); i++)
			{
			}
			if (i > 0)
			{
				builder.Append(HtmlEncode(text.Substring(0, i)));
			}
			if (i < text.Length)
			{
				char opening = text[i];
				// '\0' means no recognized opener, so no literal span is attempted.
				char closing = ((opening == '<') ? '>' : ((opening == '"') ? '"' : '\0'));
				if (closing != 0)
				{
					int closingIndex = text.IndexOf(closing, i + 1);
					if (closingIndex >= 0)
					{
						builder.Append(StringTable.StringTable.Lookup(49152)).Append(HtmlEncode(text.Substring(i, closingIndex - i + 1))).Append(StringTable.StringTable.Lookup(49134));
						i = closingIndex + 1;
					}
				}
				if (i < text.Length)
				{
					string remainder = text.Substring(i);
					int commentStart = remainder.IndexOf(StringTable.StringTable.Lookup(42802), StringComparison.Ordinal);
					if (commentStart >= 0)
					{
						if (commentStart > 0)
						{
							builder.Append(HtmlEncode(remainder.Substring(0, commentStart)));
						}
						builder.Append(StringTable.StringTable.Lookup(49096)).Append(HtmlEncode(remainder.Substring(commentStart))).Append(StringTable.StringTable.Lookup(49134));
					}
					else
					{
						builder.Append(HtmlEncode(remainder));
					}
				}
			}
		}

		/// <summary>
		/// The message is encoded, placed between fixed fragments and given a fixed title, with no
		/// path and no extra template argument.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string RenderError(string message)
		{
			return WrapInTemplate(StringTable.StringTable.Lookup(49460), StringTable.StringTable.Lookup(49482) + HtmlEncode(message) + StringTable.StringTable.Lookup(45958), null, null);
		}

		/// <summary>
		/// A null document returns an error page, and a null declaration list is treated as empty,
		/// which writes a fixed fragment. The document's full path is passed as the third template
		/// argument.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static string RenderDeclarations(Parsing.ParsedDocument document, bool includeAll = false, bool detailed = false)
		{
			if (document == null)
			{
				return RenderError(StringTable.StringTable.Lookup(49524));
			}
			System.Text.StringBuilder builder = new System.Text.StringBuilder();
			// Sorted by start line. OrderBy is stable, so declarations with equal keys keep their
			// source order.
			List<Declarations.Declaration> declarations = ((document.Declarations != null) ? Enumerable.ToList(Enumerable.OrderBy(document.Declarations, (Declarations.Declaration d) => d.GetLine())) : new List<Declarations.Declaration>());
			if (declarations.Count == 0)
			{
				builder.Append(StringTable.StringTable.Lookup(49540));
			}
			else
			{
				// Only declarations whose parent id is 0 go in as the first list, with the full
				// sorted list passed alongside, so both keep the start-line order.
				WriteMembers(builder, Enumerable.ToList(Enumerable.Where(declarations, (Declarations.Declaration d) => d.GetParentId() == 0)), declarations, includeAll, detailed);
			}
			return WrapInTemplate(StringTable.StringTable.Lookup(49460), builder.ToString(), document.GetFullPath(), null);
		}
    }
}
