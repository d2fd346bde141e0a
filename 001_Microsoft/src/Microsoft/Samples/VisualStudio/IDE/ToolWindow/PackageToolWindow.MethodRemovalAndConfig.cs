using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using FeatureGating;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Package toolWindow class derives from AsyncPackage class.
    /// </summary>
    public partial class PackageToolWindow : AsyncPackage
    {
        /// <summary>
        /// Removes a specific method from a file using DTE API (alternative approach).
        /// </summary>
        /// <param name="dte">DTE instance.</param>
        /// <param name="filePath">Path to the file.</param>
        /// <param name="methodSignature">Declaration text of the method, without the parameter list.</param>
        /// <param name="methodName">Name of the method to remove.</param>
        /// <param name="methodDescription">Full method description/signature.</param>
        /// <returns>True if method was removed successfully, false otherwise.</returns>
        private bool TryRemoveMethod(DTE dte, string filePath, string methodSignature, string methodName, string methodDescription)
        {
            // DTE and its COM objects must be used from the main thread, so this throws at once if
            // called from a background thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            
            // Any exception from the automation calls is traced and turned into false, so callers
            // only ever see a bool.
            try
            {
                // 获取文件对应的ProjectItem
                var projectItem = FindProjectItemByPath(dte, filePath);
                // A file that FindProjectItemByPath cannot map to a project item is left untouched
                // and reported as not removed.
                if (projectItem == null)
                {
                    return false;
                }
                
                // 获取FileCodeModel
                var fileCodeModel = projectItem.FileCodeModel;
                // The code model can be null for a file not yet loaded. Opening it in the editor
                // and reading the property again gives a second chance; if it is still null the
                // method gives up.
                if (fileCodeModel == null)
                {
                    // 尝试打开文件
                    dte.ItemOperations.OpenFile(filePath);
                    fileCodeModel = projectItem.FileCodeModel;
                    if (fileCodeModel == null)
                    {
                        return false;
                    }
                }
                
                // 查找方法
                var methodElement = FindCodeElement(fileCodeModel, methodName, methodDescription, -1, methodSignature);
                // FindCodeElement gets -1 and the declaration text. A non-null element takes the
                // code-model path below; null falls through to the text scan in the else branch.
                if (methodElement != null)
                {
                    // 获取方法的范围并删除
                    var startPoint = methodElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
                    // This start point is used only for the trace message; the deletion reads its
                    // own points below.
                    Trace.WriteLine($"Removing method {methodName} at line {startPoint.Line}");
                    
                    // 确保文档已打开
                    var document = projectItem.Document;
                    // The document must be open in the editor for the edit to apply; the same
                    // open-and-reread step as for the code model is used.
                    if (document == null)
                    {
                        dte.ItemOperations.OpenFile(filePath);
                        document = projectItem.Document;
                    }
                    
                    if (document == null)
                    {
                        return false;
                    }
                    
                    // 删除方法
                    var textStartPoint = methodElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
                    // vsCMPartWholeWithAttributes widens the range to include the method's
                    // attributes as well as its whole body, so the attributes go with it.
                    var textEndPoint = methodElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
                    
                    var editPoint = textStartPoint.CreateEditPoint();
                    // Deleting from the start edit point up to the end point removes the whole
                    // span in one edit.
                    editPoint.Delete(textEndPoint);
                    
                    Trace.WriteLine("Method removed successfully");
                    return true;
                }
                else
                {
                    // 如果无法使用CodeModel查找方法，使用文本查找方式
                    Trace.WriteLine("Method not found in CodeModel, using text-based approach: " + methodSignature);
                    
                    // 确保文档已打开
                    var document = projectItem.Document;
                    if (document == null)
                    {
                        dte.ItemOperations.OpenFile(filePath);
                        document = projectItem.Document;
                    }
                    
                    if (document == null)
                    {
                        return false;
                    }
                    
                    // Activating first brings the document to the front before its text view is
                    // requested.
                    document.Activate();
                    // The "TextDocument" object is the plain text view of the document; the cast
                    // yields null for documents that are not text.
                    var textDoc = document.Object("TextDocument") as TextDocument;
                    if (textDoc == null)
                    {
                        return false;
                    }
                    
                    // 通过方法签名搜索方法位置
                    string methodNameForSearch = null;
                    
                    // 取签名中最后两个单词作为搜索文本
                    if (methodSignature.Contains(" "))
                    {
                        // The last two space-separated words of the signature plus "(" form the
                        // search text. For example, "public static int Add" gives "int Add(". Any
                        // signature containing a space yields at least two parts, so the
                        // method-name fallback applies only to signatures without a space.
                        var parts = methodSignature.Split(' ');
                        if (parts.Length >= 2)
                        {
                            methodNameForSearch = parts[parts.Length - 2] + " " + parts[parts.Length - 1] + "(";
                        }
                    }
                    
                    // 如果无法提取，直接使用方法名
                    if (string.IsNullOrEmpty(methodNameForSearch))
                    {
                        methodNameForSearch = methodName + "(";
                    }
                    
                    // 从方法描述中提取参数信息
                    string expectedParams = "";
                    // The expected parameters are the text between the first "(" and the last ")".
                    // For example, "int Add(int a, int b)" gives "int a, int b", and a description
                    // without parentheses gives "".
                    int openParenIndex = methodDescription.IndexOf('(');
                    int closeParenIndex = methodDescription.LastIndexOf(')');
                    if (openParenIndex >= 0 && closeParenIndex > openParenIndex)
                    {
                        expectedParams = methodDescription.Substring(openParenIndex + 1, closeParenIndex - openParenIndex - 1).Trim();
                    }
                    
                    Trace.WriteLine($"Searching for method with signature: {methodNameForSearch}, params: {expectedParams}");
                    
                    // 获取文档总行数
                    int totalLines = textDoc.EndPoint.Line;
                    
                    // 从文件开头搜索方法定义
                    EditPoint searchEditPoint = textDoc.StartPoint.CreateEditPoint();
                    
                    // Lines are scanned from the top. The first line that passes the name,
                    // parameter and body checks is the one removed, and the method returns
                    // immediately after deleting it.
                    for (int line = 1; line <= totalLines; line++)
                    {
                        // 获取当前行
                        searchEditPoint.MoveToLineAndOffset(line, 1);
                        // GetLines takes an exclusive end line, so (line, line + 1) returns just
                        // the text of this line.
                        string lineText = searchEditPoint.GetLines(line, line + 1).Trim();
                        
                        // 检查是否包含方法名
                        if (lineText.Contains(methodNameForSearch))
                        {
                            // 检查参数是否匹配
                            int lineOpenParen = lineText.IndexOf('(');
                            // The line's parameters are cut the same way as the expected ones.
                            // Both sides are normalized, so "int a, int b" and "int x,int  y" both
                            // compare as "int, int".
                            int lineCloseParen = lineText.LastIndexOf(')');
                            
                            if (lineOpenParen >= 0 && lineCloseParen > lineOpenParen)
                            {
                                string lineParams = lineText.Substring(lineOpenParen + 1, lineCloseParen - lineOpenParen - 1).Trim();
                                
                                // 标准化参数格式（忽略空格、逗号格式）
                                string normalizedLineParams = NormalizeParameters(lineParams);
                                string normalizedExpectedParams = NormalizeParameters(expectedParams);
                                
                                Trace.WriteLine($"Line {line}: Found '{lineText}', params: '{normalizedLineParams}' vs '{normalizedExpectedParams}'");
                                
                                // A parameter mismatch means a different overload, so the scan
                                // moves on instead of deleting it.
                                if (normalizedLineParams != normalizedExpectedParams)
                                {
                                    // 参数不匹配，继续搜索
                                    continue;
                                }
                            }
                            else if (!string.IsNullOrEmpty(expectedParams))
                            {
                                // 当前行没有括号，但期望有参数，继续搜索
                                continue;
                            }
                            
                            // 参数匹配（或无参数这两种情况都匹配），查找方法体的开始位置
                            bool hasBody = false;
                            // The opening brace is looked for on the matched line and up to five
                            // lines below it, never past the last line. A line ending in ";"
                            // reached first marks a declaration without a body, such as a
                            // prototype, and stops the search.
                            int openBraceLine = -1;
                            
                            // 向下搜索左花括号（方法体开始）
                            for (int braceSearchLine = line; braceSearchLine <= Math.Min(line + 5, totalLines); braceSearchLine++)
                            {
                                searchEditPoint.MoveToLineAndOffset(braceSearchLine, 1);
                                string checkLine = searchEditPoint.GetLines(braceSearchLine, braceSearchLine + 1);
                                
                                // A "{" anywhere on the line counts as the start of the body.
                                if (checkLine.Contains("{"))
                                {
                                    hasBody = true;
                                    openBraceLine = braceSearchLine;
                                    break;
                                }
                                
                                // 如果遇到分号，说明可能是声明而非定义
                                if (checkLine.Trim().EndsWith(";"))
                                {
                                    break;
                                }
                            }

                            // Without a body the outer scan continues with the next line, so a
                            // later definition of the same method can still match.
                            if (hasBody)
                            {
                                Trace.WriteLine($"Found method body: Line {line}, opening brace at line {openBraceLine}");
                                
                                // 查找方法体的结束位置
                                int braceCount = 0;
                                int endLine = -1;
                                
                                // Braces are counted per whole line from the opening-brace line,
                                // including any inside strings or comments. The end is the first
                                // line after which the count is back to zero. For example, lines
                                // "{", "x++;", "}" give 1, 1, 0, so the third line ends the body.
                                // A single "void F() { }" line ends on itself.
                                for (int endSearchLine = openBraceLine; endSearchLine <= totalLines; endSearchLine++)
                                {
                                    searchEditPoint.MoveToLineAndOffset(endSearchLine, 1);
                                    string checkLine = searchEditPoint.GetLines(endSearchLine, endSearchLine + 1);
                                    
                                    // 计算花括号
                                    for (int charIndex = 0; charIndex < checkLine.Length; charIndex++)
                                    {
                                        char c = checkLine[charIndex];
                                        if (c == '{') braceCount++;
                                        else if (c == '}') braceCount--;
                                    }
                                    
                                    // 当花括号平衡时，找到结束位置
                                    if (braceCount == 0)
                                    {
                                        endLine = endSearchLine;
                                        break;
                                    }
                                }
                                
                                // endLine stays -1 when the braces never balance before the end of
                                // the file; then the outer scan simply continues.
                                if (endLine > 0)
                                {
                                    // The span handed to DeleteLines runs from the signature line
                                    // to the closing-brace line, so attribute or comment lines
                                    // above the signature are kept.
                                    Trace.WriteLine($"Method body from line {line} ends at line {endLine}");
                                    
                                    // 删除整个方法
                                    DeleteLines(dte, line, endLine);
                                    
                                    Trace.WriteLine("Method removed successfully using right-brace detection");
                                    return true;
                                }
                            }
                        }
                    }
                    
                    // Reached when no line passed all the checks; the document is left unchanged.
                    Trace.WriteLine("Could not find method: " + methodName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error removing method: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Normalizes parameter list for comparison by removing extra spaces and standardizing separators.
        /// </summary>
        /// <param name="parameters">Parameter list to normalize.</param>
        /// <returns>Normalized parameter list.</returns>
        private string NormalizeParameters(string parameters)
        {
            // Null, empty or whitespace-only input becomes "", so a parameterless method matches
            // an empty expected list.
            if (string.IsNullOrWhiteSpace(parameters))
            {
                return "";
            }
            
            // 分割参数并进行标准化
            var paramList = new System.Text.StringBuilder();
            // The list is split on every comma, including commas inside generic arguments. Both
            // sides go through the same split, so the comparison stays consistent.
            var paramTexts = parameters.Split(',');
            
            for (int i = 0; i < paramTexts.Length; i++)
            {
                // 去除参数两端的空格
                string param = paramTexts[i].Trim();
                
                // 去除常量值
                int equalIndex = param.IndexOf('=');
                // A default value is dropped, so "int x = 5" becomes "int x". An "=" at index 0 is
                // not treated as a default.
                if (equalIndex > 0)
                {
                    param = param.Substring(0, equalIndex).Trim();
                }
                
                // 替换制表符为空格
                param = param.Replace('\t', ' ');
                
                // 处理多个空格
                while (param.Contains("  "))
                {
                    // Runs of spaces, including those produced from tabs, are collapsed to single
                    // spaces before the words are split.
                    param = param.Replace("  ", " ");
                }
                
                // 只保留参数类型，去除参数名
                string[] parts = param.Split(' ');
                // The last word is treated as the parameter name and dropped, unless it contains
                // "*", "&", "void" or "System". For example, "ref int count" becomes "ref int",
                // and "const char* name" becomes "const char*".
                if (parts.Length > 1)
                {
                    string lastPart = parts[parts.Length - 1];
                    // 检查是否可能是参数名
                    if (!lastPart.Contains("*") && 
                        !lastPart.Contains("&") && 
                        !lastPart.Contains("void") &&
                        !lastPart.Contains("System"))
                    {
                        // 可能是参数名，去除该部分只保留类型
                        param = string.Join(" ", parts, 0, parts.Length - 1);
                    }
                }
                
                // 添加标准化后的参数
                if (i > 0)
                {
                    // Normalized parameters are rejoined with ", "; the passes below then even out
                    // the spacing around commas.
                    paramList.Append(", ");
                }
                paramList.Append(param.Trim());
            }
            
            // 进一步处理参数之间的空格
            string result = paramList.ToString();
            
            // The first pass collapses comma spacing to a bare ",", and the second expands every
            // comma to ", ". For example, "int , char" becomes "int,char" and then "int, char".
            result = result.Replace(",  ", ", ").Replace(", ", ",").Replace(" ,", ",");
            result = result.Replace(" ,", ",").Replace(",", ", ").Replace(",  ", ", ");  // 统一逗号格式
            
            // 确保没有多余空格
            while (result.Contains("  "))
            {
                result = result.Replace("  ", " ");
            }
            
            return result.Trim();
        }
        
        /// <summary>
        /// Finds a method in the file, deletes its lines and returns the line where it started.
        /// </summary>
        /// <param name="dte">DTE instance.</param>
        /// <param name="filePath">Path to the file.</param>
        /// <param name="className">Name of the class.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="methodDescription">Method description.</param>
        /// <param name="codeElement">Code element of the method.</param>
        /// <returns>Line number of the removed method, or 0 if nothing was removed.</returns>
        private int RemoveStubMethod(DTE dte, string filePath, string className, string methodName, string methodDescription, CodeElement codeElement)
        {
            // DTE calls must run on the main thread; this throws otherwise.
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                // 首先尝试从ProjectItem查找FileCodeModel
                var projectItem = FindProjectItemByPath(dte, filePath);
                // A return value of 0 means nothing was removed. This covers a missing project
                // item, a missing code model, a method that is not found or rejected, and any
                // exception.
                if (projectItem == null)
                {
                    return 0;
                }
                
                // 获取FileCodeModel
                var fileCodeModel = projectItem.FileCodeModel;
                // Same open-and-reread step as in TryRemoveMethod when the code model is not yet
                // available.
                if (fileCodeModel == null)
                {
                    // 尝试打开文件
                    dte.ItemOperations.OpenFile(filePath);
                    fileCodeModel = projectItem.FileCodeModel;
                    if (fileCodeModel == null)
                    {
                        return 0;
                    }
                }
                
                // 查找目标方法
                var targetMethod = FindMethodInFile(fileCodeModel, className, methodName, methodDescription, -1);
                // Unlike TryRemoveMethod, the lookup here is scoped by class name through
                // FindMethodInFile, again with -1.
                if (targetMethod != null)
                {
                    // 获取方法的实际行号
                    var startPoint = targetMethod.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
                    var endPoint = targetMethod.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
                    
                    // The method's full text, attributes included, is read so its content can be
                    // checked before anything is deleted.
                    var methodContent = startPoint.CreateEditPoint().GetText(endPoint);
                    // The method is removed only if its text contains a "{" and no "#MISSED"
                    // marker anywhere; otherwise it is left in place and 0 is returned.
                    if (methodContent.Contains("{") && !methodContent.Contains("}#MISSED") && 
                        !methodContent.Contains("#MISSED"))
                    {
                        // The start line is read before DeleteLines runs and is returned as the
                        // place where the method began. The start and end lines of the whole
                        // range, attributes included, are passed for deletion.
                        int actualLineNumber = startPoint.Line;
                        Trace.WriteLine($"Method {methodName} found at line {actualLineNumber}");
                        
                        // 删除对应的方法
                        DeleteLines(dte, startPoint.Line, endPoint.Line);
                        
                        return actualLineNumber;
                    }
                }
                
                // 未找到返回0
                return 0;
            }
            catch (Exception ex)
            {
                // The full exception, not only its message, is written to the trace.
                Trace.WriteLine($"Error during restoring method : {ex}");
                return 0;
            }
        }
        
        /// <summary>
        /// Menu item event handler - only show select menu in code editing window
        /// </summary>
        private void UpdateCodeCommandVisibility(object sender, EventArgs e)
        {
            // The command is hidden and disabled first, so a missing DTE, no active document, an
            // unsupported file or any exception all leave it hidden.
            if (sender is OleMenuCommand command)
            {
                command.Visible = false;
                command.Enabled = false;
                
                try
                {
                    // GetService returns null if DTE is not available yet, and the command then
                    // stays hidden.
                    DTE dte = (DTE)GetService(typeof(DTE));
                    if (dte == null)
                        return;
                    
                    // check if the current window is a code editor
                    if (dte.ActiveDocument != null)
                    {
                        // C# is recognized by the document's Language value "CSharp". C and C++
                        // are recognized by the file name ending in .cpp, .c, .h or .hpp, ignoring
                        // case.
                        string language = dte.ActiveDocument.Language;
                        
                        // check if the current file type is C/C++/C#
                        if (string.Equals(language, "CSharp", StringComparison.OrdinalIgnoreCase) ||
                            dte.ActiveDocument.Name.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase) ||
                            dte.ActiveDocument.Name.EndsWith(".c", StringComparison.OrdinalIgnoreCase) ||
                            dte.ActiveDocument.Name.EndsWith(".h", StringComparison.OrdinalIgnoreCase) ||
                            dte.ActiveDocument.Name.EndsWith(".hpp", StringComparison.OrdinalIgnoreCase))
                        {
                            command.Visible = true;
                            command.Enabled = true;
                        }
                    }
                }
                catch
                {
                    // ignore error
                }
            }
        }
        
        /// <summary>
        /// MenuItem status handler - initial state not show
        /// </summary>
        private void UpdateCodeCommandState(object sender, EventArgs e)
        {
            // Applies the same test as UpdateCodeCommandVisibility, so both handlers give the same
            // result for the same active document.
            if (!(sender is OleMenuCommand command))
                return;
                
            // Starts hidden and disabled; only a supported active document below turns the command
            // on.
            command.Visible = false;
            command.Enabled = false;
            
            try
            {
                // Without DTE the command stays hidden.
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null)
                    return;
                
                // check if the current window is a code editor
                if (dte.ActiveDocument != null)
                {
                    // Same language and extension test as above: "CSharp" by language, C/C++ by
                    // .cpp, .c, .h or .hpp.
                    string language = dte.ActiveDocument.Language;
                    
                    // check if the current file type is C/C++/C#
                    if (string.Equals(language, "CSharp", StringComparison.OrdinalIgnoreCase) ||
                        dte.ActiveDocument.Name.EndsWith(".cpp", StringComparison.OrdinalIgnoreCase) ||
                        dte.ActiveDocument.Name.EndsWith(".c", StringComparison.OrdinalIgnoreCase) ||
                        dte.ActiveDocument.Name.EndsWith(".h", StringComparison.OrdinalIgnoreCase) ||
                        dte.ActiveDocument.Name.EndsWith(".hpp", StringComparison.OrdinalIgnoreCase))
                    {
                        command.Visible = true;
                        command.Enabled = true;
                    }
                }
            }
            catch
            {
                // ignore error
            }
        }
        
        /// <summary>
        /// Inserts the next numbered method marker at the insertion point.
        /// </summary>
        private void InsertNextMethodMarker(object sender, EventArgs e)
        {
            // Editor and DTE objects are touched below, so this must run on the main thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            
            try
            {
                // get DTE instance
                DTE2 dte2 = GetService(typeof(DTE)) as EnvDTE80.DTE2;
                // With no active document there is nowhere to insert, so the handler does nothing.
                if (dte2?.ActiveDocument == null)
                    return;
                    
                // get text document
                TextDocument textDoc = dte2.ActiveDocument.Object("TextDocument") as TextDocument;
                // Documents that are not text have no TextDocument view and are skipped.
                if (textDoc == null)
                    return;
                    
                // get selection
                TextSelection selection = dte2.ActiveDocument.Selection as TextSelection;
                // The selection supplies the cursor line when no insertion point is found, and it
                // is moved into the new block at the end.
                if (selection == null)
                    return;
                
                // read existing code content
                string content = textDoc.StartPoint.CreateEditPoint().GetText(textDoc.EndPoint);
                
                // find existing method numbers
                int maxMethodNumber = 0;
                foreach (Match match in System.Text.RegularExpressions.Regex.Matches(content, @"/\*\s*Method\s+(\d+)\s*\*/"))
                {
                    if (int.TryParse(match.Groups[1].Value, out int number))
                    {
                        if (number > maxMethodNumber)
                        {
                            maxMethodNumber = number;
                        }
                    }
                }
                
                // set new method number
                int newMethodNumber = maxMethodNumber + 1;
                
                // determine file type
                bool isCSharp = true;
                bool isCOrCpp = false;
                // ReadDocumentLanguage may overwrite both flags. C# is tested first, so it wins if both
                // end up true. If neither flag changes, the C# format is used.
                ReadDocumentLanguage(ref isCSharp, ref isCOrCpp);
                
                // find insertion position
                int insertLine;
                string indent;
                string indentUnit;
                
                // find insertion point at current cursor
                if (!TryGetInsertionPoint(dte2, selection, out insertLine, out indent, out indentUnit))
                {
                    // if not found, use current line
                    insertLine = selection.ActivePoint.Line;
                    // When TryGetInsertionPoint fails, the marker goes after the cursor line,
                    // using that line's indentation and the indent unit derived from it.
                    indent = GetLineIndentation(textDoc, insertLine);
                    indentUnit = GetIndentUnit(indent);
                }
                
                // insert marker after the insertion line
                string comment;
                int cursorLineOffset;
                
                if (isCSharp)
                {
                    // C# format
                    comment = string.Format("\r\n{0}/* Method {1} */\r\n{2}\r\n{3}{4}\r\n{5}", indent, newMethodNumber, indent, indent, indentUnit, indent);
                    cursorLineOffset = 3;
                }
                else if (isCOrCpp)
                {
                    // C/C++: use preprocessing directive format
                    comment = string.Format("\r\n{0}/* Method {1} */\r\n{2}#ifdef _METHOD_{1}_USE_\r\n{2}{3}\r\n{4}#else\r\n{4}\r\n{4}#endif", indent, newMethodNumber, indent, indentUnit, indent);
                    // The C/C++ block puts "#ifdef _METHOD_N_USE_" on line +2 and the
                    // unit-indented line on +3, followed by "#else", an indent-only line and
                    // "#endif". The cursor offset of 3 places it inside the #ifdef branch.
                    cursorLineOffset = 3;
                }
                else
                {
                    // other file types
                    comment = string.Format("\r\n{0}/* Method {1} */\r\n{2}\r\n{2}{3}\r\n{4}", indent, newMethodNumber, indent, indentUnit, indent);
                    // Same line layout as the C# block: marker, indent-only line, unit-indented
                    // line, then a closing indent.
                    cursorLineOffset = 3;
                }
                
                // The edit point goes to column 1 of insertLine and then to its end, so the
                // existing line's text stays intact. The leading "\r\n" starts the block on a new
                // line.
                EditPoint editPoint = textDoc.StartPoint.CreateEditPoint();
                editPoint.MoveToLineAndOffset(insertLine, 1);
                editPoint.EndOfLine();
                editPoint.Insert(comment);
                
                // move cursor into the inserted block: the third new line, indented one unit
                selection.MoveToLineAndOffset(insertLine + cursorLineOffset, indent.Length + indentUnit.Length + 1, false);
            }
            catch (Exception)
            {
                // ignore error
            }
        }
        
        /// <summary>
        /// Get current option setting.
        /// </summary>
        internal static bool IsPluginFlagEnabled()
        {
            // Any missing path, missing file, missing key or read error yields false, so the flag
            // is off unless it is set explicitly.
            try
            {
                string pluginPath = GlobalConfig.PluginPath;
                if (string.IsNullOrEmpty(pluginPath))
                {
                    return false;
                }
                
                // The file is always named config.ini and sits directly in the plugin folder.
                string configFile = Path.Combine(pluginPath, "config.ini");
                if (!File.Exists(configFile))
                {
                    return false;
                }
                
                var lines = File.ReadAllLines(configFile, System.Text.Encoding.UTF8);
                bool inAutoConfigSection = false;
                
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    
                    // Lines are trimmed first. "[AutoConfig]" starts the section, ignoring case,
                    // and any other line starting with "[" ends it. Keys are read only while
                    // inside the section.
                    if (trimmedLine.Equals("[AutoConfig]", StringComparison.OrdinalIgnoreCase))
                    {
                        inAutoConfigSection = true;
                    }
                    else if (trimmedLine.StartsWith("["))
                    {
                        inAutoConfigSection = false;
                    }
                    else if (inAutoConfigSection)
                    {
                        int equalIndex = trimmedLine.IndexOf('=');
                        // A line with no "=", or with "=" as its first character, has no key and
                        // is skipped.
                        if (equalIndex > 0)
                        {
                            string key = trimmedLine.Substring(0, equalIndex).Trim();
                            if (key.Equals("InterruptVsAutoCompile", StringComparison.OrdinalIgnoreCase))
                            {
                                string value = trimmedLine.Substring(equalIndex + 1).Trim();
                                // The first matching key decides. For example, "
                                // interruptvsautocompile = TRUE " trims to key and value "TRUE",
                                // giving true; "yes" or "0" give false.
                                return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore error
            }
            
            return false;
        }
        
        /// <summary>
        /// Save option setting.
        /// </summary>
        private void WritePluginFlag(bool enabled)
        {
            // Failures are swallowed, so a write that cannot happen leaves the flag as it was with
            // no error shown.
            try
            {
                string pluginPath = GlobalConfig.PluginPath;
                if (string.IsNullOrEmpty(pluginPath))
                {
                    return;
                }
                
                string configFile = Path.Combine(pluginPath, "config.ini");
                // The flag is stored as "1" or "0", both of which IsPluginFlagEnabled reads back
                // correctly.
                string valueStr = enabled ? "1" : "0";
                
                // Without a config file, a new one is written holding just the section header and
                // the key.
                if (!File.Exists(configFile))
                {
                    // create new config file
                    File.WriteAllText(configFile,
                        "[AutoConfig]\r\n" +
                        "InterruptVsAutoCompile=" + valueStr + "\r\n",
                        System.Text.Encoding.UTF8);
                    return;
                }
                
                // read existing config file
                var lines = new System.Collections.Generic.List<string>(File.ReadAllLines(configFile, System.Text.Encoding.UTF8));
                bool inAutoConfigSection = false;
                bool found = false;
                
                // Every matching key in an [AutoConfig] section is overwritten, not only the
                // first. When the section ends at another header without the key, the key is
                // inserted just before that header.
                for (int i = 0; i < lines.Count; i++)
                {
                    string trimmedLine = lines[i].Trim();
                    
                    if (trimmedLine.Equals("[AutoConfig]", StringComparison.OrdinalIgnoreCase))
                    {
                        inAutoConfigSection = true;
                    }
                    else if (trimmedLine.StartsWith("["))
                    {
                        // if in [AutoConfig] section and not found key, add
                        if (inAutoConfigSection && !found)
                        {
                            // After the insert the header shifts to i + 1. It is processed again
                            // on the next pass, but found is already true, so nothing is inserted
                            // twice.
                            lines.Insert(i, "InterruptVsAutoCompile=" + valueStr);
                            found = true;
                        }
                        inAutoConfigSection = false;
                    }
                    else if (inAutoConfigSection)
                    {
                        int equalIndex = trimmedLine.IndexOf('=');
                        if (equalIndex > 0)
                        {
                            string key = trimmedLine.Substring(0, equalIndex).Trim();
                            if (key.Equals("InterruptVsAutoCompile", StringComparison.OrdinalIgnoreCase))
                            {
                                lines[i] = "InterruptVsAutoCompile=" + valueStr;
                                found = true;
                            }
                        }
                    }
                }
                
                // if key not found, add it to [AutoConfig] section
                if (!found)
                {
                    // found is still false here only if the key never appeared and [AutoConfig]
                    // was either the last section or absent.
                    bool foundSection = false;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (lines[i].Trim().Equals("[AutoConfig]", StringComparison.OrdinalIgnoreCase))
                        {
                            // The section runs to the end of the file, so the key goes right after
                            // its header line.
                            lines.Insert(i + 1, "InterruptVsAutoCompile=" + valueStr);
                            foundSection = true;
                            break;
                        }
                    }
                    
                    if (!foundSection)
                    {
                        // add section and key at end of file
                        if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                        {
                            lines.Add("");
                        }
                        lines.Add("[AutoConfig]");
                        lines.Add("InterruptVsAutoCompile=" + valueStr);
                    }
                }
                
                // The whole file is rewritten from the edited line list, so lines in other
                // sections are kept as read.
                File.WriteAllLines(configFile, lines, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
                // ignore error
            }
        }
        
        /// <summary>
        /// Option menu item event handler.
        /// </summary>
        private void OnToggleFlagClicked(object sender, EventArgs e)
        {
            // The stored value is read, inverted and written back. The cache reset comes only
            // after the write, and a write that failed silently leaves the flag unchanged.
            bool currentValue = IsPluginFlagEnabled();
            WritePluginFlag(!currentValue);
            FeatureGate.ResetCache();
        }
        
        /// <summary>
        /// Option menu item status handler.
        /// </summary>
        private void OnQueryFlagMenu(object sender, EventArgs e)
        {
            // The option command is always visible and enabled.
            if (!(sender is OleMenuCommand command))
                return;
            
            // The check mark reflects the stored value, and the file is re-read on every status
            // query.
            command.Visible = true;
            command.Enabled = true;
            command.Checked = IsPluginFlagEnabled();
        }
        
        /// <summary>
        /// Reads the snippet option; true unless it is set.
        /// </summary>
        private bool IsSettingNotDisabled()
        {
            // Unlike IsPluginFlagEnabled, this defaults to true. A missing path, missing file,
            // missing key or error all give true.
            try
            {
                string pluginPath = GlobalConfig.PluginPath;
                if (string.IsNullOrEmpty(pluginPath))
                    return true;
                
                string configFile = System.IO.Path.Combine(pluginPath, "config.ini");
                if (!System.IO.File.Exists(configFile))
                    return true;
                
                var lines = System.IO.File.ReadAllLines(configFile, System.Text.Encoding.UTF8);
                bool inAutoConfigSection = false;
                
                foreach (string line in lines)
                {
                    string trimmedLine = line.Trim();
                    
                    // Same [AutoConfig] section tracking as IsPluginFlagEnabled, but this looks up
                    // the InterruptSnippetIfSilent key.
                    if (trimmedLine.Equals("[AutoConfig]", StringComparison.OrdinalIgnoreCase))
                    {
                        inAutoConfigSection = true;
                    }
                    else if (trimmedLine.StartsWith("["))
                    {
                        inAutoConfigSection = false;
                    }
                    else if (inAutoConfigSection)
                    {
                        int equalIndex = trimmedLine.IndexOf('=');
                        if (equalIndex > 0)
                        {
                            string key = trimmedLine.Substring(0, equalIndex).Trim();
                            if (key.Equals("InterruptSnippetIfSilent", StringComparison.OrdinalIgnoreCase))
                            {
                                string value = trimmedLine.Substring(equalIndex + 1).Trim();
                                // Only "1" or "true", ignoring case, returns false. For example,
                                // "InterruptSnippetIfSilent=0" or "=no" returns true.
                                return !value.Equals("1", StringComparison.OrdinalIgnoreCase) && !value.Equals("true", StringComparison.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            
            return true;
        }
    }
}
