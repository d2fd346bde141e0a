/*
 * Renders parsed declarations as an HTML documentation page. RenderDocument sorts the requested
 * declarations by line and writes either one type block or a list of members. It then wraps the
 * body in a page template through WrapInTemplate. WriteMembers and WriteTypeBlock call each other
 * to descend through nested declarations, which they find by parent id in the full declaration
 * list, and each declaration goes to type, method, function-pointer or generic member output.
 * Function-pointer detection and parsing share one scan: it ignores text inside angle brackets and
 * looks for a parenthesized group that contains '*' and is followed by another '(' list.
 */
using Parsing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Declarations;


namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        /// <summary>
        /// Builds a whole page for the given declarations, and a null or empty list yields
        /// RenderError output instead. The document's own declaration list, sorted by line, serves
        /// for visibility checks and nested-member lookup. When the document or that list is null,
        /// the requested declarations are used for this, so nesting is then found only among them.
        /// A blank title is replaced by a lookup string. A null document gives a null path, which
        /// WrapInTemplate turns into empty text.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string RenderDocument(string title, ParsedDocument document, List<Declaration> declarations, bool visibleOnly = false) {
            List<Declaration> sorted = declarations != null ? declarations.OrderBy(x => x.GetLine()).ToList() : new List<Declaration>();
            if (sorted.Count == 0) {
                return RenderError(StringTable.StringTable.Lookup(16240));
            }
            StringBuilder html = new StringBuilder();
            List<Declaration> allDeclarations = document != null && document.Declarations != null ? document.Declarations.OrderBy(h => h.GetLine()).ToList() : sorted;
            // Only a lone declaration whose kind is in DirectDeclarationKinds goes straight to
            // WriteTypeBlock. Two types, or a single method, go through WriteMembers, which still
            // sends each type to WriteTypeBlock.
            if (sorted.Count == 1 && DirectDeclarationKinds.Contains(sorted[0].GetMemberKind())) {
                WriteTypeBlock(html, sorted[0], allDeclarations, visibleOnly);
            }
            else {
                WriteMembers(html, sorted, allDeclarations, visibleOnly);
            }
            return WrapInTemplate(string.IsNullOrWhiteSpace(title) ? StringTable.StringTable.Lookup(49610) : title, html.ToString(), document?.GetFullPath());
        }
        
        /// <summary>
        /// Appends fixed lookup strings in a set order: the encoded title sits between two of them,
        /// followed by HeaderNote, further fixed lines, the optional anchor, the body, the escaped
        /// path, FooterNote and the last fixed lines. The order of the appends is the order of the
        /// output, so moving a line moves its text in the page.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string WrapInTemplate(string title, string bodyHtml, string filePath = null, string anchor = null) {
            StringBuilder html = new StringBuilder();
            html.AppendLine(StringTable.StringTable.Lookup(15008));
            html.AppendLine(StringTable.StringTable.Lookup(49622));
            html.AppendLine(StringTable.StringTable.Lookup(49664));
            html.AppendLine(StringTable.StringTable.Lookup(49680));
            html.AppendLine(StringTable.StringTable.Lookup(49740));
            html.Append(StringTable.StringTable.Lookup(49862)).Append(HtmlEncode(title)).AppendLine(StringTable.StringTable.Lookup(49888));
            html.AppendLine(StringTable.StringTable.Lookup(49908));
            html.AppendLine(HeaderNote);
            html.AppendLine(StringTable.StringTable.Lookup(49934));
            html.AppendLine(StringTable.StringTable.Lookup(3042));
            html.AppendLine(StringTable.StringTable.Lookup(7022));
            html.AppendLine(StringTable.StringTable.Lookup(49962));
            html.Append(StringTable.StringTable.Lookup(50048));
            // RenderDocument never passes anchor, so it appears only for other callers.
            if (!string.IsNullOrWhiteSpace(anchor)) {
                // A single space separates the encoded anchor from the lookup text before it. With
                // no anchor, the two fixed strings are written back to back.
                html.Append(' ').Append(HtmlEncode(anchor));
            }
            html.AppendLine(StringTable.StringTable.Lookup(16042));
            // bodyHtml is already markup and is added without escaping. The title goes through
            // HtmlEncode and the path through EscapeXmlText.
            html.AppendLine(bodyHtml);
            html.AppendLine(StringTable.StringTable.Lookup(50120));
            html.AppendLine(StringTable.StringTable.Lookup(50160));
            html.AppendLine(StringTable.StringTable.Lookup(50204));
            html.Append(StringTable.StringTable.Lookup(50232)).Append(EscapeXmlText(filePath ?? string.Empty)).AppendLine(StringTable.StringTable.Lookup(50268));
            html.AppendLine(FooterNote);
            html.AppendLine(StringTable.StringTable.Lookup(50276));
            html.AppendLine(StringTable.StringTable.Lookup(7692));
            html.AppendLine(StringTable.StringTable.Lookup(50306));
            return html.ToString();
        }
        
        /// <summary>
        /// Returns empty text for null or empty input. Otherwise it applies four replacements one
        /// after another, each on the result of the one before. Reordering them can therefore
        /// change the output if a replacement value contains a string searched for later.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string EscapeXmlText(string text) {
            if (string.IsNullOrEmpty(text)) {
                return string.Empty;
            }
            return text
                .Replace(StringTable.StringTable.Lookup(16036), StringTable.StringTable.Lookup(50324))
                .Replace(StringTable.StringTable.Lookup(16220), StringTable.StringTable.Lookup(50332))
                .Replace(StringTable.StringTable.Lookup(43338), StringTable.StringTable.Lookup(50340))
                .Replace(StringTable.StringTable.Lookup(43184), StringTable.StringTable.Lookup(50348));
        }
        
        /// <summary>
        /// The list is sorted again by line here, so output follows source order however the caller
        /// ordered it. withWrapper is passed on only to WriteTypeBlock, so methods and other
        /// members are never wrapped.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteMembers(StringBuilder html, List<Declaration> declarations, List<Declaration> allDeclarations, bool visibleOnly = false, bool withWrapper = false) {
            // The order of checks matters. Type kinds come first, then MethodMemberKinds.
            // Member kind 16686 goes to AppendFunctionPointerDoc only when its text parses as a function pointer;
            // every other declaration gets generic member output.
            foreach (Declaration declaration in declarations.OrderBy(g => g.GetLine())) {
                if (DirectDeclarationKinds.Contains(declaration.GetMemberKind())) {
                    WriteTypeBlock(html, declaration, allDeclarations, visibleOnly, withWrapper);
                } else if (MethodMemberKinds.Contains(declaration.GetMemberKind())) {
                    WriteMethodBlock(html, declaration, allDeclarations, visibleOnly);
                } else if (declaration.GetMemberKind() == StringTable.StringTable.Lookup(16686) && IsFunctionPointerDeclaration(declaration.DeclarationText)) {
                    AppendFunctionPointerDoc(html, declaration, allDeclarations, visibleOnly);
                } else {
                    AppendMemberDoc(html, declaration, allDeclarations, visibleOnly);
                }
            }
        }
        
        /// <summary>
        /// Writes a type's own documentation and then its nested members, calling WriteMembers so
        /// that nested types are handled the same way at any depth. The visibility result is
        /// computed once. It decides whether the type is skipped and, in wrapper mode, which of two
        /// lookup strings goes into the opening markup.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteTypeBlock(StringBuilder html, Declaration declaration, List<Declaration> allDeclarations, bool visibleOnly = false, bool withWrapper = false) {
            // When visibleOnly is set, a declaration for which HasOnlyVisibleAncestors returns false
            // is dropped along with all its nested members, because the return comes before the
            // recursion below.
            bool isVisible = HasOnlyVisibleAncestors(declaration, allDeclarations);
            if (visibleOnly && !isVisible) {
                return;
            }
            // The opening fragment carries the source line, the encoded anchor from
            // BuildMemberAnchor, the ClassifyVisibility result, the encoded kind label and the
            // encoded symbol name. The three appends at the end of this method come after all
            // nested output, so nested members land between this opening and those lines.
            if (withWrapper) {
                string anchor = BuildMemberAnchor(declaration);
                html.Append(StringTable.StringTable.Lookup(50356)).Append(isVisible ? StringTable.StringTable.Lookup(50456) : StringTable.StringTable.Lookup(50442))
                    .Append(StringTable.StringTable.Lookup(50468)).Append(declaration.GetLine())
                    .Append(StringTable.StringTable.Lookup(50498))
                    .Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(50666))
                    .Append(ClassifyVisibility(declaration.GetMemberKind())).Append(StringTable.StringTable.Lookup(16042)).Append(HtmlEncode(GetKindLabel(declaration.GetMemberKind()))).Append(StringTable.StringTable.Lookup(50796)).Append(HtmlEncode(GetSymbolName(declaration)))
                    .AppendLine(StringTable.StringTable.Lookup(50864));
                html.Append(StringTable.StringTable.Lookup(50894)).Append(HtmlEncode(anchor)).AppendLine(StringTable.StringTable.Lookup(16042));
                html.AppendLine(StringTable.StringTable.Lookup(50952));
            }
            // Runs before the nested lookup, so a type's own documentation always comes before its
            // members.
            AppendMemberDoc(html, declaration, allDeclarations, visibleOnly);
            // Nested members are the entries of allDeclarations whose parent id (GetParentId) is this
            // declaration's own id (GetId). An id of 0 means no nested lookup is
            // done.
            if (declaration.GetId() != 0) {
                // For example, if this declaration's id is 7, every entry of allDeclarations with
                // parent id 7 is collected and sorted by line. The search covers the full list,
                // not only the batch WriteMembers received.
                List<Declaration> nestedMembers = allDeclarations.Where(j => j.GetParentId() == declaration.GetId()).OrderBy(k => k.GetLine()).ToList();
                if (nestedMembers.Count > 0) {
                    WriteMembers(html, nestedMembers, allDeclarations, visibleOnly, withWrapper);
                }
            }
            // These three lines are written even when no nested members were found.
            if (withWrapper) {
                html.AppendLine(StringTable.StringTable.Lookup(45958));
                html.AppendLine(StringTable.StringTable.Lookup(45958));
                html.AppendLine(StringTable.StringTable.Lookup(45958));
            }
        }
        
        /// <summary>
        /// Parses the doc comment and the signature before the visibility check, so both parsers
        /// also run for methods that are then skipped. It writes the qualified name, the command
        /// name with its summary and description, one entry per parameter, and a source snippet
        /// built from the doc comment and the possibly trimmed declaration text.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WriteMethodBlock(StringBuilder html, Declaration declaration, List<Declaration> allDeclarations, bool visibleOnly = false) {
            CommandSet doc = ParseXmlDoc(declaration.GetDocComment());
            Command command = ParseMethodSignature(declaration, doc);
            bool isVisible = HasOnlyVisibleAncestors(declaration, allDeclarations);
            if (visibleOnly && !isVisible) {
                return;
            }
            // This uses BuildTypeAnchor, not the BuildMemberAnchor that type blocks use. The one
            // value is reused for the signature, every parameter entry and the snippet.
            string anchor = BuildTypeAnchor(declaration);
            string description = string.Empty;
            // With title "Adds items" and footer "Returns count", description becomes "Adds
            // items", then lookup 43184, lookup 51002 and "Returns count". With only a footer, the
            // 43184 separator is left out and the text starts with lookup 51002.
            if (!string.IsNullOrWhiteSpace(doc.GetTitle())) {
                description = doc.GetTitle();
            }
            if (!string.IsNullOrWhiteSpace(doc.GetFooter())) {
                if (!string.IsNullOrWhiteSpace(description)) {
                    description += StringTable.StringTable.Lookup(43184);
                }
                description += StringTable.StringTable.Lookup(51002) + doc.GetFooter();
            }

            string sourceText = declaration.DeclarationText ?? string.Empty;
            string qualifiedName;
            // Modifiers are taken from the declaration text only when the doc gives neither a
            // title nor a footer. sourceText then loses them, which changes the signature text built
            // at the end.
            if (string.IsNullOrWhiteSpace(description)) {
                string inlineComment;
                sourceText = ExtractInlineComment(sourceText, out inlineComment);
                if (!string.IsNullOrWhiteSpace(inlineComment)) {
                    description = inlineComment;
                }
            }

            html.Append(StringTable.StringTable.Lookup(51022)).Append(isVisible ? StringTable.StringTable.Lookup(50456) : StringTable.StringTable.Lookup(50442))
                .Append(StringTable.StringTable.Lookup(50468)).Append(declaration.GetLine()).AppendLine(StringTable.StringTable.Lookup(16042));
            html.AppendLine(StringTable.StringTable.Lookup(51120));
            // GetQualifiedName receives a lookup string as its second argument, and its result is
            // encoded before it is appended.
            qualifiedName = GetQualifiedName(declaration, StringTable.StringTable.Lookup(51176));
            html.Append(StringTable.StringTable.Lookup(51188)).Append(HtmlEncode(qualifiedName)).AppendLine(StringTable.StringTable.Lookup(51232));
            html.Append(StringTable.StringTable.Lookup(51354));
            html.Append(StringTable.StringTable.Lookup(51438));
            html.Append(StringTable.StringTable.Lookup(51556))
                .Append(HtmlEncode(anchor))
                .Append(StringTable.StringTable.Lookup(51672));
            // The parent name is passed along with the command name, and the same call formats
            // each parameter name below.
            html.Append(FormatSignatureName(command.Name, declaration.GetParentName()));
            // A blank summary is replaced by FallbackIfBlank. The description is encoded but gets
            // no fallback, so an empty description stays empty.
            html.Append(StringTable.StringTable.Lookup(49134))
                .Append(StringTable.StringTable.Lookup(51700)).Append(HtmlEncode(FallbackIfBlank(command.GetSummary())))
                .Append(StringTable.StringTable.Lookup(51770)).Append(HtmlEncode(description))
                .AppendLine(StringTable.StringTable.Lookup(51846));
            // With no parameters, the parameter section is left out entirely, including its lead
            // line. Each parameter entry repeats the anchor. Kind, description, alias and default
            // value get FallbackIfBlank, while the example is only encoded.
            if (command.Parameters.Count > 0) {
                html.Append(StringTable.StringTable.Lookup(51870)).Append(HtmlEncode(anchor)).AppendLine(StringTable.StringTable.Lookup(51906));
                foreach (Parameter parameter in command.Parameters) {
                    html.Append(StringTable.StringTable.Lookup(51870)).Append(HtmlEncode(anchor))
                        .Append(StringTable.StringTable.Lookup(52180))
                        .Append(FormatSignatureName(parameter.Name, declaration.GetParentName()))
                        .Append(StringTable.StringTable.Lookup(51700))
                        .Append(HtmlEncode(FallbackIfBlank(parameter.GetKind())))
                        .Append(StringTable.StringTable.Lookup(52244))
                        .Append(HtmlEncode(FallbackIfBlank(parameter.GetDescription())))
                        .Append(StringTable.StringTable.Lookup(52244))
                        .Append(HtmlEncode(FallbackIfBlank(parameter.GetAlias())))
                        .Append(StringTable.StringTable.Lookup(52316))
                        .Append(HtmlEncode(FallbackIfBlank(parameter.DefaultValue)))
                        .Append(StringTable.StringTable.Lookup(52388))
                        .Append(HtmlEncode(parameter.GetExample()))
                        .AppendLine(StringTable.StringTable.Lookup(51846));
                }
            }
            html.AppendLine(StringTable.StringTable.Lookup(52440));
            // BuildSourceSnippet gets the raw doc comment and sourceText, and its whole result is
            // encoded. When an inline comment was taken out as the description, it does not reach
            // the snippet through sourceText.
            html.Append(StringTable.StringTable.Lookup(52460))
                .Append(HtmlEncode(anchor))
                .Append(StringTable.StringTable.Lookup(16042))
                .Append(HtmlEncode(BuildSourceSnippet(declaration.GetDocComment(), sourceText)))
                .AppendLine(StringTable.StringTable.Lookup(45958));
            html.AppendLine(StringTable.StringTable.Lookup(45958));
        }
        
        /// <summary>
        /// Returns true only when the normalized text starts with one of two lookup prefixes and
        /// the rest holds a pointer group. For the 45002 prefix, only the text after the first '='
        /// is scanned, and the result is false when there is no '='. For the 44982 prefix, the
        /// first eight characters are dropped before the scan. When both prefixes match, the 45002
        /// branch is taken.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsFunctionPointerDeclaration(string declaration) {
            if (string.IsNullOrWhiteSpace(declaration)) {
                return false;
            }
            string normalized = NormalizeDeclaration(declaration);
            bool hasPlainPrefix = normalized.StartsWith(StringTable.StringTable.Lookup(44982), StringComparison.Ordinal);
            bool hasAliasPrefix = normalized.StartsWith(StringTable.StringTable.Lookup(45002), StringComparison.Ordinal);
            if (!hasPlainPrefix && !hasAliasPrefix) {
                return false;
            }
            if (hasAliasPrefix) {
                int equalsIndex = normalized.IndexOf('=');
                if (equalsIndex < 0) {
                    return false;
                }
                return HasFunctionPointerSignature(normalized.Substring(equalsIndex + 1).Trim());
            }
            return HasFunctionPointerSignature(normalized.Substring(8).Trim());
        }

        /// <summary>
        /// Returns true when, outside angle brackets, a parenthesized group contains '*' and is
        /// followed, after optional whitespace, by '('. For "void (*cb)(int)" the group "(*cb)" has
        /// a star and is followed by '(', so the result is true. "void f(int* p)" gives false
        /// because nothing follows the group. A '*' inside nested parentheses within the group also
        /// counts.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool HasFunctionPointerSignature(string text) {
            // angleDepth counts open '<' so that parentheses inside template arguments are ignored.
            // A '>' with no open '<' is treated as an ordinary character.
            int position = 0;
            int length = text.Length;
            int angleDepth = 0;
            while (position < length) {
                char current = text[position];
                if (current == '<') {
                    angleDepth++;
                    position++;
                    continue;
                }
                if (current == '>' && angleDepth > 0) {
                    angleDepth--;
                    position++;
                    continue;
                }
                if (angleDepth > 0) {
                    position++;
                    continue;
                }
                // The inner loop leaves position just after the matching ')', or at the end if the
                // parentheses are unbalanced. A group without a star, or one not followed by '(',
                // lets the outer loop resume from there without another increment.
                if (current == '(') {
                    int parenDepth = 1;
                    position++;
                    bool hasStar = false;
                    for (; position < length && parenDepth > 0; position++) {
                        if (text[position] == '(') {
                            parenDepth++;
                        } else if (text[position] == ')') {
                            parenDepth--;
                        } else if (text[position] == '*') {
                            hasStar = true;
                        }
                    }
                    if (hasStar) {
                        int next = position;
                        for (; next < length && char.IsWhiteSpace(text[next]); next++) {
                        }
                        if (next < length && text[next] == '(') {
                            return true;
                        }
                    }
                } else {
                    position++;
                }
            }
            return false;
        }

        /// <summary>
        /// In the 45002 form, the name is the text from index 5 up to the first '='. The part after
        /// '=' is parsed with isAlias true, so ParseSignature keeps that name. Without '=', the
        /// name comes from GetSymbolName and nothing else is filled in. The other form drops eight
        /// characters and lets ParseSignature take the name from the pointer group. Trailing
        /// semicolons and whitespace are removed before parsing.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Command ParseFunctionPointer(Declaration declaration, CommandSet doc) {
            Command command = new Command();
            string normalized = NormalizeDeclaration(declaration.DeclarationText);
            if (normalized.StartsWith(StringTable.StringTable.Lookup(45002), StringComparison.Ordinal)) {
                int equalsIndex = normalized.IndexOf('=');
                if (equalsIndex < 0) {
                    command.Name = GetSymbolName(declaration);
                    return command;
                }
                command.Name = normalized.Substring(5, equalsIndex - 5).Trim();
                ParseSignature(normalized.Substring(equalsIndex + 1).Trim().TrimEnd(';').Trim(), command, doc, true);
            } else {
                ParseSignature(normalized.Substring(8).Trim().TrimEnd(';').Trim(), command, doc, false);
            }
            return command;
        }

        /// <summary>
        /// Fills the command's summary, name and parameters from a function-pointer signature. When
        /// no pointer group is found, a non-alias command gets the whole text as its name and
        /// nothing else. An alias command is left unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ParseSignature(string text, Command command, CommandSet doc, bool isAlias) {
            int position = 0;
            int length = text.Length;
            int angleDepth = 0;
            int groupStart = -1;
            int groupEnd = -1;
            // Same scan as HasFunctionPointerSignature, but it records where the pointer group is.
            // groupStart is its '(' and groupEnd is its matching ')'.
            for (; position < length; ) {
                char current = text[position];
                if (current == '<') {
                    angleDepth++;
                    position++;
                    continue;
                }
                if (current == '>' && angleDepth > 0) {
                    angleDepth--;
                    position++;
                    continue;
                }
                if (angleDepth > 0) {
                    position++;
                    continue;
                }
                if (current == '(') {
                    int parenDepth = 1;
                    int start = position;
                    position++;
                    bool hasStar = false;
                    for (; position < length && parenDepth > 0; position++) {
                        if (text[position] == '(') {
                            parenDepth++;
                        } else if (text[position] == ')') {
                            parenDepth--;
                        } else if (text[position] == '*') {
                            hasStar = true;
                        }
                    }
                    if (!hasStar) {
                        // position already points past the group, so the outer loop must not advance it
                        // again.
                        continue;
                    }
                    int next = position;
                    for (; next < length && char.IsWhiteSpace(text[next]); next++) {
                    }
                    if (next >= length || text[next] != '(') {
                        continue;
                    }
                    groupStart = start;
                    // The for loop increments position after the closing ')', so the ')' sits at
                    // position - 1.
                    groupEnd = position - 1;
                    break;
                }
                position++;
            }
            if (groupStart < 0) {
                if (!isAlias) {
                    command.Name = text;
                }
                return;
            }
            // For "int (*Fn)(int a, char b)", the summary is "int", pointerText is "*Fn", the name
            // is "Fn" (the text after the last '*'), and the parameters are "int a" and "char b".
            command.SetSummary(text.Substring(0, groupStart).Trim());
            // pointerText leaves out both parentheses of the group. For "(*Fn)" it is "*Fn".
            string pointerText = text.Substring(groupStart + 1, groupEnd - groupStart - 1).Trim();
            if (!isAlias) {
                // With several stars, as in "**pp", the last one is used, so the name is "pp".
                int starIndex = pointerText.LastIndexOf('*');
                if (starIndex >= 0) {
                    command.Name = pointerText.Substring(starIndex + 1).Trim();
                } else {
                    command.Name = pointerText;
                }
            }
            // Skips whitespace between the pointer group and the parameter list. The group was
            // accepted only because a '(' follows it, so the list is found here.
            int listOpen = groupEnd + 1;
            for (; listOpen < length && char.IsWhiteSpace(text[listOpen]); listOpen++) {
            }
            if (listOpen < length && text[listOpen] == '(') {
                int depth = 1;
                int listStart = listOpen + 1;
                int listEnd = listStart;
                // listEnd stops on the matching ')' without passing it, so parameterList excludes
                // it. If the parentheses are unbalanced, parameterList runs to the end of the text.
                while (listEnd < length && depth > 0) {
                    if (text[listEnd] == '(') {
                        depth++;
                    } else if (text[listEnd] == ')') {
                        depth--;
                    }
                    if (depth > 0) {
                        listEnd++;
                    }
                }
                string parameterList = text.Substring(listStart, listEnd - listStart);
                // SplitTopLevel splits the list on ','. Parts that are blank or equal to lookup
                // 52532 are dropped, so "()" adds no parameters. Each remaining part is parsed by
                // ParseParameter together with doc, in the order it appears.
                List<string> parts = SplitTopLevel(parameterList, ',');
                foreach (string part in parts) {
                    string parameterText = part.Trim();
                    if (!string.IsNullOrWhiteSpace(parameterText) && parameterText != StringTable.StringTable.Lookup(52532)) {
                        command.Parameters.Add(ParseParameter(parameterText, doc));
                    }
                }
            }
        }
    }
}
