/*
 * Resolves C++-style names to EnvDTE code elements, and pairs source files with companion files on
 * disk. The names are scope-qualified with "::" and may carry template arguments in angle
 * brackets. ResolveCodeElement strips template arguments and walks the name parts through classes
 * and structs with FindCodeElementByPath. When a single-part name is not found, it asks
 * FindInheritsValue for an "Inherits" value and retries with that name; ResolveQualifiedBaseName
 * applies the same substitution to the first scope of a qualified member name. GetMemberStartLine
 * and FindMethodInFile reduce a qualified method name to its innermost class name and hand it to
 * FindCodeElementInNamespace_Helper, which matches functions by name and by the parameter-type
 * signature built in GetMethodSignature. Every code-model method checks that it runs on the UI
 * thread, and most skip elements that throw so the search goes on.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.TextManager.Interop;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// この型は、VS と統合して BEVC++ ツール ウィンドウを登録するためのパッケージを表します。
    /// </summary>
    public partial class PackageToolWindow : AsyncPackage
    {
        /// <summary>
        /// 特定の名前空間下で名前でコードエレメントを検索
        /// </summary>
        /// <param name="namespaceElements">検索対象のネームスペース要素コレクション</param>
        /// <param name="elementName">検索するエレメント名</param>
        /// <returns>見つかったコードエレメント、見つからない場合はnull</returns>
        private CodeElement ResolveCodeElement(CodeElements namespaceElements, string elementName)
        {
            // Throws before any code model object is touched when called off the main thread; the
            // check sits outside any catch, so that exception reaches the caller.
            ThreadHelper.ThrowIfNotOnUIThread("ResolveCodeElement");

            // A null collection or an empty name gives null rather than an exception, so callers
            // can pass unchecked values.
            if (namespaceElements == null || string.IsNullOrEmpty(elementName))
            {
                return null;
            }

            // スコープ修飾された名前を解析
            // 例: "NS1::NS2::klass"
            // ->  ["NS1", "NS2", "klass"]
            // テンプレート引数を除去（<>内を除去）してから分割
            string cleanedName = StripGenericArguments(elementName);
            // Template arguments are removed first, so "NS1::klass<NS2::T>" splits into ["NS1",
            // "klass"] instead of breaking inside the brackets; RemoveEmptyEntries drops the empty
            // part a leading "::" would leave, so "::klass" becomes ["klass"].
            string[] nameParts = cleanedName.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);

            // 再帰的に名前空間階層を辿る
            // 例: "NS1" -> "NS2" -> "klass"
            // 最終的に目的のクラスが見つかる
            CodeElement found = FindCodeElementByPath(namespaceElements, nameParts, 0);
            // The base-class fallback applies only to an unqualified name; a qualified name that
            // fails the path lookup returns null directly.
            if (found == null && nameParts.Length == 1)
            {
                // 見つからない場合、ベースクラス名で再検索
                string baseName = FindInheritsValue(namespaceElements, nameParts[0]);
                // Comparing with the original name stops an element whose Inherits value equals
                // its own name from recursing on the same input.
                if (!string.IsNullOrEmpty(baseName) && baseName != nameParts[0])
                {
                    Trace.WriteLine("ResolveCodeElement: Resolved " + nameParts[0] + " -> " + baseName);
                    // The substituted name goes through full resolution again, so its template
                    // arguments are stripped and its scopes split; e.g. "Foo" not found, Inherits
                    // "NS::Base<int>", the retry walks ["NS", "Base"] and, having two parts, gets
                    // no further fallback.
                    return ResolveCodeElement(namespaceElements, baseName);
                }
            }

            // Null here means neither the direct path nor the base-name retry produced an element.
            return found;
        }

        /// <summary>
        /// スコープ修飾名の先頭要素をベースクラス名に置き換え
        /// </summary>
        /// <param name="namespaceElements">検索対象のネームスペース要素コレクション</param>
        /// <param name="qualifiedName">スコープ修飾名</param>
        /// <returns>置き換え後の名前、置き換えられない場合は元の名前</returns>
        private string ResolveQualifiedBaseName(CodeElements namespaceElements, string qualifiedName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ResolveQualifiedBaseName");

            // Unqualified names have no scope to substitute and come back as given.
            if (string.IsNullOrEmpty(qualifiedName) || !qualifiedName.Contains("::"))
            {
                return qualifiedName;
            }

            // The last "::" separates the member from its scope; a position of 0 means "::member"
            // with no scope, which is left unchanged.
            int lastColon = qualifiedName.LastIndexOf("::");
            if (lastColon <= 0)
            {
                return qualifiedName;
            }

            // E.g. "A::B::f" gives scope "A::B", member "f" and scope parts ["A", "B"].
            string scope = qualifiedName.Substring(0, lastColon);
            string memberName = qualifiedName.Substring(lastColon + 2);
            string[] scopeParts = scope.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);
            // A scope made only of separators, such as "::" in "::::f", splits to nothing and the
            // name is kept.
            if (scopeParts.Length == 0)
            {
                return qualifiedName;
            }

            string firstPart = scopeParts[0];
            // Only the outermost scope is looked up; inner scopes and the member name pass through
            // untouched.
            string baseName = FindInheritsValue(namespaceElements, firstPart);
            if (!string.IsNullOrEmpty(baseName) && baseName != firstPart)
            {
                // E.g. if "A" has Inherits "Base", "A::B::f" becomes "Base::B::f"; with no
                // Inherits value, or one equal to "A", the input string is returned.
                scopeParts[0] = baseName;
                string resolvedScope = string.Join("::", scopeParts);
                Trace.WriteLine("ResolveQualifiedBaseName: " + scope + " -> " + resolvedScope);
                return resolvedScope + "::" + memberName;
            }

            return qualifiedName;
        }

        /// <summary>
        /// ベースクラス名を解決（テンプレートベースクラスなど）
        /// </summary>
        /// <param name="namespaceElements">検索対象のネームスペース要素コレクション</param>
        /// <param name="baseName">ベースクラス名</param>
        /// <returns>解決されたベースクラス名</returns>
        private string FindInheritsValue(CodeElements namespaceElements, string baseName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindInheritsValue");

            // Elements are matched by this numeric value cast from element.Kind rather than by one
            // of the named vsCMElement members used elsewhere in the file.
            const int vcElementKind = 2000;

            if (namespaceElements == null)
            {
                return null;
            }

            // Depth-first: the first element with a non-empty Inherits value wins, whether at this
            // level or inside a namespace reached earlier in the enumeration.
            foreach (CodeElement element in namespaceElements)
            {
                try
                {
                    // The comparison is ordinal and case-sensitive against the name as given, so a
                    // name still carrying template arguments matches only an element whose Name
                    // includes them.
                    if ((int)element.Kind == vcElementKind && string.Equals(element.Name, baseName, StringComparison.Ordinal))
                    {
                        // 見つかった場合、そのInheritsプロパティを確認
                        try
                        {
                            // GetPropertyValue is defined elsewhere; a result that is not a string
                            // becomes null through the as cast and counts as no value.
                            string innerBaseName = GetPropertyValue(element, "Inherits") as string;
                            // An empty Inherits value falls through, so namespaces later in the
                            // collection are still searched.
                            if (!string.IsNullOrEmpty(innerBaseName))
                            {
                                Trace.WriteLine("FindInheritsValue: Found innerBaseName " + baseName + " -> " + innerBaseName);
                                return innerBaseName;
                            }
                        }
                        catch
                        {
                            // Inheritsプロパティにアクセスできない場合はそのまま
                        }
                    }

                    // ネストされた名前空間の場合、再帰的に検索
                    if (element.Kind == vsCMElement.vsCMElementNamespace)
                    {
                        // Only namespaces are descended into; members of classes and structs are
                        // not searched here.
                        CodeNamespace codeNamespace = element as CodeNamespace;
                        if (codeNamespace != null)
                        {
                            string result = FindInheritsValue(codeNamespace.Members, baseName);
                            if (!string.IsNullOrEmpty(result))
                            {
                                return result;
                            }
                        }
                    }
                }
                catch
                {
                    // An element whose properties throw is skipped and the scan continues with the
                    // next sibling.
                    continue;
                }
            }

            // Null means no matching element with a non-empty Inherits value exists in any
            // searched namespace.
            return null;
        }

        /// <summary>
        /// 文字列からテンプレート引数を除去
        /// </summary>
        private string StripGenericArguments(string name)
        {
            // Works on plain strings only, so unlike the code-model helpers it has no UI-thread
            // check; null and empty inputs are returned as they are.
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            StringBuilder result = new StringBuilder();
            // depth counts open angle brackets, so nested template arguments drop as one block;
            // e.g. "klass<A<int>, 2>::f" yields "klass::f".
            int depth = 0;

            foreach (char c in name)
            {
                // The brackets themselves are never copied; only characters seen at depth 0 are
                // appended.
                if (c == '<')
                {
                    depth++;
                }
                else if (c == '>')
                {
                    depth--;
                }
                else if (depth == 0)
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// コードエレメント検索ループヘルパ関数
        /// </summary>
        /// <param name="elements">検索対象のコードエレメントコレクション</param>
        /// <param name="nameParts">検索するネームスペース名配列</param>
        /// <param name="index">現在の階層レベルのインデックス</param>
        /// <returns>見つかったコードエレメント、見つからない場合はnull</returns>
        private CodeElement FindCodeElementByPath(CodeElements elements, string[] nameParts, int index)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindCodeElementByPath");

            // A null collection or an index past the last part ends this branch with null;
            // ResolveCodeElement always starts at index 0.
            if (elements == null || index >= nameParts.Length)
            {
                return null;
            }

            // Each part is matched only against class or struct names; namespaces are entered at
            // the same index, so a part is consumed only when a type with that name is found.
            string currentPart = nameParts[index];

            // Siblings are tried in enumeration order, and the first full match down the path is
            // returned.
            foreach (CodeElement element in elements)
            {
                try
                {
                    // クラスまたは構造体の場合
                    if (element.Kind == vsCMElement.vsCMElementClass || element.Kind == vsCMElement.vsCMElementStruct)
                    {
                        if (string.Equals(element.Name, currentPart, StringComparison.Ordinal))
                        {
                            // 最後のパートまで一致した場合
                            if (index == nameParts.Length - 1)
                            {
                                // 見つけた要素
                                return element;
                            }

                            // 次の階層を探索
                            CodeElements childElements = null;
                            try
                            {
                                // Children is tried first; when it throws or is null, the Members
                                // of a CodeClass serve as the fallback.
                                childElements = element.Children;
                            }
                            catch
                            {
                            }

                            if (childElements == null)
                            {
                                // 子要素を取得できない場合、クラスの場合はメンバーにアクセス
                                try
                                {
                                    CodeClass codeClass = element as CodeClass;
                                    if (codeClass != null)
                                    {
                                        childElements = codeClass.Members;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // If no child collection can be read, this type is a dead end and the
                            // loop moves on, possibly to another type with the same name.
                            if (childElements != null)
                            {
                                // E.g. ["klass", "inner"]: "klass" matches at index 0, its
                                // children are searched at index 1, and a class or struct named
                                // "inner" there is returned.
                                CodeElement found = FindCodeElementByPath(childElements, nameParts, index + 1);
                                if (found != null)
                                {
                                    return found;
                                }
                            }
                        }
                    }

                    // 名前空間の場合、直接検索
                    if (element.Kind == vsCMElement.vsCMElementNamespace)
                    {
                        CodeNamespace codeNamespace = element as CodeNamespace;
                        if (codeNamespace != null)
                        {
                            // The index is passed unchanged because entering a namespace does not
                            // use up a name part.
                            CodeElement found = FindCodeElementByPath(codeNamespace.Members, nameParts, index);
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                }
                catch
                {
                    // アクセスできない要素はスキップ
                    continue;
                }
            }

            // Null means no type path in this collection, or in namespaces below it, matched the
            // remaining parts.
            return null;
        }

        /// <summary>
        /// メソッド名で検索してCodeElementの開始行を取得（シグネチャ指定）
        /// </summary>
        /// <param name="fileCodeModel">検索対象のファイルコードモデル</param>
        /// <param name="fullClassName">スコープ修飾されたメソッド名</param>
        /// <param name="methodName">メソッド名</param>
        /// <param name="functionSignature">関数シグネチャ</param>
        /// <param name="lineNum">行番号</param>
        /// <returns>見つかった場合は開始行、見つからない場合は-1</returns>
        private int GetMemberStartLine(DTE dte, FileCodeModel fileCodeModel, string fullClassName, string methodName, string functionSignature, int lineNum)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetMemberStartLine");

            try
            {
                // fullClassName から ClassName を取得
                // 例: "NS1::klass<2>::func" → "klass<2>"
                string className = null;
                // className stays null when the name has no "::"; the helper then accepts every
                // class and struct.
                if (!string.IsNullOrEmpty(fullClassName) && fullClassName.Contains("::"))
                {
                    int lastColon = fullClassName.LastIndexOf("::");
                    if (lastColon > 0)
                    {
                        // E.g. "NS1::klass<2>::func": the text before the last "::" is
                        // "NS1::klass<2>", and after its own last "::" comes "klass<2>"; template
                        // arguments are kept, so the helper compares against element names that
                        // include them.
                        className = fullClassName.Substring(0, lastColon);
                        // 最後のスコープ名を取得
                        int scopeIdx = className.LastIndexOf("::");
                        if (scopeIdx >= 0)
                        {
                            className = className.Substring(scopeIdx + 2);
                        }
                    }
                }

                Trace.WriteLine("GetMemberStartLine: fullClassName=" + fullClassName + ", className=" + className + ", methodName=" + methodName);

                // ファイルコードモデルから検索
                Trace.WriteLine(string.Format("GetMemberStartLine: FileCodeModel.CodeElements.Count={0}", fileCodeModel.CodeElements?.Count));
                // methodName is matched against function names, functionSignature against
                // GetMethodSignature output, and lineNum rules out a function starting on that
                // line.
                CodeElement codeElement = FindCodeElementInNamespace_Helper(fileCodeModel.CodeElements, className, methodName, functionSignature, lineNum);

                if (codeElement != null)
                {
                    // The start point includes attributes, so the returned line can come before
                    // the function's declarator line.
                    return codeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                }

                // -1 stands for both no match and the exception path below, so callers cannot tell
                // them apart.
                return -1;
            }
            catch (Exception ex)
            {
                // Any failure, including a null fileCodeModel, is logged and reported as -1
                // instead of thrown.
                Trace.WriteLine("GetMemberStartLine: Exception - " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// 名前空間コレクションから名前でコードエレメントを再帰的に検索
        /// </summary>
        private CodeElement FindElementByName(CodeElements elements, string name)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindElementByName");

            if (elements == null)
            {
                return null;
            }

            // Only classes and structs at this level and inside nested namespaces are compared;
            // types nested in other types are not reached.
            foreach (CodeElement element in elements)
            {
                try
                {
                    // クラスまたは構造体の場合
                    if (element.Kind == vsCMElement.vsCMElementClass || element.Kind == vsCMElement.vsCMElementStruct)
                    {
                        // The first exact ordinal match in enumeration order is returned; later
                        // elements with the same name are ignored.
                        if (string.Equals(element.Name, name, StringComparison.Ordinal))
                        {
                            return element;
                        }
                    }

                    // ネストされたネームスペースの場合、再帰的に検索
                    if (element.Kind == vsCMElement.vsCMElementNamespace)
                    {
                        CodeNamespace codeNamespace = element as CodeNamespace;
                        if (codeNamespace != null)
                        {
                            CodeElement found = FindElementByName(codeNamespace.Members, name);
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                }
                catch
                {
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// 関数のシグネチャ文字列を生成
        /// </summary>
        private string GetMethodSignature(CodeElement element)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetMethodSignature");

            try
            {
                // Elements that are not functions have no parameter list, so their bare name
                // serves as the signature.
                CodeFunction function = element as CodeFunction;
                if (function == null)
                {
                    return element.Name;
                }

                // The result is the name followed by the comma-separated parameter type strings in
                // declaration order; e.g. "f" with types rendered "int" and "double" gives "f(int,
                // double)", and no parameters gives "f()".
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append(element.Name);
                sb.Append("(");

                bool first = true;
                foreach (CodeParameter param in function.Parameters)
                {
                    if (!first)
                    {
                        sb.Append(", ");
                    }
                    first = false;

                    try
                    {
                        // Only types are written, not parameter names, so functions differing only
                        // in parameter names produce the same string.
                        sb.Append(param.Type.AsString);
                    }
                    catch
                    {
                        // A parameter whose type cannot be read is written as "void", so the
                        // signature keeps one entry per parameter.
                        sb.Append("void");
                    }
                }

                sb.Append(")");
                return sb.ToString();
            }
            catch
            {
                // Any failure while building the list falls back to the bare name, which never
                // equals a signature containing parentheses.
                return element.Name;
            }
        }

        /// <summary>
        /// ファイルコードモデルからメソッドのコードエレメントを検索
        /// </summary>
        private CodeElement FindMethodInFile(FileCodeModel fileCodeModel, string fullClassName, string methodName, string functionSignature, int lineNum)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindMethodInFile");

            try
            {
                // fullClassName から ClassName を取得
                // 例: "NS1::klass<2>::func" → "klass<2>"
                string className = null;
                // Same derivation as in GetMemberStartLine: "NS1::klass<2>::func" gives
                // "klass<2>", and a name without "::" leaves className null so any class or struct
                // qualifies.
                if (!string.IsNullOrEmpty(fullClassName) && fullClassName.Contains("::"))
                {
                    int lastColon = fullClassName.LastIndexOf("::");
                    if (lastColon > 0)
                    {
                        className = fullClassName.Substring(0, lastColon);
                        int scopeIdx = className.LastIndexOf("::");
                        if (scopeIdx >= 0)
                        {
                            className = className.Substring(scopeIdx + 2);
                        }
                    }
                }

                Trace.WriteLine("FindMethodInFile: fullClassName=" + fullClassName + ", className=" + className + ", methodName=" + methodName);
                Trace.WriteLine(string.Format("FindMethodInFile: FileCodeModel.CodeElements.Count={0}", fileCodeModel.CodeElements?.Count));
                // Unlike GetMemberStartLine, the element itself is returned, so callers can read
                // other points or properties from it.
                return FindCodeElementInNamespace_Helper(fileCodeModel.CodeElements, className, methodName, functionSignature, lineNum);
            }
            catch (Exception)
            {
                // Exceptions give null, the same result as no match.
                return null;
            }
        }

        /// <summary>
        /// 名前空間要素から再帰的にコードエレメントを検索（構造体の対応）
        /// </summary>
        private CodeElement FindCodeElementInNamespace_Helper(CodeElements elements, string className, string elementName, string functionSignature, int lineNum)
        {
            ThreadHelper.ThrowIfNotOnUIThread("FindCodeElementInNamespace_Helper");

            // A null collection, for example from a file with no code elements, ends this branch
            // with null.
            if (elements == null)
            {
                return null;
            }
            Trace.WriteLine("FindCodeElementInNamespace_Helper: className=" + className + ", name=" + elementName + ", sig=" + functionSignature);

            // Depth-first in enumeration order; the first function passing the name, signature and
            // line checks is returned.
            foreach (CodeElement element in elements)
            {
                try
                {
                    Trace.WriteLine(string.Format("  element: name={0}, kind={1}", element.Name, element.Kind));

                    // クラス/構造体の場合
                    if (element.Kind == vsCMElement.vsCMElementClass || element.Kind == vsCMElement.vsCMElementStruct)
                    {
                        // A null or empty className accepts every class and struct; otherwise the
                        // element name must equal it exactly, template arguments included.
                        bool isClass = string.IsNullOrEmpty(className) || string.Equals(element.Name, className, StringComparison.Ordinal);
                        Trace.WriteLine(string.Format("  className check: element.Name={0}, isClass={1}", element.Name, isClass));

                        // クラスの場合、Membersを特別に扱う
                        if (isClass)
                        {
                            // Member lookup tries Children, then CodeClass.Members, then
                            // CodeStruct.Members, keeping the first readable, non-null collection.
                            CodeElements classMembers = null;
                            try
                            {
                                classMembers = element.Children;
                            }
                            catch
                            {
                            }

                            if (classMembers == null)
                            {
                                try
                                {
                                    CodeClass codeClass = element as CodeClass;
                                    if (codeClass != null)
                                    {
                                        classMembers = codeClass.Members;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            if (classMembers == null)
                            {
                                try
                                {
                                    CodeStruct codeStruct = element as CodeStruct;
                                    if (codeStruct != null)
                                    {
                                        classMembers = codeStruct.Members;
                                    }
                                }
                                catch
                                {
                                }
                            }

                            // Only direct members are checked in this loop; types nested in this
                            // one are searched by the recursion further down.
                            if (classMembers != null)
                            {
                                Trace.WriteLine(string.Format("  -> Checking members of {0}, Members.Count={1}", element.Name, classMembers.Count));
                                foreach (CodeElement memberElement in classMembers)
                                {
                                    Trace.WriteLine(string.Format("    member: name={0}, kind={1}", memberElement.Name, memberElement.Kind));
                                    // Only function members with an ordinal name match go on to
                                    // the signature check, which tells overloads with the same
                                    // name apart.
                                    if (memberElement.Kind == vsCMElement.vsCMElementFunction && string.Equals(memberElement.Name, elementName, StringComparison.Ordinal))
                                    {
                                        string sig = GetMethodSignature(memberElement);
                                        Trace.WriteLine("    -> FUNCTION MATCH: sig=" + sig + ", expected=" + functionSignature);
                                        // The comparison is exact and ordinal, so spacing and type
                                        // spelling must match what GetMethodSignature produces.
                                        if (string.Equals(sig, functionSignature, StringComparison.Ordinal))
                                        {
                                            int startLine = memberElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                                            int endLine = memberElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                                            Trace.WriteLine(string.Format("    -> EXACT MATCH: startLine={0}, endLine={1}, lineNum={2}", startLine, endLine, lineNum));
                                            if (startLine != lineNum)
                                            {
                                                Trace.WriteLine("    -> SUCCESS: Returning memberElement");
                                                return memberElement;
                                            }
                                            else
                                            {
                                                Trace.WriteLine("    -> SKIPPED: startLine == lineNum");
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Trace.WriteLine(string.Format("  -> No members found for {0}", element.Name));
                            }
                        }

                        // クラスの場合、メンバーを再帰的に探索
                        CodeElements childElements = null;
                        // Nested types are searched with the same className filter whether or not
                        // this type matched it, so a nested "klass" is found inside any outer
                        // class.
                        try
                        {
                            CodeClass codeClass = element as CodeClass;
                            if (codeClass != null)
                            {
                                childElements = codeClass.Members;
                            }
                        }
                        catch
                        {
                        }

                        if (childElements != null)
                        {
                            CodeElement found = FindCodeElementInNamespace_Helper(childElements, className, elementName, functionSignature, lineNum);
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }

                    // ネームスペースの場合、再帰的に検索
                    if (element.Kind == vsCMElement.vsCMElementNamespace)
                    {
                        // Namespaces are searched with unchanged arguments and never affect the
                        // className filter.
                        CodeNamespace codeNamespace = element as CodeNamespace;
                        if (codeNamespace != null)
                        {
                            CodeElement found = FindCodeElementInNamespace_Helper(codeNamespace.Members, className, elementName, functionSignature, lineNum);
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An element that throws, including during its member loop, is logged and
                    // skipped, and the scan continues with the next sibling.
                    Trace.WriteLine("FindCodeElementInNamespace_Helper: Exception - " + ex.Message);
                    continue;
                }
            }

            Trace.WriteLine("FindCodeElementInNamespace_Helper: No match found");
            return null;
        }

        /// <summary>
        /// 同じフォルダーにある対応ファイルを検索
        /// </summary>
        /// <param name="filePath">元ファイルのパス</param>
        /// <returns>見つかった場合のファイルパス、見つからない場合はnull</returns>
        private string FindCompanionFile(string filePath)
        {
            try
            {
                string directory = Path.GetDirectoryName(filePath);
                string baseName = Path.GetFileNameWithoutExtension(filePath);
                // The extension is lowered first, so "FOO.CPP" is handled like "foo.cpp".
                string extension = Path.GetExtension(filePath).ToLowerInvariant();

                string[] searchExtensions;

                // The mapping works both ways: .cpp and .cc look for .blt then .blh, and .blt and
                // .blh look for .cpp then .cc.
                if (extension == ".cpp" || extension == ".cc")
                {
                    // BLTファイルを探す
                    searchExtensions = new string[] { ".blt", ".blh" };
                }
                else if (extension == ".blt" || extension == ".blh")
                {
                    // CPPファイルを探す
                    searchExtensions = new string[] { ".cpp", ".cc" };
                }
                else
                {
                    // Any other extension has no companion and returns null without touching the
                    // disk.
                    return null;
                }

                // 物理ファイルマッチング
                foreach (string ext in searchExtensions)
                {
                    // Only the extension changes; e.g. "src\foo.cpp" checks "src\foo.blt" and then
                    // "src\foo.blh".
                    string candidatePath = Path.Combine(directory, baseName + ext);
                    // The first existing candidate in list order wins, so a .blt is preferred over
                    // a .blh with the same base name.
                    if (File.Exists(candidatePath))
                    {
                        Trace.WriteLine("FindCompanionFile: Found candidatePath=" + candidatePath);
                        return candidatePath;
                    }
                }
            }
            catch (Exception ex)
            {
                // Path and file-system exceptions, such as from a null path or invalid characters,
                // are logged and end in null.
                Trace.WriteLine("FindCompanionFile: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// ファイルパスからProjectItemを検索
        /// </summary>
        /// <param name="dte">DTEオブジェクト</param>
        /// <param name="filePath">ファイルのパス</param>
        /// <returns>見つかった場合のProjectItem、見つからない場合はnull</returns>
        private ProjectItem FindProjectItemByPath(DTE dte, string filePath)
        {
            // The thread check sits outside the try, so an off-thread call throws while lookup
            // failures only give null.
            ThreadHelper.ThrowIfNotOnUIThread("FindProjectItemByPath");

            try
            {
                // A file in no loaded project gives null, and an exception, such as from a null
                // dte, is logged and also gives null.
                ProjectItem foundItem = dte.Solution.FindProjectItem(filePath);
                if (foundItem != null)
                {
                    Trace.WriteLine("FindProjectItemByPath: Found file: " + filePath);
                    return foundItem;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("FindProjectItemByPath: " + ex.Message);
            }

            return null;
        }
    }
}
