using System;
using System.Text;
using System.Collections.Generic;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public static class FunctionCommentGenerator
    {
        /// <summary>
        /// Per-parameter data gathered from the code model and the source text; Description is
        /// filled only from an existing comment, matched by position.
        /// </summary>
        public class ParameterInfo
        {
            public string Type { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// True when the raw type text begins with '*' or '&amp;'; BuildCommentBlock then
            /// writes the name with a trailing '?'.
            /// </summary>
            public bool IsNullable { get; set; }
            public string Description { get; set; }
            /// <summary>
            /// Source text after the first '=' with all spaces removed, so "1 + 2" becomes "1+2";
            /// null when the parameter has none.
            /// </summary>
            public string DefaultValue { get; set; }
        }

        /// <summary>
        /// Everything BuildCommentBlock needs about one function; Parameters keeps declaration
        /// order, which is the only key used to pair parameters with default values and old \param
        /// texts.
        /// </summary>
        public class FunctionInfo
        {
            public string Name { get; set; }
            public string ReturnType { get; set; }
            public List<ParameterInfo> Parameters { get; set; }
            /// <summary>
            /// Starts as the function name and is replaced by the title of an existing block when
            /// that title is not empty.
            /// </summary>
            public string Title { get; set; }
            public string ReturnDescription { get; set; }
            /// <summary>
            /// Set when the code element reports a FunctionKind with a Count above zero; the block
            /// then goes above the template line instead of the caret line.
            /// </summary>
            public bool IsTemplate { get; set; }

            public FunctionInfo()
            {
                Parameters = new List<ParameterInfo>();
            }
        }

        /// <summary>
        /// Texts read back from an existing comment block, plus its first and last 1-based document
        /// lines, so that ReplaceComment can delete exactly that range.
        /// </summary>
        public class ExistingCommentInfo
        {
            public int StartLine { get; set; }
            public int EndLine { get; set; }
            public string Title { get; set; }
            /// <summary>
            /// Lines between the title line and the first \param, \return or closing line, kept
            /// with their " * " prefix once the block's base indent is removed.
            /// </summary>
            public List<string> DescriptionLines { get; set; }
            /// <summary>
            /// One entry per \param line in block order; continuation lines are joined to the
            /// latest entry with "\r\n".
            /// </summary>
            public List<string> ParamDescriptions { get; set; }
            public string ReturnDescription { get; set; }

            public ExistingCommentInfo()
            {
                DescriptionLines = new List<string>();
                ParamDescriptions = new List<string>();
            }
        }

        /// <summary>
        /// Shared by MergeExistingComment, which points it at the parsed list, BuildCommentBlock,
        /// which writes its lines, and the two edit methods, which clear it in finally. Because it
        /// is static it carries state from one call to the next, so the order merge, build, clear
        /// matters.
        /// </summary>
        private static List<string> descriptionLines = new List<string>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool GenerateComment(DTE dte)
            {
            ThreadHelper.ThrowIfNotOnUIThread("GenerateComment");
            try
            {
                if (dte?.ActiveDocument == null) return false;
                TextSelection selection = dte.ActiveDocument.Selection as TextSelection;
                FileCodeModel fileCodeModel = dte.ActiveDocument.ProjectItem?.FileCodeModel;
                
                if (selection == null || fileCodeModel == null) return false;

                CodeElement codeElement = null;
                try
                {
                    // Looks up the function element at the caret; a failure here, such as no
                    // function at that point, ends with false before any edit.
                    codeElement = fileCodeModel.CodeElementFromPoint(selection.ActivePoint, vsCMElement.vsCMElementFunction);
                }
                catch
                {
                    return false;
                }
                
                if (codeElement == null) return false;

                FunctionInfo functionInfo = ParseFunctionInfo(codeElement);
                if (functionInfo == null) return false;

                // The caret line is taken as the first line of the declaration: the new block goes
                // directly above it unless a template line is found above.
                int currentLine = selection.ActivePoint.Line;

                // キーワードのみの行において、下に括弧があるかチェックして再パース
                TextDocument tDoc = dte.ActiveDocument.Object("TextDocument") as TextDocument;
                if (tDoc != null)
                {
                    EditPoint startEp = tDoc.StartPoint.CreateEditPoint();
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    int openCount = 0;
                    bool hasParens = false;
                    bool isComplete = false;

                    // Joins up to 21 lines from the caret line until the parentheses balance, so a
                    // parameter list spread over several lines is read whole. For "int f(int a,"
                    // followed by "int b = 2)", the count is 1 after the first line and 0 after
                    // the second, so both are parsed. If no balance is reached in that window, the
                    // defaults from the code model stay.
                    for (int i = currentLine; i <= currentLine + 20; i++)
                    {
                        startEp.MoveToLineAndOffset(i, 1);
                        string lineText = startEp.GetLines(i, i + 1);
                        sb.Append(lineText);

                        foreach (char c in lineText)
                        {
                            if (c == '(') { openCount++; hasParens = true; }
                            else if (c == ')') openCount--;
                        }

                        // hasParens keeps a line with no '(' at all from counting as a complete
                        // declaration.
                        if (hasParens && openCount <= 0)
                        {
                            isComplete = true;
                            break;
                        }
                    }

                    if (isComplete)
                    {
                        ApplyDefaultValues(functionInfo, sb.ToString());
                    }
                }

                TextDocument textDoc = dte.ActiveDocument.Object("TextDocument") as TextDocument;
                if (textDoc == null) return false;

                int functionStartLine = currentLine;
               
                // テンプレート対応
                if (functionInfo.IsTemplate)
                {
                    functionStartLine = FindTemplateStartLine(textDoc, currentLine);
                }

                bool undoContextOpened = false;
                try
                {
                    // An undo context is opened only when none is open, so the delete and insert
                    // of a replacement undo as one step; when one is already open the edits join
                    // it and it is left for its owner to close.
                    if (dte.UndoContext != null && !dte.UndoContext.IsOpen)
                    {
                        dte.UndoContext.Open("Generate function comment", false);
                        undoContextOpened = true;
                    }

                    // With a template, the existing block is looked for above the template line,
                    // since that is where the comment sits.
                    ExistingCommentInfo existingComment = FindExistingCommentBlock(textDoc, functionStartLine);

                    if (existingComment != null)
                    {
                        // Merging must run before ReplaceComment, which builds its text from the
                        // merged FunctionInfo and the static descriptionLines.
                        MergeExistingComment(functionInfo, existingComment);
                        ReplaceComment(textDoc, existingComment, functionInfo);
                    }
                    else
                    {
                        InsertStandardComment(textDoc, functionStartLine, functionInfo);
                    }

                    // true means an edit was attempted; InsertStandardComment and ReplaceComment
                    // swallow their own errors, so it does not prove the text changed.
                    return true;
                }
                finally
                {
                    if (undoContextOpened) dte.UndoContext.Close();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int FindTemplateStartLine(TextDocument textDoc, int currentLine)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindTemplateStartLine");
            int templateStartLine = -1;
            for (int upSearchCount = 1; upSearchCount <= 20; upSearchCount++)
            {
                int checkLine = currentLine - upSearchCount;
                if (checkLine < 1) break;

                EditPoint ep = textDoc.StartPoint.CreateEditPoint();
                ep.MoveToLineAndOffset(checkLine, 1);
                string text = ep.GetLines(checkLine, checkLine + 1).Trim();

                if (string.IsNullOrWhiteSpace(text)) continue;

                if (text.StartsWith("template"))
                {
                    templateStartLine = checkLine;
                }
                else if (text.EndsWith(";") || text.EndsWith("}") || text.EndsWith("{"))
                {
                    break;
                }
            }
               
            // Without a template line the caret line is used unchanged.
            if (templateStartLine == -1)
            {
                return currentLine;
            }
            else
            {
                return templateStartLine;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static FunctionInfo ParseFunctionInfo(CodeElement element)
        {
            try
            {
                // Members not on the CodeElement interface, such as FunctionKind, are read through
                // dynamic; each group sits in its own try so that one unreadable member only loses
                // that piece.
                dynamic dynElement = element;
                FunctionInfo info = new FunctionInfo { Name = element.Name };

                // テンプレート検出
                try 
                {
                    if (dynElement.FunctionKind != null && dynElement.FunctionKind.Count > 0)
                    {
                        info.IsTemplate = true;
                    }
                }
                catch { }

                // 返り値の型を取得
                try
                {
                    // A failure here leaves ReturnType as "void", which makes BuildCommentBlock
                    // omit the \return line.
                    info.ReturnType = dynElement.Type;
                    if (!string.IsNullOrEmpty(info.ReturnType))
                    {
                        info.ReturnType = info.ReturnType.Trim();
                    }
                }
                catch
                {
                    info.ReturnType = "void";
                }

                // パラメータを取得
                try
                {
                    dynamic paramsCol = dynElement.Parameters;
                    if (paramsCol != null)
                    {
                        foreach (object param in paramsCol)
                        {
                            // A parameter whose members cannot be read is left out, so the
                            // parameters after it move up one position in the lists they are later
                            // paired against.
                            try
                            {
                                CodeElement paramElement = param as CodeElement;
                                dynamic dyParam = param;
                                // Type and name from the code model are the fallback; when the
                                // parameter's own source text can be read, it supplies the name if
                                // it yields one, and it sets the default value, which is null
                                // without an '='.
                                string rawParamType = dyParam.Type ?? "";
                                string paramName = dyParam.Name ?? "";
                                string defaultValue = null;

                                // EnvDTEの仕様上デフォルト値を除いて空白で切られるためソースコードから切り出し
                                if (paramElement != null)
                                {
                                    try
                                    {
                                        TextPoint sp = paramElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
                                        TextPoint ep = paramElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
                                        string rawParamText = sp.CreateEditPoint().GetText(ep);
                                        var result = ParseParameterText(rawParamText);
                                        string paramNameWithoutDefault = result.Item1;
                                        string parsedDefaultValue = result.Item2;

                                        if (!string.IsNullOrEmpty(paramNameWithoutDefault))
                                        {
                                            paramName = paramNameWithoutDefault;
                                        }
                                        defaultValue = parsedDefaultValue;
                                    }
                                    catch { }
                                }

                                ParameterInfo paramInfo = new ParameterInfo
                                {
                                    Type = rawParamType.Trim(),
                                    Name = paramName.Trim(),
                                    DefaultValue = defaultValue
                                };

                                paramInfo.IsNullable = IsNullableType(rawParamType);

                                info.Parameters.Add(paramInfo);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { }

                // Title starts as the function name; MergeExistingComment may replace it.
                info.Title = info.Name;

                return info;
            }
            catch (Exception)
            {
                // null makes GenerateComment return false.
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static (string paramName, string defaultValue) ParseParameterText(string rawText)
        {
            // Returns the parameter name and its default text; the name is "" when none can be
            // found, and the default is null when there is no '='.
            if (string.IsNullOrWhiteSpace(rawText)) return ("", null);
            
            rawText = rawText.Trim();
            // A trailing ')' with no '(' to match it is dropped so that it does not become part of
            // the name or the default value. A default such as "f(1)" keeps its own ')'.
            if (rawText.EndsWith(")") && rawText.Split(')').Length > rawText.Split('(').Length) rawText = rawText.Substring(0, rawText.Length - 1).Trim();

            string defaultValue = null;
            // Splits at the first '=': for "int n = 1 + 2" the default becomes "1+2" and "int n "
            // remains for the name search.
            int eqIdx = rawText.IndexOf('=');
            if (eqIdx >= 0)
            {
                defaultValue = rawText.Substring(eqIdx + 1).Trim();
                defaultValue = defaultValue.Replace(" ", "");
                rawText = rawText.Substring(0, eqIdx);
            }

            rawText = rawText.Trim();

            // Strips trailing array extents one group at a time, so "char buf[4][8]" becomes "char
            // buf"; a '[' at index 0 stops the loop instead of leaving an empty string.
            while (rawText.EndsWith("]"))
            {
                int bracketStart = rawText.LastIndexOf('[');
                if (bracketStart > 0)
                {
                    rawText = rawText.Substring(0, bracketStart).Trim();
                }
                else
                {
                    break;
                }
            }

            // Skips trailing characters such as '*' or '&', then takes the last run of letters,
            // digits and '_' as the name: "const char *p" gives "p".
            int endIdx = rawText.Length - 1;
            while (endIdx >= 0 && !IsIdentifierChar(rawText[endIdx]))
            {
                endIdx--;
            }

            if (endIdx < 0) return ("", defaultValue);

            int startIdx = endIdx;
            while (startIdx >= 0 && IsIdentifierChar(rawText[startIdx]))
            {
                startIdx--;
            }

            string extractedName = rawText.Substring(startIdx + 1, endIdx - startIdx);
            // An unnamed parameter such as "const int&" leaves a type or keyword as its last word;
            // that is rejected so the code-model name is kept.
            if (IsReservedWord(extractedName)) return ("", defaultValue);

            return (extractedName, defaultValue);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsIdentifierChar(char c)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII ones.
            return char.IsLetterOrDigit(c) || c == '_';
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsReservedWord(string name)
        {
            // 組み込み型・キーワードの判定
            switch (name)
            {
                // Only these exact, case-sensitive words are rejected; any other last word, such
                // as "string" in a bare "std::string", is taken as the name.
                case "int": case "char": case "long": case "float": 
                case "double": case "bool": case "void": case "auto": 
                case "int8_t": case "int16_t": case "int32_t": case "int64_t": 
                case "proto": case "uint8_t": case "uint16_t": case "uint32_t": 
                case "uint64_t": case "const": case "static": case "return": 
                case "if":              case "else":  case "for": case "while":
                case "template":
                    return true;
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsNullableType(string typeStr)
        {
            // Only the first non-blank character counts: a type text starting with '*' or '&'
            // marks the parameter, while anything else, null or empty included, does not.
            if (string.IsNullOrEmpty(typeStr)) return false;
            string normalized = typeStr.Trim();
            return normalized.StartsWith("*") || normalized.StartsWith("&");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ApplyDefaultValues(FunctionInfo functionInfo, string fullText)
        {
            // Works on the joined editor lines from GenerateComment, taking the text from its
            // first '(' up to the matching ')' that BlockRemover.FindClosingParenthesis reports.
            if (functionInfo == null || string.IsNullOrWhiteSpace(fullText)) return;

            int openIdx = fullText.IndexOf('(');
            int closeIdx = BlockRemoval.BlockRemover.FindClosingParenthesis(fullText, openIdx);

            // No '(' or no matching ')' after it leaves the parameters untouched.
            if (openIdx < 0 || closeIdx <= openIdx) return;

            string paramText = fullText.Substring(openIdx + 1, closeIdx - openIdx - 1);
            List<string> rawParamStrs = SplitParameters(paramText);

            // Parameters and text pieces are paired by position up to the shorter list; a piece
            // with no '=' does not clear a default already set.
            for (int i = 0; i < functionInfo.Parameters.Count && i < rawParamStrs.Count; i++)
            {
                (string pName, string defVal) res = ParseParameterText(rawParamStrs[i]);
                if (res.defVal != null)
                {
                    functionInfo.Parameters[i].DefaultValue = res.defVal;
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> SplitParameters(string paramText)
        {
            List<string> result = new List<string>();
            int depth = 0;
            int start = 0;

            for (int i = 0; i < paramText.Length; i++)
            {
                char c = paramText[i];
                // '<' and '(' raise the depth, so commas inside template arguments or calls do not
                // split: "std::map<int, int> m, int n = f(1, 2)" gives "std::map<int, int> m" and
                // "int n = f(1, 2)".
                if (c == '<' || c == '(') depth++;
                else if (c == '>' || c == ')') depth--;
                else if (c == ',' && depth == 0)
                {
                    string part = paramText.Substring(start, i - start).Trim();
                    result.Add(part);
                    start = i + 1;
                }
            }

            // A blank tail is dropped, so "" gives an empty list and a trailing comma adds no
            // piece, while an empty piece between two commas is kept.
            string last = paramText.Substring(start).Trim();
            if (last.Length > 0)
            {
                result.Add(last);
            }

            return result;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static ExistingCommentInfo FindExistingCommentBlock(TextDocument textDoc, int functionStartLine)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindExistingCommentBlock");
            try
            {
                // Only a block closing on the line right above the function counts; a blank line
                // or other text in between means there is none.
                int commentEndLineIdx = functionStartLine - 1;

                if (commentEndLineIdx < 1) return null;

                EditPoint ep = textDoc.StartPoint.CreateEditPoint();
                ep.MoveToLineAndOffset(commentEndLineIdx, 1);
                string lineText = ep.GetLines(commentEndLineIdx, commentEndLineIdx + 1).Trim();

                if (!lineText.EndsWith("*/")) return null;

                int commentStartLineIdx = -1;
                for (int i = commentEndLineIdx; i >= Math.Max(1, commentEndLineIdx - 100); i--)
                {
                    ep.MoveToLineAndOffset(i, 1);
                    string text = ep.GetLines(i, i + 1).Trim();
                    if (text.StartsWith("/**"))
                    {
                        commentStartLineIdx = i;
                        break;
                    }
                    if (i < commentEndLineIdx && (text.EndsWith(";") || text.EndsWith("}") || text.EndsWith("{")))
                    {
                        break;
                    }
                }

                if (commentStartLineIdx < 1) return null;

                ExistingCommentInfo info = new ExistingCommentInfo
                {
                    StartLine = commentStartLineIdx,
                    EndLine = commentEndLineIdx
                };

                // Raw lines, indent included, are kept so that ParseCommentLines can measure the
                // block's base indent from the first one.
                List<string> rawLines = new List<string>();
                for (int line = commentStartLineIdx; line <= commentEndLineIdx; line++)
                {
                    ep.MoveToLineAndOffset(line, 1);
                    rawLines.Add(ep.GetLines(line, line + 1));
                }

                ParseCommentLines(info, rawLines);
                return info;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the title, description, \param and \return texts from the lines of a comment
        /// block, the first line being the one that holds "/**".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void ParseCommentLines(ExistingCommentInfo info, List<string> rawLines)
        {
            string indent = GetIndent(rawLines[0]);

            bool inDescription = false;
            bool inReturn = false;

            for (int i = 0; i < rawLines.Count; i++)
            {
                string rawLine = rawLines[i];
                string trimmed = rawLine.Trim();

                // A line indented less than the base falls back to TrimStart and so loses the
                // space before its '*'.
                string content = rawLine.StartsWith(indent)
                    ? rawLine.Substring(indent.Length)
                    : rawLine.TrimStart();
                content = content.TrimEnd('\r', '\n');

                if (i == 0)
                {
                    int titleIdx = trimmed.IndexOf("/**");
                    if (titleIdx >= 0)
                    {
                        string extractedTitle = trimmed.Substring(titleIdx + 3).Trim();
                        // A one-line block such as "/** Title */" closes on this line; the closing
                        // marker is not part of the title.
                        if (extractedTitle.EndsWith("*/")) extractedTitle = extractedTitle.Substring(0, extractedTitle.Length - 2).Trim();
                        if (!string.IsNullOrEmpty(extractedTitle))
                        {
                            info.Title = extractedTitle;
                        }
                    }
                    inDescription = true;
                }
                else if (trimmed == "*/" || trimmed == "**/")
                {
                    inDescription = false;
                    inReturn = false;
                }
                else if (trimmed.StartsWith("* \\param") || trimmed.StartsWith("\\param"))
                {
                    inDescription = false;
                    inReturn = false;
                    // For " * \param n Count", paramContent is "n Count" and the stored text
                    // "Count"; the name is dropped, since descriptions are matched by position.
                    string paramContent = trimmed.Substring(trimmed.IndexOf("\\param") + 6).Trim();
                    string paramDesc = ExtractParamDescription(paramContent);
                    info.ParamDescriptions.Add(paramDesc);
                }
                else if (trimmed.StartsWith("* \\return") || trimmed.StartsWith("\\return"))
                {
                    inDescription = false;
                    inReturn = true;
                    string retContent = trimmed.Substring(trimmed.IndexOf("\\return") + 7).Trim();
                    // A leading "{...}" group is removed only when text follows it: "{int} Sum"
                    // becomes "Sum", while "{int}" alone is kept whole.
                    if (retContent.StartsWith("{"))
                    {
                        int braceEnd = retContent.IndexOf('}');
                        if (braceEnd > 0 && braceEnd + 1 < retContent.Length)
                        {
                            retContent = retContent.Substring(braceEnd + 1).Trim();
                        }
                    }
                    info.ReturnDescription = retContent;
                }
                else if (inDescription)
                {
                    // Lines without a command continue the open section: the description, else the
                    // \return text, else the latest \param text, joined with "\r\n".
                    info.DescriptionLines.Add(content);
                }
                else if (inReturn)
                {
                    if (!string.IsNullOrEmpty(info.ReturnDescription))
                    {
                        info.ReturnDescription = info.ReturnDescription + "\r\n" + content;
                    }
                    else
                    {
                        info.ReturnDescription = content;
                    }
                }
                else if (info.ParamDescriptions.Count > 0)
                {
                    int lastIdx = info.ParamDescriptions.Count - 1;
                    if (!string.IsNullOrEmpty(info.ParamDescriptions[lastIdx]))
                    {
                        // Continuation lines keep their " * " prefix; BuildCommentBlock splits on
                        // '\n' and its TrimEnd removes the '\r' left behind.
                        info.ParamDescriptions[lastIdx] = info.ParamDescriptions[lastIdx] + "\r\n" + content;
                    }
                    else
                    {
                        info.ParamDescriptions[lastIdx] = content;
                    }
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ExtractParamDescription(string paramContent)
        {
            // Returns the text after the parameter name: after the first '>' when the content
            // starts with '*', otherwise after the first space, so "n The count" gives "The
            // count". A name with nothing after it gives "".
            if (string.IsNullOrEmpty(paramContent)) return "";
            if (paramContent.StartsWith("*"))
            {
                int bracketEnd = paramContent.IndexOf('>');
                if (bracketEnd > 0 && bracketEnd + 1 < paramContent.Length)
                {
                    return paramContent.Substring(bracketEnd + 1).Trim();
                }
                return "";
            }
            else
            {
                int spaceIdx = paramContent.IndexOf(' ');
                if (spaceIdx > 0)
                {
                    return paramContent.Substring(spaceIdx + 1).Trim();
                }
                return "";
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void MergeExistingComment(FunctionInfo functionInfo, ExistingCommentInfo existingComment)
        {
            // Empty titles and return texts from the block do not overwrite what FunctionInfo
            // already holds.
            if (!string.IsNullOrEmpty(existingComment.Title))
            {
                functionInfo.Title = existingComment.Title;
            }

            if (existingComment.DescriptionLines.Count > 0)
            {
                // Stores a reference to the parsed list, not a copy, so the Clear in the edit
                // methods empties existingComment.DescriptionLines too.
                descriptionLines = existingComment.DescriptionLines;
            }

            // \param texts go to parameters by position, not by name: a renamed or reordered
            // parameter receives the old text of whichever parameter held that place. Extra texts
            // are dropped and extra parameters keep a null Description.
            for (int i = 0; i < functionInfo.Parameters.Count && i < existingComment.ParamDescriptions.Count; i++)
            {
                functionInfo.Parameters[i].Description = existingComment.ParamDescriptions[i];
            }

            if (!string.IsNullOrEmpty(existingComment.ReturnDescription))
            {
                functionInfo.ReturnDescription = existingComment.ReturnDescription;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string BuildCommentBlock(FunctionInfo functionInfo, string indent)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(indent + "/**" + functionInfo.Title);

            if (descriptionLines.Count > 0)
            {
                foreach (string line in descriptionLines)
                {
                    sb.AppendLine((indent + line).TrimEnd());
                }
            }

            foreach (var param in functionInfo.Parameters)
            {
                // A '?' after the name marks a '*' or '&' parameter, and a default is appended as
                // "=value", except that a default of exactly "null" is left out for such a
                // parameter: with "nullptr" the name is "p?=nullptr", with "null" just "p?".
                string name = param.IsNullable
                    ? param.Name + "?"
                    : param.Name;

                if (!string.IsNullOrEmpty(param.DefaultValue))
                {
                    if (!param.IsNullable || param.DefaultValue != "null")
                    {
                        name += $"={param.DefaultValue}";
                    }
                }

                // A null or empty description still yields one \param line holding only the name,
                // because TrimEnd drops the trailing space and any '\r' left by the split.
                string[] paramDescLines = (param.Description ?? "").Split(new[] { '\n' }, StringSplitOptions.None);
                for (int i = 0; i < paramDescLines.Length; i++)
                {
                    if (i == 0)
                    {
                        sb.AppendLine((indent + " * \\param " + name + " " + paramDescLines[i]).TrimEnd());
                    }
                    else
                    {
                        sb.AppendLine((indent + paramDescLines[i]).TrimEnd());
                    }
                }
            }

            // The \return line is written only for a known return type other than "void" in any
            // letter case, so a return text read from an old block is dropped for a void function.
            if (!string.IsNullOrEmpty(functionInfo.ReturnType) && functionInfo.ReturnType.ToLower() != "void")
            {
                string[] retDescLines = (functionInfo.ReturnDescription ?? "").Split(new[] { '\n' }, StringSplitOptions.None);
                for (int i = 0; i < retDescLines.Length; i++)
                {
                    if (i == 0)
                    {
                        sb.AppendLine((indent + " * \\return " + retDescLines[i]).TrimEnd());
                    }
                    else
                    {
                        sb.AppendLine((indent + retDescLines[i]).TrimEnd());
                    }
                }
            }

            sb.Append(indent + " */");

            return sb.ToString();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void InsertStandardComment(TextDocument textDoc, int functionStartLine, FunctionInfo functionInfo)
        {
            ThreadHelper.ThrowIfNotOnUIThread("InsertStandardComment");
            try
            {
                // The indent is copied from the function's first line, and the block is inserted
                // at column 1 of that line, so the declaration moves down below it.
                EditPoint insertPoint = textDoc.StartPoint.CreateEditPoint();
                insertPoint.MoveToLineAndOffset(functionStartLine, 1);
                string funcLine = insertPoint.GetLines(functionStartLine, functionStartLine + 1);
                string indent = GetIndent(funcLine);

                string commentBlock = BuildCommentBlock(functionInfo, indent);
                insertPoint.MoveToLineAndOffset(functionStartLine, 1);
                insertPoint.Insert(commentBlock + Environment.NewLine);
            }
            catch (Exception)
            {
                // エラー通知を抑制
            }
            finally
            {
                // Cleared whether or not the insert worked, so description lines from this run
                // cannot reach the next one.
                descriptionLines.Clear();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ReplaceComment(TextDocument textDoc, ExistingCommentInfo existingComment, FunctionInfo functionInfo)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ReplaceComment");
            try
            {
                EditPoint ep = textDoc.StartPoint.CreateEditPoint();
                ep.MoveToLineAndOffset(existingComment.StartLine, 1);
                string firstLineText = ep.GetLines(existingComment.StartLine, existingComment.StartLine + 1);
                // The indent comes from the old block's first line rather than the function line,
                // so the block keeps its own indentation.
                string indent = GetIndent(firstLineText);

                string commentBlock = BuildCommentBlock(functionInfo, indent);

                ep.MoveToLineAndOffset(existingComment.StartLine, 1);

                // 範囲削除のエラー回避：直後の行のOffset1を取得して削除する
                EditPoint endEp = textDoc.StartPoint.CreateEditPoint();
                // Deleting up to column 1 of the line after EndLine removes the old lines with
                // their final line break; the Environment.NewLine after the new block restores it,
                // so the function stays directly below the block.
                endEp.MoveToLineAndOffset(existingComment.EndLine + 1, 1);
                ep.Delete(endEp);

                ep.Insert(commentBlock + Environment.NewLine);
            }
            catch (Exception)
            {
                // エラー通知を抑制
            }
            finally
            {
                descriptionLines.Clear();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetIndent(string lineText)
        {
            // Counts only leading spaces and tabs; a line made only of them returns the whole
            // line.
            if (string.IsNullOrEmpty(lineText)) return "";
            int idx = 0;
            while (idx < lineText.Length && (lineText[idx] == ' ' || lineText[idx] == '\t')) idx++;
            return lineText.Substring(0, idx);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void GenerateRegionBEC(DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GenerateRegionBEC");
            if (dte?.ActiveDocument == null) return;
            TextSelection selection = dte.ActiveDocument.Selection as TextSelection;
            if (selection == null) return;

            string regionTitle = "BEC++ 手動追加情報";

            try
            {
                // Both inserts below form one undo step; the finally closes the context on every
                // path after this, the early return included.
                dte.UndoContext.Open("Insert custom region", false);
                TextDocument textDoc = dte.ActiveDocument.Object("TextDocument") as TextDocument;
                if (textDoc == null) return;

                int startLine = selection.TopPoint.Line;
                int endLine = selection.BottomPoint.LineCharOffset <= 1
                    ? Math.Max(startLine, selection.BottomPoint.Line - 1)
                    : selection.BottomPoint.Line;

                // The end marker goes in first: inserting the start line first would push the
                // selected lines down by one and make endLine point at the wrong line.
                EditPoint endEp = textDoc.CreateEditPoint(null);
                endEp.MoveToLineAndOffset(endLine, 1);
                endEp.EndOfLine();
                endEp.Insert("\r\n#pragma endregion");

                EditPoint startEp = textDoc.CreateEditPoint(null);
                startEp.MoveToLineAndOffset(startLine, 1);
                startEp.Insert("#pragma region " + regionTitle + "\r\n");

                try
                {
                    string lineText = "#pragma region ";
                    int titleOffset = 1 + lineText.Length;
                    selection.MoveToLineAndOffset(startLine, titleOffset, false);
                    selection.CharRight(true, regionTitle.Length);
                }
                catch (Exception)
                {
                    // If the title cannot be selected, the caret is left at the start of the
                    // region line.
                    selection.MoveToLineAndOffset(startLine, 1, false);
                }
            }
            catch (Exception)
            {
                // エラー通知を抑制
            }
            finally
            {
                dte.UndoContext.Close();
            }
        }
    }
}
