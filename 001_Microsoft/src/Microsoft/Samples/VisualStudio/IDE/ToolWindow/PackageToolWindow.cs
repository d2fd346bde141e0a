/*
 * Deletes the function under the caret in the active editor document, together with its matching
 * declaration or definition, using the EnvDTE code model and raw line text. An optional first step
 * finds a stub function in a nested class of the parent type and deletes it after a Yes/No/Cancel
 * prompt. The element is then classed as a definition or a declaration. Its partner is found in
 * the code model, through a candidate picker, or as a stub in a companion file, and both blocks
 * are removed, the one further down first. Last, the caret moves to the remaining target line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PackageToolWindow : AsyncPackage
    {
        /// <summary>
        /// Command handler; sender and e are not read. Each missing prerequisite below (DTE
        /// service, active document, text selection, file code model, function at the caret) ends
        /// the command silently with no edits. Any exception that escapes the inner handlers is
        /// swallowed by the outermost catch, so the command never reports a failure to its caller.
        /// </summary>
        private void OnDeleteFunctionInvoked(object sender, EventArgs e)
        {
            // Throws when not on the UI thread; every DTE object used below is touched only after
            // this check passes.
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(114042));
            try
            {
                // Documents outside a project have no ProjectItem, so the null-conditional access
                // on the FileCodeModel line turns that case into the same early return as the
                // other missing prerequisites.
                var dte = GetService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (dte == null || dte.ActiveDocument == null) return;
                var sel = dte.ActiveDocument.Selection as EnvDTE.TextSelection;
                if (sel == null) return;
                EnvDTE.FileCodeModel fileCM = dte.ActiveDocument.ProjectItem?.FileCodeModel;
                if (fileCM == null) return;

                // ActivePoint is the caret end of the selection, so a multi-line selection is
                // resolved at the caret, not at its anchor.
                EnvDTE.VirtualPoint cursorPoint = sel.ActivePoint;
                EnvDTE.CodeElement codeElement = null;
                // CodeElementFromPoint throws when no function encloses the point. The empty catch
                // leaves codeElement null, and the next line then ends the command.
                try { codeElement = fileCM.CodeElementFromPoint(cursorPoint, EnvDTE.vsCMElement.vsCMElementFunction); } catch { }
                if (codeElement == null) return;

                // finalDeclFilePath decides which document is activated at the end. It changes
                // only when a stub is removed from a companion file.
                string currentFilePath = dte.ActiveDocument.FullName;
                string finalDeclFilePath = null;

                string methodName = codeElement.Name;
                string methodFullName = codeElement.FullName;
                // These are assigned only after the stub step below, so any stub deletion has
                // already happened when the function's positions are read.
                int methodStartLine, methodEndLine;
                EnvDTE.TextPoint methodStartPoint, methodEndPoint;

                // The stub step has its own try, so a failure inside it is logged and the main
                // deletion still runs.
                try
                {
                    // The parent path is everything before the last "::". For "A::B::f" it is
                    // "A::B". A path that starts with "::" and has no other separator gives
                    // lastSep 0 and leaves the parent null.
                    string classPath = ResolveQualifiedBaseName(fileCM.CodeElements, methodFullName);
                    string parentClassPath = null;
                    if (classPath != null && classPath.Contains("::"))
                    {
                        int lastSep = classPath.LastIndexOf("::");
                        if (lastSep > 0) parentClassPath = classPath.Substring(0, lastSep);
                    }

                    EnvDTE.CodeElement parentClass = null;
                    if (!string.IsNullOrEmpty(parentClassPath))
                        parentClass = ResolveCodeElement(fileCM.CodeElements, parentClassPath);

                    // Only a class or struct parent can own the nested stub type. Any other parent
                    // kind skips the stub step.
                    if (parentClass != null &&
                        (parentClass.Kind == EnvDTE.vsCMElement.vsCMElementClass ||
                         parentClass.Kind == EnvDTE.vsCMElement.vsCMElementStruct))
                    {
                        // Check if the parent class has a _Callbacks base class
                        bool hasCallbacksBase = false;
                        try
                        {
                            // Bases is read by property name. Any exception, or a result that is
                            // not enumerable, leaves hasCallbacksBase false and skips the stub
                            // step.
                            var bases = GetPropertyValue(parentClass, "Bases") as System.Collections.IEnumerable;
                            if (bases != null)
                                foreach (EnvDTE.CodeElement baseElem in bases)
                                    if (baseElem.Name != null && baseElem.Name.EndsWith("_Callbacks"))
                                    { hasCallbacksBase = true; break; }
                        }
                        catch { }

                        if (hasCallbacksBase)
                        {
                            // The default nested type name is the method name up to its second
                            // underscore. For "Do_Work_Now" it is "Do_Work". A name with fewer
                            // than two underscores skips the stub step.
                            int firstUnder = methodName.IndexOf('_');
                            if (firstUnder >= 0)
                            {
                                int secondUnder = methodName.IndexOf('_', firstUnder + 1);
                                if (secondUnder > firstUnder)
                                {
                                    string nestedName = methodName.Substring(0, secondUnder);
                                    EnvDTE.CodeElement nestedClass = null;
                                    // This first pass may replace the default name. When a nested
                                    // class or struct has a non-empty suffix from GetChildSuffix,
                                    // and the method name starts with table string 294 + suffix +
                                    // table string 294, the name becomes table string 294 +
                                    // suffix. The first matching child wins.
                                    foreach (EnvDTE.CodeElement child in parentClass.Children)
                                    {
                                        if (child.Kind == EnvDTE.vsCMElement.vsCMElementClass ||
                                            child.Kind == EnvDTE.vsCMElement.vsCMElementStruct)
                                        {
                                            string childSfx = GetChildSuffix(child);
                                            if (!string.IsNullOrEmpty(childSfx) &&
                                                methodName.StartsWith(StringTable.StringTable.Lookup(294) + childSfx + StringTable.StringTable.Lookup(294), StringComparison.Ordinal))
                                            {
                                                nestedName = StringTable.StringTable.Lookup(294) + childSfx;
                                                break;
                                            }
                                        }
                                    }
                                    // This second pass picks the nested class or struct whose
                                    // Name, or whose table-string-294-prefixed suffix, equals
                                    // nestedName. The first match wins, and no match skips the
                                    // stub step.
                                    foreach (EnvDTE.CodeElement child in parentClass.Children)
                                    {
                                        if (child.Kind == EnvDTE.vsCMElement.vsCMElementClass ||
                                            child.Kind == EnvDTE.vsCMElement.vsCMElementStruct)
                                        {
                                            if (child.Name == nestedName || StringTable.StringTable.Lookup(294) + GetChildSuffix(child) == nestedName)
                                            {
                                                nestedClass = child;
                                                break;
                                            }
                                        }
                                    }

                                    if (nestedClass != null)
                                    {
                                        EnvDTE.CodeElement stubFunction = null;
                                        // The stub is the first function in the nested type whose
                                        // body text contains the method name. This is a substring
                                        // test, so a longer name that contains it also matches.
                                        // Members whose body points throw are skipped.
                                        foreach (EnvDTE.CodeElement member in nestedClass.Children)
                                        {
                                            if (member.Kind == EnvDTE.vsCMElement.vsCMElementFunction)
                                            {
                                                try
                                                {
                                                    EnvDTE.TextPoint bodyStart = member.GetStartPoint(EnvDTE.vsCMPart.vsCMPartBody);
                                                    EnvDTE.TextPoint bodyEnd = member.GetEndPoint(EnvDTE.vsCMPart.vsCMPartBody);
                                                    if (bodyStart.CreateEditPoint().GetText(bodyEnd).Contains(methodName))
                                                    {
                                                        stubFunction = member;
                                                        break;
                                                    }
                                                }
                                                catch { }
                                            }
                                        }

                                        if (stubFunction != null)
                                        {
                                            // The prompt text joins table strings with the nested
                                            // type name and the stub's name.
                                            System.Windows.MessageBoxResult answer = System.Windows.MessageBox.Show(
                                                StringTable.StringTable.Lookup(114098) + nestedName + StringTable.StringTable.Lookup(114118) + stubFunction.Name + StringTable.StringTable.Lookup(114152),
                                                StringTable.StringTable.Lookup(114158),
                                                System.Windows.MessageBoxButton.YesNoCancel,
                                                System.Windows.MessageBoxImage.Question);
                                            // Cancel ends the whole command, so nothing at all is
                                            // deleted. No skips only the stub deletion and
                                            // continues with the main one.
                                            if (answer == System.Windows.MessageBoxResult.Cancel)
                                            {
                                                Trace.WriteLine(StringTable.StringTable.Lookup(114184));
                                                return;
                                            }
                                            if (answer == System.Windows.MessageBoxResult.Yes)
                                            {
                                                try
                                                {
                                                    // The stub is removed as whole lines including its
                                                    // attributes. A failure here is logged, and the main
                                                    // deletion still proceeds.
                                                    int stubStart = stubFunction.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                                                    int stubEnd = stubFunction.GetEndPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                                                    DeleteLines(dte, stubStart, stubEnd);
                                                    Trace.WriteLine(StringTable.StringTable.Lookup(114248) + stubFunction.Name);
                                                }
                                                catch (Exception ex)
                                                {
                                                    Trace.WriteLine(StringTable.StringTable.Lookup(114304) + ex.Message);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(StringTable.StringTable.Lookup(114362) + ex.Message);
                }

                // WholeWithAttributes spans the attributes through the closing line, so deleting
                // methodStartLine..methodEndLine removes the entire block.
                methodStartLine = codeElement.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                methodEndLine = codeElement.GetEndPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                methodStartPoint = codeElement.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes);
                methodEndPoint = codeElement.GetEndPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes);

                // These defaults send the caret to the function's start in the current file and
                // leave nothing for the final re-check. Later branches overwrite them.
                finalDeclFilePath = currentFilePath;
                int targetLine = methodStartLine;
                string pendingDeclaration = null;
                string expectedLineText = null;

                bool isDefinition = false;
                try
                {
                    // The element counts as a definition when its text contains table string 43130
                    // and contains neither 43190 nor 114420. If the text cannot be read, the
                    // element is treated as a declaration.
                    if (dte.ActiveDocument.Object("TextDocument") is EnvDTE.TextDocument)
                    {
                        string methodText = methodStartPoint.CreateEditPoint().GetText(methodEndPoint);
                        isDefinition = methodText.Contains(StringTable.StringTable.Lookup(43130)) &&
                                       !methodText.Contains(StringTable.StringTable.Lookup(43190)) &&
                                       !methodText.Contains(StringTable.StringTable.Lookup(114420));
                        // Math.Min caps the logged excerpt at 100 characters and keeps Substring
                        // in range for shorter text.
                        Trace.WriteLine(StringTable.StringTable.Lookup(114438) + methodText.Substring(0, Math.Min(100, methodText.Length)) + StringTable.StringTable.Lookup(114484));
                    }
                }
                catch
                {
                    isDefinition = false;
                }

                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(114494), methodFullName, methodStartLine, methodEndLine, isDefinition));

                // If the element looks like a definition but the caret line holds the method name
                // and a ";" without table string 43130, the caret sits on a separate declaration.
                // The code then switches to the declaration path with that line as declLine, while
                // the definition block keeps the element's own range.
                int cursorLine = sel.ActivePoint.Line;
                bool cursorOnDeclaration = false;
                if (isDefinition)
                {
                    try
                    {
                        var cursorDoc = dte.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument;
                        if (cursorDoc != null)
                        {
                            EnvDTE.EditPoint cursorEdit = cursorDoc.StartPoint.CreateEditPoint();
                            cursorEdit.MoveToLineAndOffset(cursorLine, 1);
                            // GetLines takes an exclusive end, so (n, n + 1) returns line n alone.
                            string cursorText = cursorEdit.GetLines(cursorLine, cursorLine + 1).Trim();
                            if (cursorText.Contains(methodName) && cursorText.Contains(";") && !cursorText.Contains(StringTable.StringTable.Lookup(43130)))
                            {
                                Trace.WriteLine(StringTable.StringTable.Lookup(114586) + cursorText + StringTable.StringTable.Lookup(114640));
                                isDefinition = false;
                                methodStartLine = cursorLine;
                                cursorOnDeclaration = true;
                            }
                        }
                    }
                    catch { }
                }

                // Builds a statement from the element's prototype. "int Foo::Bar(int x) {" keeps
                // "int " before the "::", giving "int Bar(int x) {". It is cut at "{" to "int
                // Bar(int x)" and ends as "int Bar(int x);". If the prototype is null, the first
                // IndexOf throws and declaration stays null.
                string declaration = null;
                try
                {
                    declaration = GetPropertyValue(codeElement, StringTable.StringTable.Lookup(43096)) as string;
                    int sepIdx = declaration.IndexOf("::");
                    if (sepIdx > 0 && declaration.IndexOf('(') > sepIdx)
                    {
                        string ret = declaration.Substring(0, sepIdx);
                        int spIdx = ret.LastIndexOf(' ');
                        // With no space before the "::", the return part is empty. "Foo::Foo()"
                        // becomes "Foo();".
                        string retOnly = spIdx >= 0 ? ret.Substring(0, spIdx + 1) : "";
                        string paramsOnly = declaration.Substring(sepIdx + 2);
                        declaration = retOnly + paramsOnly;
                    }
                    int braceIdx = declaration.IndexOf('{');
                    if (braceIdx > 0) declaration = declaration.Substring(0, braceIdx).Trim();
                    if (!declaration.EndsWith(";")) declaration += ";";
                }
                catch { }

                if (!isDefinition)
                {
                    // Declaration path: the declaration line is methodStartLine, which may be the
                    // caret line set above.
                    Trace.WriteLine(StringTable.StringTable.Lookup(114688));
                    int declLine = methodStartLine;
                    finalDeclFilePath = currentFilePath;
                    targetLine = declLine;
                    pendingDeclaration = declaration;
                    // The declaration's text is captured before any edit, so the final re-check
                    // can compare it with what then sits at targetLine.
                    try
                    {
                        var declDoc = dte.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument;
                        if (declDoc != null)
                        {
                            EnvDTE.EditPoint declEdit = declDoc.StartPoint.CreateEditPoint();
                            declEdit.MoveToLineAndOffset(declLine, 1);
                            expectedLineText = declEdit.GetLines(declLine, declLine + 1);
                            Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(114746), declLine, expectedLineText.Trim()));
                        }
                    }
                    catch { }

                    try
                    {
                        string signature = GetMethodSignature(codeElement);
                        Trace.WriteLine(StringTable.StringTable.Lookup(114808) + signature);
                        if (cursorOnDeclaration)
                        {
                            int bodyLine = methodStartPoint.Line;
                            Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(114860), bodyLine, methodEndPoint.Line));
                            if (bodyLine > declLine)
                            {
                                DeleteLines(dte, methodStartPoint.Line, methodEndPoint.Line);
                                Trace.WriteLine(StringTable.StringTable.Lookup(114970));
                                RemoveStatement(dte, declLine, declaration);
                                Trace.WriteLine(StringTable.StringTable.Lookup(115050));
                            }
                            else
                            {
                                RemoveStatement(dte, declLine, declaration);
                                Trace.WriteLine(StringTable.StringTable.Lookup(115050));
                                DeleteLines(dte, methodStartPoint.Line, methodEndPoint.Line);
                                Trace.WriteLine(StringTable.StringTable.Lookup(114970));
                            }
                        }
                        else
                        {
                            // First search: a definition in this file's code model, matched on
                            // name, signature, declaration line and full name.
                            EnvDTE.CodeElement definition = FindCodeElement(fileCM, methodName, signature, declLine, methodFullName);
                            if (definition != null)
                            {
                                int definitionLine = definition.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115130), definitionLine));
                                EnvDTE.TextPoint definitionStart = definition.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes);
                                EnvDTE.TextPoint definitionEnd = definition.GetEndPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes);
                                if (definitionLine > declLine)
                                {
                                    DeleteLines(dte, definitionStart.Line, definitionEnd.Line);
                                    Trace.WriteLine(StringTable.StringTable.Lookup(115186));
                                    RemoveStatement(dte, declLine, declaration);
                                    Trace.WriteLine(StringTable.StringTable.Lookup(115230));
                                }
                                else
                                {
                                    RemoveStatement(dte, declLine, declaration);
                                    Trace.WriteLine(StringTable.StringTable.Lookup(115230));
                                    DeleteLines(dte, definitionStart.Line, definitionEnd.Line);
                                    Trace.WriteLine(StringTable.StringTable.Lookup(115186));
                                }
                            }
                            else
                            {
                                // Fallback: candidates come from the current file (given declLine)
                                // and from a companion file if one is found (given -1). The user
                                // picks one, and a null pick means nothing is deleted.
                                Trace.WriteLine(StringTable.StringTable.Lookup(115274));
                                var candidates = new List<IDefinitionLocation>();
                                candidates.AddRange(FindCandidates(dte, currentFilePath, methodName, signature, declLine));
                                string companionFile = FindCompanionFile(currentFilePath);
                                if (companionFile != null)
                                    candidates.AddRange(FindCandidates(dte, companionFile, methodName, signature, -1));
                                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115350), candidates.Count));

                                IDefinitionLocation chosenDef = ShowCandidatePicker(candidates);
                                if (chosenDef != null)
                                {
                                    // StartLine is the first line and EndLine the last line of
                                    // the chosen block.
                                    Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115418), chosenDef.FilePath, chosenDef.StartLine, chosenDef.EndLine));
                                    // Paths are compared case-insensitively. In the same file, the
                                    // same further-down-first order protects line numbers.
                                    if (string.Equals(chosenDef.FilePath, currentFilePath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (chosenDef.StartLine > declLine)
                                        {
                                            DeleteLines(dte, chosenDef.StartLine, chosenDef.EndLine);
                                            Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115490), chosenDef.StartLine, chosenDef.EndLine));
                                            RemoveStatement(dte, declLine, declaration);
                                            Trace.WriteLine(StringTable.StringTable.Lookup(115230));
                                        }
                                        else
                                        {
                                            RemoveStatement(dte, declLine, declaration);
                                            Trace.WriteLine(StringTable.StringTable.Lookup(115230));
                                            DeleteLines(dte, chosenDef.StartLine, chosenDef.EndLine);
                                            Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115490), chosenDef.StartLine, chosenDef.EndLine));
                                        }
                                    }
                                    else
                                    {
                                        // The chosen file is activated, or opened with a table
                                        // view kind, before DeleteLines. The current file is
                                        // reactivated before RemoveStatement. Neither helper
                                        // receives a document, only dte and line numbers. Because
                                        // the blocks are in different files, their relative order
                                        // does not affect line numbers.
                                        var docToUse = System.Linq.Enumerable.FirstOrDefault(
                                            System.Linq.Enumerable.Cast<EnvDTE.Document>(dte.Documents),
                                            d => string.Equals(d.FullName, chosenDef.FilePath, StringComparison.OrdinalIgnoreCase));
                                        if (docToUse != null) docToUse.Activate();
                                        else dte.ItemOperations.OpenFile(chosenDef.FilePath, StringTable.StringTable.Lookup(108918));

                                        DeleteLines(dte, chosenDef.StartLine, chosenDef.EndLine);
                                        Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115550), chosenDef.StartLine, chosenDef.EndLine));

                                        var currentDoc = System.Linq.Enumerable.FirstOrDefault(
                                            System.Linq.Enumerable.Cast<EnvDTE.Document>(dte.Documents),
                                            d => string.Equals(d.FullName, currentFilePath, StringComparison.OrdinalIgnoreCase));
                                        if (currentDoc != null) currentDoc.Activate();

                                        RemoveStatement(dte, declLine, declaration);
                                        Trace.WriteLine(StringTable.StringTable.Lookup(115230));
                                    }
                                }
                                else
                                {
                                    Trace.WriteLine(StringTable.StringTable.Lookup(115616));
                                    // With no pick, both are cleared, so the final re-check does
                                    // not run and nothing is removed.
                                    expectedLineText = null;
                                    pendingDeclaration = null;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(StringTable.StringTable.Lookup(115670) + ex.Message);
                        // After any failure in this path, an attempt is still made to remove the
                        // declaration statement at declLine.
                        RemoveStatement(dte, declLine, declaration);
                    }
                }
                else
                {
                    Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115720), methodStartLine, methodEndLine));
                    // Definition path. A declarationLine of -1 means no separate declaration has
                    // been found yet.
                    int declarationLine = -1;
                    try
                    {
                        string prototype = GetPropertyValue(codeElement, StringTable.StringTable.Lookup(43096)) as string;
                        Trace.WriteLine(StringTable.StringTable.Lookup(115790) + prototype);
                        // If the path is null, Contains throws, the exception is logged, and
                        // declarationLine stays -1.
                        string elementPath = ResolveQualifiedBaseName(fileCM.CodeElements, methodFullName);
                        Trace.WriteLine(StringTable.StringTable.Lookup(115858) + elementPath);
                        string ownerPath = null;
                        if (elementPath.Contains("::"))
                        {
                            int ownerSep = elementPath.LastIndexOf("::");
                            if (ownerSep > 0) ownerPath = elementPath.Substring(0, ownerSep);
                        }

                        EnvDTE.CodeElement owner = null;
                        if (!string.IsNullOrEmpty(ownerPath))
                            owner = ResolveCodeElement(fileCM.CodeElements, ownerPath);

                        if (owner != null)
                        {
                            int ownerStart = owner.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                            int ownerEnd = owner.GetEndPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                            Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(115908), ownerPath, ownerStart, ownerEnd, methodStartLine));
                            // A definition lying inside its owner's line range is written in the
                            // type body, so it has no separate declaration to remove.
                            if (methodStartLine >= ownerStart && methodStartLine <= ownerEnd)
                            {
                                Trace.WriteLine(StringTable.StringTable.Lookup(115996));
                                declarationLine = -1;
                            }
                            else
                            {
                                // This builds the same statement as declaration, but cuts at "{"
                                // before stripping the qualifier. It is the text FindLineIndex
                                // searches for.
                                string lookupDecl = prototype;
                                int lookupBrace = lookupDecl.IndexOf('{');
                                if (lookupBrace > 0) lookupDecl = lookupDecl.Substring(0, lookupBrace).Trim();
                                int lookupSep = lookupDecl.IndexOf("::");
                                if (lookupSep > 0 && lookupDecl.IndexOf('(') > lookupSep)
                                {
                                    string ret = lookupDecl.Substring(0, lookupSep);
                                    int spIdx = ret.LastIndexOf(' ');
                                    string retOnly = spIdx >= 0 ? ret.Substring(0, spIdx + 1) : "";
                                    string paramsOnly = lookupDecl.Substring(lookupSep + 2);
                                    lookupDecl = retOnly + paramsOnly;
                                }
                                if (!lookupDecl.EndsWith(";")) lookupDecl += ";";
                                Trace.WriteLine(StringTable.StringTable.Lookup(116052) + lookupDecl);
                                declarationLine = FindLineIndex(dte, fileCM, elementPath, lookupDecl, methodStartLine);
                            }
                        }
                        else
                        {
                            Trace.WriteLine(StringTable.StringTable.Lookup(116096) + ownerPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(StringTable.StringTable.Lookup(116142) + ex.Message);
                    }

                    // Second search through the code model. A hit on methodStartLine is the
                    // definition itself and is ignored.
                    if (declarationLine <= 0)
                    {
                        string signature = GetMethodSignature(codeElement);
                        EnvDTE.CodeElement declElement = FindMethodInFile(fileCM, methodFullName, methodName, signature, methodStartLine);
                        if (declElement != null)
                        {
                            int declElementLine = declElement.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes).Line;
                            if (declElementLine != methodStartLine)
                            {
                                declarationLine = declElementLine;
                                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(116222), declarationLine));
                            }
                        }
                    }

                    // The same rule applies: the statement is removed first when it lies below the
                    // definition, and the definition first when it lies below the statement.
                    if (declarationLine > 0 && declarationLine != methodStartLine)
                    {
                        Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(116296), declarationLine, methodStartLine, methodEndLine));
                        finalDeclFilePath = currentFilePath;
                        targetLine = declarationLine;
                        pendingDeclaration = declaration;
                        try
                        {
                            var declDoc = dte.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument;
                            if (declDoc != null)
                            {
                                EnvDTE.EditPoint declEdit = declDoc.StartPoint.CreateEditPoint();
                                declEdit.MoveToLineAndOffset(declarationLine, 1);
                                expectedLineText = declEdit.GetLines(declarationLine, declarationLine + 1);
                                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(114746), declarationLine, expectedLineText.Trim()));
                            }
                        }
                        catch { }

                        if (declarationLine > methodStartLine)
                        {
                            RemoveStatement(dte, declarationLine, declaration);
                            DeleteLines(dte, methodStartPoint.Line, methodEndPoint.Line);
                        }
                        else
                        {
                            DeleteLines(dte, methodStartPoint.Line, methodEndPoint.Line);
                            RemoveStatement(dte, declarationLine, declaration);
                        }
                        Trace.WriteLine(StringTable.StringTable.Lookup(116378));
                    }
                    else
                    {
                        // No declaration in this file: a stub for the function is looked for in
                        // the companion file. A positive line number from RemoveStubMethod means
                        // it was removed.
                        Trace.WriteLine(StringTable.StringTable.Lookup(116428));
                        string companionFile = FindCompanionFile(currentFilePath);
                        bool removedInCompanion = false;
                        if (companionFile != null)
                        {
                            string signature = GetMethodSignature(codeElement);
                            int stubLine = RemoveStubMethod(dte, companionFile, methodFullName, methodName, signature, codeElement);
                            removedInCompanion = stubLine > 0;
                            if (removedInCompanion)
                            {
                                // After a companion removal, the caret goes to the stub's former
                                // line in that file, and there is nothing to re-check.
                                finalDeclFilePath = companionFile;
                                targetLine = stubLine;
                                pendingDeclaration = null;
                            }
                        }

                        // The current file is reactivated so that the definition's lines are
                        // deleted there and not in the companion file.
                        var currentDoc = System.Linq.Enumerable.FirstOrDefault(
                            System.Linq.Enumerable.Cast<EnvDTE.Document>(dte.Documents),
                            d => string.Equals(d.FullName, currentFilePath, StringComparison.OrdinalIgnoreCase));
                        if (currentDoc != null) currentDoc.Activate();

                        DeleteLines(dte, methodStartPoint.Line, methodEndPoint.Line);
                        if (removedInCompanion)
                            Trace.WriteLine(StringTable.StringTable.Lookup(116494));
                        else
                            Trace.WriteLine(StringTable.StringTable.Lookup(116562));

                        if (!removedInCompanion)
                        {
                            finalDeclFilePath = currentFilePath;
                            targetLine = methodStartLine;
                            pendingDeclaration = null;
                        }
                    }
                }

                try
                {
                    var finalDoc = System.Linq.Enumerable.FirstOrDefault(
                        System.Linq.Enumerable.Cast<EnvDTE.Document>(dte.Documents),
                        d => string.Equals(d.FullName, finalDeclFilePath, StringComparison.OrdinalIgnoreCase));
                    // A document that is already open is activated. Otherwise it is opened only if
                    // it differs from the current file (exact string compare).
                    if (finalDoc != null) finalDoc.Activate();
                    else if (finalDeclFilePath != currentFilePath)
                        dte.ItemOperations.OpenFile(finalDeclFilePath, StringTable.StringTable.Lookup(108918));

                    var finalSel = dte.ActiveDocument?.Selection as EnvDTE.TextSelection;
                    if (finalSel != null)
                    {
                        int? lastLine = (dte.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument)?.EndPoint?.Line;
                        int maxLine = lastLine ?? targetLine;
                        int moveLine = Math.Min(targetLine, maxLine);
                        if (moveLine < 1) moveLine = 1;
                        finalSel.MoveToLineAndOffset(moveLine, 1, false);
                        Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(116630), finalDeclFilePath, moveLine));
                    }

                    // Runs only when a declaration statement and its pre-edit line text were both
                    // recorded. It is skipped after a companion removal or an empty pick.
                    if (!string.IsNullOrEmpty(pendingDeclaration) && !string.IsNullOrEmpty(expectedLineText) && dte.ActiveDocument != null)
                    {
                        try
                        {
                            var checkDoc = dte.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument;
                            if (checkDoc != null)
                            {
                                // The line is clamped the same way as the caret line before it is
                                // read.
                                int checkLine = targetLine;
                                int lastDocLine = checkDoc.EndPoint.Line;
                                if (checkLine > lastDocLine) checkLine = lastDocLine;
                                if (checkLine < 1) checkLine = 1;
                                EnvDTE.EditPoint checkEdit = checkDoc.StartPoint.CreateEditPoint();
                                checkEdit.MoveToLineAndOffset(checkLine, 1);
                                string currentLineText = checkEdit.GetLines(checkLine, checkLine + 1);
                                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(116702), checkLine, currentLineText.Trim(), expectedLineText.Trim()));
                                // Exact comparison of the untrimmed text. Only when the line at
                                // the target still equals the text captured before the edits is
                                // RemoveStatement called again there.
                                if (currentLineText == expectedLineText)
                                {
                                    Trace.WriteLine(StringTable.StringTable.Lookup(116790));
                                    RemoveStatement(dte, checkLine, pendingDeclaration);
                                }
                                else
                                {
                                    Trace.WriteLine(StringTable.StringTable.Lookup(116844));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(StringTable.StringTable.Lookup(116892) + ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in activation, caret movement or the re-check are logged. Edits
                    // made earlier remain in place.
                    Trace.WriteLine(StringTable.StringTable.Lookup(116950) + ex.Message);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
