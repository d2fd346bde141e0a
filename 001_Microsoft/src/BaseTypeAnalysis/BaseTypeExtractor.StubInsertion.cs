using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace BaseTypeAnalysis
{
    // 클래스에 새로운 함수를 추가하는 핵심 로직입니다.
    internal static partial class BaseTypeExtractor
    {
        // 함수 시그니처 데이터 모델
        // 클래스 멤버에 삽입할 함수 기본 템플릿 구조
        private class CodeMember
        {
            public string GetDeclaringBase()
            {
                return declaringBase;
            }

            public void SetDeclaringBase(string value)
            {
                declaringBase = value;
            }

            private string declaringBase;

            /// <summary>
            /// The stored name may carry a prefix closed by ')'; InsertMethodStubs drops everything
            /// up to and including the first ')' before comparing or emitting, so "(x)Draw" becomes
            /// "Draw".
            /// </summary>
            public string GetName()
            {
                return name;
            }

            public void SetName(string value)
            {
                name = value;
            }

            private string name;

            // 함수 이름 앞에 붙는 반환 형식
            public string GetReturnType()
            {
                return returnType;
            }

            /// <summary>
            /// When non-empty, the value is written untrimmed and followed by one space. When it
            /// trims to exactly "static" or "inline", the stub also gets an extra line holding that
            /// word in upper case.
            /// </summary>
            public void SetReturnType(string value)
            {
                returnType = value;
            }

            private string returnType;

            /// <summary>
            /// Copied verbatim between the parentheses of the generated stub, so "int x, float y"
            /// becomes "(int x, float y)"; no parsing or checking is done on it.
            /// </summary>
            public string Parameters
            {
                get
                {
                    return parameters;
                }
                set
                {
                    parameters = value;
                }
            }

            private string parameters;

            public string GetDisplaySignature()
            {
                return displaySignature;
            }

            public void SetDisplaySignature(string value)
            {
                displaySignature = value;
            }

            private string displaySignature;

            public string DeclarationText
            {
                get
                {
                    return declarationText;
                }
                set
                {
                    declarationText = value;
                }
            }

            private string declarationText;

            // override 지정 여부 (예: FuncName() override)
            public bool IsOverride()
            {
                return isOverride;
            }

            public void SetIsOverride(bool value)
            {
                isOverride = value;
            }

            private bool isOverride;

            // 순수 가상(= 0) 선언 여부
            public bool IsPureVirtual
            {
                get
                {
                    return isPureVirtual;
                }
                set
                {
                    isPureVirtual = value;
                }
            }

            private bool isPureVirtual;

            public bool IsAlreadyDeclared()
            {
                return isAlreadyDeclared;
            }

            public void SetIsAlreadyDeclared(bool value)
            {
                isAlreadyDeclared = value;
            }

            private bool isAlreadyDeclared;

            public string GetMatchKey()
            {
                return matchKey;
            }

            public void SetMatchKey(string value)
            {
                matchKey = value;
            }

            private string matchKey;

            public string GetComment()
            {
                return comment;
            }

            public void SetComment(string value)
            {
                comment = value;
            }

            private string comment;
        }

        // 캐싱용 모델
        private class BaseTypeCacheEntry
        {
            /// <summary>
            /// Groups a file name with its base type names and their members. GetBaseTypes and
            /// GetMembers return the stored list objects themselves, so a caller that changes them
            /// changes the entry.
            /// </summary>
            public string GetFileName()
            {
                return fileName;
            }

            public void SetFileName(string value)
            {
                fileName = value;
            }

            private string fileName;

            public List<string> GetBaseTypes()
            {
                return baseTypes;
            }

            public void SetBaseTypes(List<string> value)
            {
                baseTypes = value;
            }

            private List<string> baseTypes;

            public List<CodeMember> GetMembers()
            {
                return members;
            }

            public void SetMembers(List<CodeMember> value)
            {
                members = value;
            }

            private List<CodeMember> members;
        }

        // VS의 코드 스타일 설정 (중괄호 위치 등)
        private partial class CodeStyleOptions
        {
            // 중괄호를 다음 줄에 표시
            public bool BraceOnNewLine
            {
                // When true, the opening brace goes on its own indented line, and the caret lands
                // one line lower after insertion.
                get
                {
                    return braceOnNewLine;
                }
                set
                {
                    braceOnNewLine = value;
                }
            }

            private bool braceOnNewLine;

            /// <summary>
            /// Consulted only when BraceOnNewLine is false; it decides between " {" and "{"
            /// directly after the closing parenthesis.
            /// </summary>
            public bool SpaceBeforeBrace
            {
                get
                {
                    return spaceBeforeBrace;
                }
                set
                {
                    spaceBeforeBrace = value;
                }
            }

            private bool spaceBeforeBrace;

            public bool DeclarationOnly
            {
                get
                {
                    return declarationOnly;
                }
                set
                {
                    declarationOnly = value;
                }
            }

            private bool declarationOnly;

            private bool forwardBEWindowEvent;
        }

        /// <summary>
        /// 매개변수 목록에서 매개변수 이름만 모아 &quot;, &quot;로 이어 붙입니다.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ExtractParameterNames(string parameterList)
        {
            // Null, empty or whitespace-only input yields an empty string rather than null.
            if (string.IsNullOrWhiteSpace(parameterList))
            {
                return "";
            }

            var builder = new StringBuilder();
            foreach (var part in parameterList.Split(new[] { ',' }))
            {
                var token = part.Trim();
                // A default value is cut off before the name is looked for: "int x = 5" becomes
                // "int x".
                var equalsIndex = token.IndexOf('=');
                if (equalsIndex >= 0)
                {
                    token = token.Substring(0, equalsIndex).Trim();
                }

                // Skips a lone "void", as in "(void)", and empty pieces such as the one left by a
                // trailing comma, so neither adds a separator.
                if (token == "void" || string.IsNullOrEmpty(token))
                {
                    continue;
                }

                // Takes the last identifier at the end of the token, plus any trailing '&' or '*'.
                // Because identifiers cannot hold spaces, the earliest match that reaches the end
                // is the name itself: "int x = 5, float* y" yields "x, y". A token without a name,
                // such as "int &", yields the type text "int &".
                var match = Regex.Match(token, @"([A-Za-z_][A-Za-z0-9_:]*(?:\s*<[^<>;]*>)?(?:\s*[&*])*)\s*$");
                if (match.Success)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(", ");
                    }

                    builder.Append(match.Groups[1].Value);
                    continue;
                }

                // Fallback for tokens the pattern rejects, such as "int arr[10]". The backward
                // scan stops at the last space, '*' or '&', and keeps what follows, here
                // "arr[10]".
                var splitIndex = -1;
                for (var index = token.Length - 1; index >= 0; index--)
                {
                    var ch = token[index];
                    if (char.IsWhiteSpace(ch) || ch == '*' || ch == '&')
                    {
                        splitIndex = index;
                        break;
                    }
                }

                var paramName = token;
                // If no separator was found, or the separator is the final character, the whole
                // trimmed token is used as the name.
                if (splitIndex >= 0 && splitIndex < token.Length - 1)
                {
                    paramName = token.Substring(splitIndex + 1).Trim();
                }

                if (builder.Length > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(paramName);
            }

            return builder.ToString();
        }

        // 클래스에 아직 없는 함수만 골라 본문 틀을 삽입하고, 커서를 첫 번째 새 함수로 옮깁니다.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool InsertMethodStubs(EnvDTE.DTE dte, CodeElement classElement, List<CodeMember> members, string className)
        {
            // Every code model and editor call below requires the UI thread; this throws when
            // called from any other thread.
            ThreadHelper.ThrowIfNotOnUIThread();

            // Any exception escaping the steps below is only traced, and the method then returns
            // false. False therefore means either an exception or an active document with no
            // TextDocument.
            try
            {
                // 1. Collect all existing member functions in this class
                var existingFunctions = new Dictionary<string, CodeElement>(StringComparer.Ordinal);
                try
                {
                    // Reading Children can throw for some elements, so a failure leaves it null
                    // and falls through to CodeClass.Members. If collection fails part way, the
                    // functions not yet seen count as missing and get stubs.
                    CodeElements children = null;
                    try
                    {
                        children = classElement.Children;
                    }
                    catch { }

                    if (children == null && classElement is CodeClass codeClass)
                    {
                        children = codeClass.Members;
                    }

                    if (children != null)
                    {
                        foreach (CodeElement child in children)
                        {
                            if (child.Kind == vsCMElement.vsCMElementFunction)
                            {
                                // Keys are the bare element names, and so are the lookups.
                                // Parameters are never compared, so one overload with a matching
                                // name marks every overload of that name as existing. A later child
                                // with the same name replaces the earlier entry.
                                existingFunctions[child.Name] = child;
                            }
                        }
                    }
                }
                catch
                {
                }

                var newMembers = new List<CodeMember>();
                // Remembers only the first requested member, in input order, that already exists.
                // The caret jumps to it when nothing new needs inserting.
                CodeElement existingElement = null;

                foreach (var member in members)
                {
                    var memberName = member.GetName();
                        // Strips the same ')' prefix as the emitting loop, so lookups use the bare
                        // name, e.g. "(x)Draw" is checked as "Draw".
                        var parenIndex = memberName.IndexOf(')');
                    if (parenIndex >= 0) memberName = memberName.Substring(parenIndex + 1);

                    var qualifiedName = string.Concat(className, "::", memberName);

                    // Comparison is ordinal, so names differing only in case count as different
                    // functions.
                    if (existingFunctions.ContainsKey(memberName))
                    {
                        if (existingElement == null)
                        {
                            existingElement = existingFunctions[memberName];
                        }

                        Trace.WriteLine("  [SKIP] Already exists: " + qualifiedName);
                        continue;
                    }

                    newMembers.Add(member);
                }

                // Every requested member already exists, so no text is written. The caret goes to
                // the body start line of the first match, or to its start line plus 2 when the
                // body point is unavailable, and the call still counts as success.
                if (existingElement != null && newMembers.Count == 0)
                {
                    try
                    {
                        var selection = (dte.ActiveDocument.Selection as TextSelection);
                        if (selection != null)
                        {
                            int targetLine;
                            try { targetLine = existingElement.GetStartPoint(vsCMPart.vsCMPartBody).Line; }
                            catch { targetLine = existingElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line + 2; }
                            selection.MoveToLineAndOffset(targetLine, 1, false);
                            selection.EndOfLine(false);
                        }
                        Trace.WriteLine("  [COMPLETE] Found existing member function to copy: " + existingElement.Name);
                    }
                    catch { }
                    return true;
                }

                // Reached only when the member list was empty. Nothing is edited and true is
                // returned, so the follow-up command still runs.
                if (newMembers.Count == 0)
                {
                    Trace.WriteLine("[검사] 삽입 필요한 새 원형 없음");
                    return true;
                }

                // Returns 0 when the body holds no member or the body position could not be read;
                // both cases take the rewrite-the-body path below.
                var insertLine = FindLastMemberLine(classElement);
                    int classStartLine = -1;
                try
                {
                    // Line of the class body start, falling back to the line after the class's
                    // start. Later steps compare insertLine against it and derive caret lines from
                    // it.
                    classStartLine = classElement.GetStartPoint(vsCMPart.vsCMPartBody).Line;
                }
                catch
                {
                    classStartLine = classElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line + 1;
                }

                var noMembers = insertLine <= 0;
                    if (noMembers)
                {
                    insertLine = classStartLine;
                }

                Trace.WriteLine(string.Format("  [위치] cpp삽입기준줄={0} 클래스시작줄={1} 후보클래스멤버부재={2}", insertLine, classStartLine, noMembers));

                // Indentation and format options are read once and shared by all stubs in this
                // call.
                var indent = GetMemberIndent(dte, classElement);
                var options = LoadFormatOptions();
                var builder = new StringBuilder();
                var isFirst = true;

                foreach (var newMember in newMembers)
                {
                    // Stubs after the first are separated by a single CRLF, so consecutive stubs
                    // have no blank line between them.
                    if (!isFirst)
                    {
                        builder.Append("\r\n");
                    }

                    builder.Append(indent);

                    if (!string.IsNullOrEmpty(newMember.GetReturnType()))
                    {
                        builder.Append(newMember.GetReturnType()).Append(" ");
                    }

                    var functionName = newMember.GetName();
                        var closeIndex = functionName.IndexOf(')');
                    if (closeIndex >= 0) functionName = functionName.Substring(closeIndex + 1);

                    var fullName = string.Concat(className, "::", functionName);

                    // This produces text such as "void Foo::Bar (int x)". The return type comes
                    // first, and a space always separates the name from the parameter list.
                    builder.Append(fullName);
                    builder.Append(" (").Append(newMember.Parameters).Append(")");

                    var typeStyleGlue = "";
                        if (!string.IsNullOrEmpty(newMember.GetReturnType()))
                    {
                        var returnType = newMember.GetReturnType().Trim();
                        if (returnType == "static") typeStyleGlue = "STATIC";
                        else if (returnType == "inline") typeStyleGlue = "INLINE";
                    }

                    // With indent "\t", return type "void", class "A", name "B" and parameters
                    // "int x", the brace styles give "void A::B (int x)" then "\t{" on the next
                    // line, or "void A::B (int x) {", or "void A::B (int x){".
                    if (options.BraceOnNewLine)
                        builder.Append("\r\n").Append(indent).Append("{");
                    else if (options.SpaceBeforeBrace)
                        builder.Append(" {");
                    else
                        builder.Append("{");

                    builder.Append("\r\n").Append(indent).Append("\t// TODO\r\n");

                    if (!string.IsNullOrEmpty(typeStyleGlue))
                    {
                        builder.Append(indent).Append("\t").Append(typeStyleGlue).Append("\r\n");
                    }
                    builder.Append(indent).Append("}");

                    isFirst = false;
                }

                var stubText = builder.ToString().TrimEnd('\n');

                // Returns false without any edit when the active document exposes no TextDocument;
                // nothing has been changed at this point.
                var textDocument = dte.ActiveDocument.Object("TextDocument") as TextDocument;
                if (textDocument == null) return false;

                var editPoint = textDocument.StartPoint.CreateEditPoint();

                // Nothing is found in the body, so the whole body text between its start and end
                // points is replaced. The replacement is the stubs plus the text after the body's
                // last newline, which keeps the indentation before the closing brace. Example: a
                // body of "\r\n\t" keeps "\t". A body ending in a newline keeps nothing.
                if (noMembers)
                {
                    var bodyStart = classElement.GetStartPoint(vsCMPart.vsCMPartBody);
                    var bodyEnd = classElement.GetEndPoint(vsCMPart.vsCMPartBody);
                    var startEdit = bodyStart.CreateEditPoint();
                    var endEdit = bodyEnd.CreateEditPoint();

                    var bodyText = startEdit.GetText(endEdit);
                    Trace.WriteLine("  [클래스시그니처 원본] " + bodyText.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"));

                    var trailingText = "";
                    if (bodyText.Length > 0)
                    {
                        var lastNewline = bodyText.LastIndexOf('\n');
                        if (lastNewline >= 0 && lastNewline < bodyText.Length - 1)
                        {
                            trailingText = bodyText.Substring(lastNewline + 1);
                        }
                    }
                    Trace.WriteLine("  [typeStyle 글루 확정] " + trailingText.Replace("\t", "\\t"));

                    var replacement = string.Concat(stubText, "\r\n", trailingText);
                    Trace.WriteLine("  [최종 삽입 텍스트] " + replacement.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t"));

                    // KeepMarkers keeps the editor's markers, such as bookmarks or breakpoints, in
                    // place within the replaced range.
                    startEdit.ReplaceText(endEdit, replacement, (int)vsEPReplaceTextOptions.vsEPReplaceTextKeepMarkers);
                }
                else
                {
                    // 기준 줄에서 위로 올라가며 빈 줄을 건너뛰고, 내용이 있는 마지막 줄을 찾는다.
                    try
                    {
                        int line = insertLine;
                        var scanPoint = textDocument.StartPoint.CreateEditPoint();
                        while (line > 1)
                        {
                            scanPoint.MoveToLineAndOffset(line, 1);
                            if (!string.IsNullOrWhiteSpace(scanPoint.GetLines(line, line + 1) ?? ""))
                            {
                                break;
                            }
                            line--;
                        }
                        insertLine = line;
                    }
                    catch { }
                    // The line found is at or above the body start, so no member text lies before
                    // it. In that case the stubs follow with one line break instead of a blank
                    // line.
                    var isEmptyClass = insertLine <= classStartLine;

                    editPoint.MoveToLineAndOffset(insertLine, 1);
                    editPoint.EndOfLine();
                    if (isEmptyClass)
                    {
                        editPoint.Insert("\r\n" + stubText);
                    }
                    else
                    {
                        editPoint.Insert("\r\n\r\n" + stubText);
                    }
                    Trace.WriteLine(string.Format("  [일반 끼어들기 기준삽입행={0} 빈클래스={1}]", insertLine, isEmptyClass));
                }

                // The caret line is computed from line counts rather than read back from the
                // editor, so it matches only the stub layout built above.
                var finalSelection = (dte.ActiveDocument.Selection as TextSelection);
                if (finalSelection != null)
                {
                    var cursorOptions = LoadFormatOptions();

                    if (noMembers)
                    {
                        var offset = cursorOptions.BraceOnNewLine ? 2 : 1;
                        var cursorLine = (classStartLine + offset);
                        finalSelection.MoveToLineAndOffset(cursorLine, 1, false);
                        finalSelection.EndOfLine(false);
                        Trace.WriteLine(string.Format("  [커서 이동(비었음)] 시작줄={0} + 높이={1} = 이동행={2}", classStartLine, offset, cursorLine));
                    }
                    else
                    {
                        int lineOffset;
                        if (!(insertLine > classStartLine))
                        {
                            lineOffset = cursorOptions.BraceOnNewLine ? 3 : 2;
                        }
                        else
                        {
                            lineOffset = cursorOptions.BraceOnNewLine ? 4 : 3;
                        }
                        var targetCursorLine = (insertLine + lineOffset);
                        finalSelection.MoveToLineAndOffset(targetCursorLine, 1, false);
                        finalSelection.EndOfLine(false);
                        Trace.WriteLine(string.Format("  [커서 이동] 기준줄={0} + 높이={1} = 이동행={2}", insertLine, lineOffset, targetCursorLine));
                    }
                }

                Trace.WriteLine(string.Format("[복사 완료] '{0}'에 함수 {1}개 원형을 복사했습니다", classElement.Name, newMembers.Count));
                return true;
            }
            catch (Exception e)
            {
                // Only the message is traced; the exception is swallowed and the method falls
                // through to return false.
                Trace.WriteLine("[오류] 원형 복사 실패: " + e.Message);
            }

            return false;
        }

        // 고른 함수들을 클래스에 넣고, 성공하면 이어지는 편집기 명령을 실행합니다.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InsertGeneratedMembers(EnvDTE.DTE dte, CodeElement classElement, List<CodeMember> members)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The class name passed in comes from ReadDeclaredName and forms the "Class::"
            // qualifier of every stub.
            if (InsertMethodStubs(dte, classElement, members, ReadDeclaredName(classElement)))
            {
                // The returned task is discarded, so this method returns without waiting for the
                // command.
                _ = new ContextHolder { dte = dte }.ExecuteCommandAsync();
            }
        }

        // The last line of the last member inside the class body, or 0 when the body has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindLastMemberLine(CodeElement classElement)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            int lastLine = 0;
            try
            {
                // Children can also hold the base list, which lies before the body.
                int bodyLine = classElement.GetStartPoint(vsCMPart.vsCMPartBody).Line;
                // Also returns 0 when the body start cannot be read. A child whose positions throw
                // is skipped and does not affect the result.
                foreach (CodeElement child in classElement.Children)
                {
                    try
                    {
                        // Only children starting on or after the body's first line count. The
                        // largest end line among them wins, so member order in Children does not
                        // matter.
                        if (child.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line >= bodyLine)
                        {
                            lastLine = Math.Max(lastLine, child.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return lastLine;
        }

        // The indentation of the last member's line in the active document; with no member, the
        // class line's indentation plus a tab.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetMemberIndent(EnvDTE.DTE dte, CodeElement classElement)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var textDocument = (TextDocument)dte.ActiveDocument.Object("TextDocument");
                int memberLine = FindLastMemberLine(classElement);
                int line = memberLine > 0 ? memberLine : classElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                // Reads one line of text. A null result is treated as an empty line, which yields
                // empty indentation.
                string text = textDocument.StartPoint.CreateEditPoint().GetLines(line, line + 1) ?? "";
                // Keeps only the leading spaces and tabs, so a member line "    int x;" gives four
                // spaces and a class line "\tclass A" gives "\t" plus the extra tab.
                string indent = text.Substring(0, text.Length - text.TrimStart(' ', '\t').Length);
                return memberLine > 0 ? indent : indent + "\t";
            }
            catch
            {
                // Any failure, such as no active document, falls back to a single tab.
                return "\t";
            }
        }
    }
}
