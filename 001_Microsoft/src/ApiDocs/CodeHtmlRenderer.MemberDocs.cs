/*
 * Builds HTML documentation blocks for declarations by parsing their source text and XML doc
 * comments. AppendFunctionPointerDoc parses the doc comment with ParseXmlDoc and the signature
 * with ParseFunctionPointer, then writes a header row, one row per parameter and a source snippet.
 * AppendMemberDoc writes only a summary row, with no parameter rows and no footer text.
 * ParseMethodSignature sends each entry of a parameter list to ParseParameter, which merges it
 * with the matching Option that ParseXmlDoc and CreateParamDoc built from param tags.
 * GetSymbolName supplies names throughout. All methods are static and share no state; output order
 * is simply the order of appends to the caller's builder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ApiDocs
{
    internal static partial class CodeHtmlRenderer
    {
        /// <summary>
        /// Writes one function-pointer block into builder, or nothing when visibleOnly is set and
        /// some ancestor is hidden. The doc comment and signature are parsed before the visibility
        /// check, so that parsing runs even when the method then returns early. The description is
        /// the doc title, then the footer. It falls back to the inline comment only when both are
        /// blank.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AppendFunctionPointerDoc(StringBuilder builder, Declarations.Declaration declaration, List<Declarations.Declaration> ancestors, Boolean visibleOnly = false)
        {
            CodeHtmlRenderer.CommandSet doc;
            CodeHtmlRenderer.Command command;
            Boolean visible = false;
            String anchor;
            String description = String.Empty;
            String source;
            String qualifiedName;
            // The text from GetDocComment is what gets parsed as the doc comment here.
            doc = ParseXmlDoc(declaration.GetDocComment());
            // The parsed doc is passed in so each parameter can pick up its default, required flag
            // and help text from the matching param entry.
            command = ParseFunctionPointer(declaration, doc);
            // This flag drives both the early return and the choice between two row lookups in the
            // opening element below.
            visible = HasOnlyVisibleAncestors(declaration, ancestors);
            if (visibleOnly && !visible)
            {
                return;
            }
            anchor = BuildTypeAnchor(declaration);
            if (!String.IsNullOrWhiteSpace(doc.GetTitle()))
            {
                description = doc.GetTitle();
            }

            if (!String.IsNullOrWhiteSpace(doc.GetFooter()))
            {
                // When both title and footer are present, an extra separator goes before the
                // footer's own prefix. A footer with no title gets only the prefix.
                if (!String.IsNullOrWhiteSpace(description))
                {
                    description += StringTable.StringTable.Lookup(43184);
                }

                description += StringTable.StringTable.Lookup(51002) + doc.GetFooter();
            }

            // A null DeclarationText becomes empty, so ExtractInlineComment and BuildSourceSnippet
            // always receive a string.
            source = declaration.DeclarationText ?? String.Empty;
            if (String.IsNullOrWhiteSpace(description))
            {
                String comment;
                // source is replaced by the returned text, so the snippet written at the end is
                // built from that text rather than the raw declaration.
                source = ExtractInlineComment(source, out comment);
                if (!String.IsNullOrWhiteSpace(comment))
                {
                    description = comment;
                }
            }

            qualifiedName = GetQualifiedName(declaration, StringTable.StringTable.Lookup(52544));
            // The opening row carries the visibility choice and the declaration's line number from
            // GetLine.
            builder.Append(StringTable.StringTable.Lookup(51022)).Append(visible ? StringTable.StringTable.Lookup(50456) : StringTable.StringTable.Lookup(50442)).Append(StringTable.StringTable.Lookup(50468)).Append(declaration.GetLine()).AppendLine(StringTable.StringTable.Lookup(16042));
            builder.AppendLine(StringTable.StringTable.Lookup(51120));
            builder.Append(StringTable.StringTable.Lookup(51188)).Append(HtmlEncode(qualifiedName)).AppendLine(StringTable.StringTable.Lookup(51232));
            builder.Append(StringTable.StringTable.Lookup(51354));
            builder.Append(StringTable.StringTable.Lookup(51438));
            builder.Append(StringTable.StringTable.Lookup(51556)).Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(51672));
            builder.Append(FormatSignatureName(command.Name, declaration.GetParentName()));
            // The summary cell goes through FallbackIfBlank but the description cell does not, so
            // a blank description produces an empty cell.
            builder.Append(StringTable.StringTable.Lookup(49134)).Append(StringTable.StringTable.Lookup(51700)).Append(HtmlEncode(FallbackIfBlank(command.GetSummary()))).Append(StringTable.StringTable.Lookup(51770)).Append(HtmlEncode(description)).AppendLine(StringTable.StringTable.Lookup(51846));
            // The parameter header row and the parameter rows are written only when the signature
            // yielded at least one parameter.
            if (command.Parameters.Count > 0)
            {
                builder.Append(StringTable.StringTable.Lookup(51870)).Append(HtmlEncode(anchor)).AppendLine(StringTable.StringTable.Lookup(51906));
                foreach (CodeHtmlRenderer.Parameter parameter in command.Parameters)
                {
                    // Each row holds name, kind, description, alias and default value, each passed
                    // through FallbackIfBlank, plus the example (the option's help text), which is
                    // encoded without a fallback.
                    builder.Append(StringTable.StringTable.Lookup(51870)).Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(52180)).Append(FormatSignatureName(parameter.Name, declaration.GetParentName())).Append(StringTable.StringTable.Lookup(51700)).Append(HtmlEncode(FallbackIfBlank(parameter.GetKind()))).Append(StringTable.StringTable.Lookup(52244)).Append(HtmlEncode(FallbackIfBlank(parameter.GetDescription()))).Append(StringTable.StringTable.Lookup(52244)).Append(HtmlEncode(FallbackIfBlank(parameter.GetAlias()))).Append(StringTable.StringTable.Lookup(52316)).Append(HtmlEncode(FallbackIfBlank(parameter.DefaultValue))).Append(StringTable.StringTable.Lookup(52388)).Append(HtmlEncode(parameter.GetExample())).AppendLine(StringTable.StringTable.Lookup(51846));
                }
            }

            // Closes the table, then writes the source snippet keyed by the same anchor. The last
            // line closes the outer element opened at the start.
            builder.AppendLine(StringTable.StringTable.Lookup(52440));
            builder.Append(StringTable.StringTable.Lookup(52460)).Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(16042)).Append(HtmlEncode(BuildSourceSnippet(declaration.GetDocComment(), source))).AppendLine(StringTable.StringTable.Lookup(45958));
            builder.AppendLine(StringTable.StringTable.Lookup(45958));
        }

        /// <summary>
        /// Writes one block for a non-function-pointer member. Unlike the function-pointer variant,
        /// it checks visibility before any parsing. Its description comes only from
        /// ExtractSummaryText of the doc comment, with the inline comment as fallback, and it
        /// writes no parameter rows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AppendMemberDoc(StringBuilder builder, Declarations.Declaration declaration, List<Declarations.Declaration> ancestors, Boolean visibleOnly = false)
        {
            Boolean visible = false;
            String anchor;
            String description;
            String source;
            String qualifiedName;
            visible = HasOnlyVisibleAncestors(declaration, ancestors);
            if (visibleOnly && !visible)
            {
                return;
            }

            anchor = BuildTypeAnchor(declaration);
            // A blank doc comment skips ExtractSummaryText entirely and leaves the description
            // empty, which enables the inline-comment fallback below.
            description = !String.IsNullOrWhiteSpace(declaration.GetDocComment()) ? ExtractSummaryText(declaration.GetDocComment()) : String.Empty;
            source = declaration.DeclarationText ?? String.Empty;
            if (String.IsNullOrWhiteSpace(description))
            {
                String comment;
                source = ExtractInlineComment(source, out comment);
                if (!String.IsNullOrWhiteSpace(comment))
                {
                    description = comment;
                }
            }

            builder.Append(StringTable.StringTable.Lookup(51022)).Append(visible ? StringTable.StringTable.Lookup(50456) : StringTable.StringTable.Lookup(50442)).Append(StringTable.StringTable.Lookup(50468)).Append(declaration.GetLine()).AppendLine(StringTable.StringTable.Lookup(16042));
            builder.AppendLine(StringTable.StringTable.Lookup(51120));
            qualifiedName = GetQualifiedName(declaration, StringTable.StringTable.Lookup(52544));
            // The member kind check ignores case. Only this branch writes a type cell, and the else
            // branch leaves it out.
            if (declaration.GetMemberKind() != null && declaration.GetMemberKind().EndsWith(StringTable.StringTable.Lookup(16650), StringComparison.OrdinalIgnoreCase))
            {
                String symbolName = GetSymbolName(declaration);
                // Trailing semicolons are trimmed and any default-value part is cut off, so
                // ExtractReturnType sees only the type and name. For example, with a separator
                // reported at index 6, only the first six characters are kept, trimmed at the end.
                String text = NormalizeDeclaration(source).TrimEnd(';');
                Int32 separator = FindDefaultValueSeparator(text);
                if (separator >= 0)
                {
                    text = text.Substring(0, separator).TrimEnd();
                }

                // Passing null as the declaration differs from ParseMethodSignature, which passes
                // the declaration itself.
                String returnType = ExtractReturnType(text, symbolName, null);
                // This header lookup differs from the one in the else branch, so the two member
                // shapes get different header markup as well as different cells.
                builder.Append(StringTable.StringTable.Lookup(51188)).Append(HtmlEncode(qualifiedName)).AppendLine(StringTable.StringTable.Lookup(52554));
                builder.Append(StringTable.StringTable.Lookup(52670));
                builder.Append(StringTable.StringTable.Lookup(51438));
                builder.Append(StringTable.StringTable.Lookup(51556)).Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(51672));
                builder.Append(FormatSignatureName(GetSymbolName(declaration), declaration.GetParentName()));
                builder.Append(StringTable.StringTable.Lookup(49134)).Append(StringTable.StringTable.Lookup(51700)).Append(HtmlEncode(FallbackIfBlank(returnType))).Append(StringTable.StringTable.Lookup(51770)).Append(HtmlEncode(description)).AppendLine(StringTable.StringTable.Lookup(51846));
            }
            else
            {
                // No return-type cell is written here, so rows from this branch have one cell
                // fewer than rows from the branch above.
                builder.Append(StringTable.StringTable.Lookup(51188)).Append(HtmlEncode(qualifiedName)).AppendLine(StringTable.StringTable.Lookup(52738));
                builder.Append(StringTable.StringTable.Lookup(52670));
                builder.Append(StringTable.StringTable.Lookup(51438));
                builder.Append(StringTable.StringTable.Lookup(51556)).Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(51672));
                builder.Append(FormatSignatureName(GetSymbolName(declaration), declaration.GetParentName()));
                builder.Append(StringTable.StringTable.Lookup(49134)).Append(StringTable.StringTable.Lookup(51770)).Append(HtmlEncode(description)).AppendLine(StringTable.StringTable.Lookup(51846));
            }

            // The closing sequence is the same as in AppendFunctionPointerDoc, with the snippet
            // built from the possibly stripped source.
            builder.AppendLine(StringTable.StringTable.Lookup(52440));
            builder.Append(StringTable.StringTable.Lookup(52460)).Append(HtmlEncode(anchor)).Append(StringTable.StringTable.Lookup(16042)).Append(HtmlEncode(BuildSourceSnippet(declaration.GetDocComment(), source))).AppendLine(StringTable.StringTable.Lookup(45958));
            builder.AppendLine(StringTable.StringTable.Lookup(45958));
        }

        /// <summary>
        /// Splits a declaration into a name, a return type (stored as the summary) and parameters,
        /// using the first parameter list that FindParameterList reports.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CodeHtmlRenderer.Command ParseMethodSignature(Declarations.Declaration declaration, CodeHtmlRenderer.CommandSet doc)
        {
            CodeHtmlRenderer.Command command = new CodeHtmlRenderer.Command();
            String text = NormalizeDeclaration(declaration.DeclarationText);
            Int32 open;
            Int32 close;
            FindParameterList(text, out open, out close);
            // No list (open is -1), or a close index not after open, leaves only the symbol name
            // set. This also keeps the Substring length below from going negative.
            if (open < 0 || close <= open)
            {
                command.Name = GetSymbolName(declaration);
                return command;
            }

            String head = text.Substring(0, open).Trim();
            String arguments = text.Substring(open + 1, close - open - 1);
            command.Name = ExtractFunctionName(head, declaration);
            // The return type is read from the text before the list, minus the extracted name.
            command.SetSummary(ExtractReturnType(head, command.Name, declaration));
            // Blank parts, such as from a trailing comma, and parts equal to one looked-up token
            // are skipped and produce no Parameter.
            foreach (String part in SplitTopLevel(arguments, ','))
            {
                String trimmed = part.Trim();
                if (String.IsNullOrWhiteSpace(trimmed) || trimmed == StringTable.StringTable.Lookup(52532))
                {
                    continue;
                }

                command.Parameters.Add(ParseParameter(trimmed, doc));
            }

            return command;
        }

        /// <summary>
        /// Turns one parameter's source text into a Parameter. The order of steps is: strip the
        /// inline comment, split off any default value at the separator, guess a name, then refine
        /// the name, kind, description and alias with IdentifierRegex.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CodeHtmlRenderer.Parameter ParseParameter(String source, CodeHtmlRenderer.CommandSet doc)
        {
            CodeHtmlRenderer.Parameter parameter = new CodeHtmlRenderer.Parameter();
            String comment;
            String text = ExtractInlineComment(source.Trim(), out comment);
            String defaultValue = String.Empty;
            Int32 separator = FindDefaultValueSeparator(text);
            if (separator >= 0)
            {
                // The default is everything after the separator, and text keeps only what is
                // before it.
                defaultValue = text.Substring(separator + 1).Trim();
                text = text.Substring(0, separator).TrimEnd();
            }

            // GuessParameterName is only a starting value. A successful regex match below
            // overwrites it.
            String name = GuessParameterName(text, doc);
            String kind = text;
            String description = String.Empty;
            String alias = String.Empty;
            Match match = IdentifierRegex.Match(text);
            CodeHtmlRenderer.Option option;
            if (match.Success)
            {
                name = match.Groups[StringTable.StringTable.Lookup(52808)].Value;
                String modifier = match.Groups[StringTable.StringTable.Lookup(52820)].Value;
                String before = text.Substring(0, match.Index).TrimEnd();
                String after = text.Substring(match.Index + match.Length).TrimStart();
                // For either of the two matched modifiers, the modifier becomes the description
                // and a trailing array suffix becomes the alias, but only if nothing else follows
                // the name.
                if (modifier == StringTable.StringTable.Lookup(16142) || modifier == StringTable.StringTable.Lookup(52828))
                {
                    description = modifier;
                    alias = TakeArraySuffix(ref after);
                    if (String.IsNullOrWhiteSpace(after))
                    {
                        kind = before;
                    }
                    else
                    {
                        // Text remaining after the name means the simple shape does not apply.
                        // Kind is rebuilt from the pieces and the modifier is no longer reported
                        // separately.
                        kind = (before + StringTable.StringTable.Lookup(2288) + modifier + StringTable.StringTable.Lookup(2302) + after).Trim();
                        description = String.Empty;
                        alias = String.Empty;
                    }
                }
                else
                {
                    kind = (before + StringTable.StringTable.Lookup(2288) + modifier + StringTable.StringTable.Lookup(2302) + after).Trim();
                }
            }

            // Fallback when the regex fails but a name was guessed. The name is located in the
            // text, and the tokens before and after it are split off.
            if (!match.Success && !String.IsNullOrWhiteSpace(name))
            {
                Int32 index = FindIdentifier(text, name);
                if (index >= 0)
                {
                    String prefix = text.Substring(0, index).TrimEnd();
                    String suffix = text.Substring(index + name.Length).TrimStart();
                    // The two suffixes are tested in this order. Two characters are removed for
                    // the first and one for the second, matching the lengths the code assumes for
                    // each lookup.
                    if (prefix.EndsWith(StringTable.StringTable.Lookup(52828), StringComparison.Ordinal))
                    {
                        description = StringTable.StringTable.Lookup(52828);
                        prefix = prefix.Substring(0, prefix.Length - 2).TrimEnd();
                    }
                    else if (prefix.EndsWith(StringTable.StringTable.Lookup(16142), StringComparison.Ordinal))
                    {
                        description = StringTable.StringTable.Lookup(16142);
                        prefix = prefix.Substring(0, prefix.Length - 1).TrimEnd();
                    }

                    alias = TakeArraySuffix(ref suffix);
                    // An empty prefix means the name was the first token, so the whole text serves
                    // as kind.
                    kind = String.IsNullOrWhiteSpace(prefix) ? text : prefix;
                }
            }

            // A blank name or null doc means there is no option lookup, so no doc default,
            // required marker or help applies.
            option = null;
            if (!String.IsNullOrWhiteSpace(name) && doc != null)
            {
                doc.Parameters.TryGetValue(name, out option);
            }

            // The default value is taken in order of precedence: a default written in the
            // signature, then the doc default, then the required marker, then the inline comment.
            // For example, a required option without a default yields the required marker, and any
            // inline comment is ignored.
            if (String.IsNullOrWhiteSpace(defaultValue) && option != null && !String.IsNullOrWhiteSpace(option.DefaultValue))
            {
                defaultValue = option.DefaultValue;
            }

            if (String.IsNullOrWhiteSpace(defaultValue) && option != null && option.GetRequired())
            {
                defaultValue = StringTable.StringTable.Lookup(52836);
            }

            if (String.IsNullOrWhiteSpace(defaultValue) && !String.IsNullOrWhiteSpace(comment))
            {
                defaultValue = comment;
            }

            // With no usable name, the whole parameter text becomes the name.
            parameter.Name = String.IsNullOrWhiteSpace(name) ? text : name;
            parameter.SetKind(kind.Trim());
            parameter.SetDescription(description.Trim());
            parameter.SetAlias(alias.Trim());
            parameter.DefaultValue = defaultValue.Trim();
            parameter.SetExample(option != null ? option.GetHelp() : String.Empty);
            return parameter;
        }

        /// <summary>
        /// Parses doc-comment text into a CommandSet containing a title, a footer and one Option
        /// per param tag. It reads line by line and tracks the current section. A null or
        /// whitespace source returns an empty set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CodeHtmlRenderer.CommandSet ParseXmlDoc(String source)
        {
            CodeHtmlRenderer.CommandSet doc = new CodeHtmlRenderer.CommandSet();
            if (String.IsNullOrWhiteSpace(source))
            {
                return doc;
            }

            // One line-break sequence is replaced first, then lone '\r' become '\n', so every
            // break style splits into separate lines before StripCommentMarker runs on each.
            List<String> lines = source.Replace(StringTable.StringTable.Lookup(2944), StringTable.StringTable.Lookup(43184)).Replace('\r', '\n').Split('\n').Select(StripCommentMarker).ToList();
            String currentParameter = null;
            String section = String.Empty;
            StringBuilder summary = new StringBuilder();
            StringBuilder footer = new StringBuilder();
            foreach (String line in lines)
            {
                String trimmed = line.Trim();
                // Blank lines are skipped without changing the section, so they never end a
                // parameter or footer section.
                if (String.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                if (trimmed.StartsWith(StringTable.StringTable.Lookup(52842), StringComparison.Ordinal))
                {
                    section = StringTable.StringTable.Lookup(52858);
                    currentParameter = null;
                    // A summary tag starts or resumes the summary and clears the current
                    // parameter. Later untagged lines then go to the summary.
                    AppendDocLine(summary, trimmed.Substring(6).Trim());
                    continue;
                }

                if (trimmed.StartsWith(StringTable.StringTable.Lookup(52872), StringComparison.Ordinal))
                {
                    section = StringTable.StringTable.Lookup(52888);
                    String name;
                    String text;
                    SplitParamTag(trimmed.Substring(6).Trim(), out name, out text);
                    CodeHtmlRenderer.Option option = CreateParamDoc(name, text);
                    // Assigning by key means a later param tag with the same name replaces the
                    // earlier Option and its text.
                    doc.Parameters[option.Name] = option;
                    currentParameter = option.Name;
                    continue;
                }

                if (trimmed.StartsWith(StringTable.StringTable.Lookup(52902), StringComparison.Ordinal))
                {
                    section = StringTable.StringTable.Lookup(52920);
                    currentParameter = null;
                    AppendDocLine(footer, trimmed.Substring(7).Trim());
                    continue;
                }

                // Untagged lines go to the current parameter, then the footer, otherwise the
                // summary. The summary branch also resets the section, so untagged text before any
                // tag becomes summary.
                if (section == StringTable.StringTable.Lookup(52888) && !String.IsNullOrWhiteSpace(currentParameter))
                {
                    CodeHtmlRenderer.Option existing;
                    // The lookup can only fail if the Option was replaced under another key. In
                    // that case the line is dropped.
                    if (doc.Parameters.TryGetValue(currentParameter, out existing))
                    {
                        AppendDocLine(existing.GetBuilder(), trimmed);
                    }
                }
                else if (section == StringTable.StringTable.Lookup(52920))
                {
                    AppendDocLine(footer, trimmed);
                }
                else
                {
                    section = StringTable.StringTable.Lookup(52858);
                    AppendDocLine(summary, trimmed);
                }
            }

            doc.SetTitle(summary.ToString().Trim());
            doc.SetFooter(footer.ToString().Trim());
            // Help text is set only here from each builder, so an Option built by CreateParamDoc
            // has no help until this loop runs.
            foreach (CodeHtmlRenderer.Option option in doc.Parameters.Values)
            {
                option.SetHelp(option.GetBuilder().ToString().Trim());
            }

            return doc;
        }

        /// <summary>
        /// Builds an Option from a param tag's name and first line of text. A marker anywhere in
        /// the name sets Required, and every occurrence of it is removed. The first '=' splits off
        /// a default, so "count=5" gives the name "count" and the default "5".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static CodeHtmlRenderer.Option CreateParamDoc(String rawName, String text)
        {
            // A null name becomes empty, so ParseXmlDoc would store that option under the empty
            // key.
            String name = rawName ?? String.Empty;
            Boolean required = false;
            String defaultValue = String.Empty;
            if (name.IndexOf(StringTable.StringTable.Lookup(52936), StringComparison.Ordinal) >= 0)
            {
                required = true;
                name = name.Replace(StringTable.StringTable.Lookup(52936), String.Empty);
            }

            Int32 equalsIndex = name.IndexOf('=');
            if (equalsIndex >= 0)
            {
                defaultValue = name.Substring(equalsIndex + 1).Trim();
                name = name.Substring(0, equalsIndex).Trim();
            }

            CodeHtmlRenderer.Option option = new CodeHtmlRenderer.Option
            {
                Name = name.Trim()
            };
            option.SetRequired(required);
            option.DefaultValue = defaultValue;
            AppendDocLine(option.GetBuilder(), text);
            return option;
        }

        /// <summary>
        /// Display names are exactly the names from GetSymbolName.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static String GetDisplayName(Declarations.Declaration declaration)
        {
            return GetSymbolName(declaration);
        }

        /// <summary>
        /// Returns true only for the six allowed kinds whose text has a parameter list after
        /// position 0 and whose last top-level token before the list contains one looked-up marker.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Boolean IsExtensionMethod(Declarations.Declaration declaration)
        {
            if (declaration == null || String.IsNullOrWhiteSpace(declaration.DeclarationText))
            {
                return false;
            }

            String memberKind = declaration.GetMemberKind() ?? String.Empty;
            // Only these six member kinds can qualify. Any other kind returns false before the
            // text is parsed.
            if (memberKind != StringTable.StringTable.Lookup(16618) && memberKind != StringTable.StringTable.Lookup(16782) && memberKind != StringTable.StringTable.Lookup(16814) && memberKind != StringTable.StringTable.Lookup(16846) && memberKind != StringTable.StringTable.Lookup(16872) && memberKind != StringTable.StringTable.Lookup(16896))
            {
                return false;
            }

            String text = NormalizeDeclaration(declaration.DeclarationText);
            Int32 open;
            Int32 close;
            FindParameterList(text, out open, out close);
            // An open index of 0 leaves no head to inspect, and -1 means there is no list, so both
            // return false.
            if (open <= 0)
            {
                return false;
            }

            String head = text.Substring(0, open).TrimEnd();
            Int32 depth = 0;
            Int32 lastSpace = -1;
            // Whitespace inside angle brackets is ignored, so for "static T Name<K, V>" the last
            // token is "Name<K, V>". A stray '>' at depth 0 never drives the depth negative.
            for (Int32 index = 0; index < head.Length; index++)
            {
                Char ch = head[index];
                if (ch == '<')
                {
                    depth++;
                }
                else if (ch == '>' && depth > 0)
                {
                    depth--;
                }
                else if (Char.IsWhiteSpace(ch) && depth == 0)
                {
                    lastSpace = index;
                }
            }

            // With no top-level whitespace, lastSpace stays -1 and the whole head is searched.
            return head.Substring(lastSpace + 1).IndexOf(StringTable.StringTable.Lookup(308), StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Derives a member's name from its declaration text, returning empty when the declaration
        /// or its text is null or blank.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static String GetSymbolName(Declarations.Declaration declaration)
        {
            if (declaration == null || String.IsNullOrWhiteSpace(declaration.DeclarationText))
            {
                return String.Empty;
            }

            // The kind-specific cases are tried in order: direct kinds, function pointers, the
            // prefixed form with '=', then a parameter-list name. Reordering them changes which
            // rule wins.
            if (DirectDeclarationKinds.Contains(declaration.GetMemberKind()))
            {
                // Direct kinds are read from the raw text, not the normalized copy.
                return CodeText.CodeTextHelper.ExtractDeclaredName(declaration.DeclarationText);
            }

            String text = NormalizeDeclaration(declaration.DeclarationText);
            if (declaration.GetMemberKind() == StringTable.StringTable.Lookup(16686) && IsFunctionPointerDeclaration(declaration.DeclarationText))
            {
                return GetFunctionPointerName(text);
            }

            if (declaration.GetMemberKind() == StringTable.StringTable.Lookup(16686) && text.StartsWith(StringTable.StringTable.Lookup(45002), StringComparison.Ordinal))
            {
                // An '=' at index 0 fails the check and falls through to the general rules.
                // Otherwise the name is the last space- or tab-separated word before the first
                // '=', or the whole left side if it has no space or tab.
                Int32 equalsIndex = text.IndexOf('=');
                if (equalsIndex > 0)
                {
                    String left = text.Substring(0, equalsIndex).Trim();
                    Int32 space = left.LastIndexOfAny(new Char[]
                    {
                        ' ', '\t'
                    });
                    if (space >= 0)
                    {
                        return left.Substring(space + 1).Trim();
                    }

                    return left;
                }
            }

            // Three kinds count as variables. They skip the parameter-list rule so that
            // parentheses in an initializer are not mistaken for one, and their initializer is
            // stripped before matching.
            Boolean isVariable = declaration.GetMemberKind() == StringTable.StringTable.Lookup(16650) || declaration.GetMemberKind() == StringTable.StringTable.Lookup(16940) || declaration.GetMemberKind() == StringTable.StringTable.Lookup(16972);
            if (!isVariable)
            {
                Int32 open;
                Int32 close;
                FindParameterList(text, out open, out close);
                if (open > 0)
                {
                    return ExtractFunctionName(text.Substring(0, open).Trim(), declaration);
                }
            }

            String candidate = isVariable ? StripInitializer(text) : text;
            Match match = IdentifierRegex.Match(candidate);
            if (match.Success)
            {
                return match.Groups[StringTable.StringTable.Lookup(52808)].Value;
            }

            // When IdentifierRegex fails, TokenPattern is tried on the trimmed text. If that also
            // fails, the trimmed text itself is returned.
            String trimmed = candidate.Trim().TrimEnd(';');
            Match tokenMatch = TokenPattern.Match(trimmed);
            if (tokenMatch.Success)
            {
                return tokenMatch.Groups[StringTable.StringTable.Lookup(52808)].Value;
            }

            return trimmed;
        }
    }
}
