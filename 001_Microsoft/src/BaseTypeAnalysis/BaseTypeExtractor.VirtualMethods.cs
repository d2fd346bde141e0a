/*
 * Gathers the virtual, override and pure-virtual methods of a Visual Studio code-model element and
 * finds a class or struct by name in a file, a project or a whole solution. CollectMethods walks
 * one element's children and reads member properties through GetDynamicMember, which keeps one
 * late-bound call site per member name in a shared dictionary. It builds a CodeMember for each
 * accepted method and appends it to the caller's list, which also serves as the duplicate check.
 * The Find methods search depth-first and return the first class or struct whose name matches
 * exactly. Code-model errors are caught and the element concerned is skipped.
 */
namespace BaseTypeAnalysis
{
    internal static partial class BaseTypeExtractor
    {
        /// <summary>
        /// Cache of late-bound getters keyed by member name, shared by every GetDynamicMember call
        /// so each name is bound only once.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>>> memberSites =
            new System.Collections.Generic.Dictionary<string, System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>>>();

        /// <summary>Reads a member, whose name is only known at run time, through late binding.</summary>
        private static dynamic GetDynamicMember(object target, string memberName)
        {
            // Looked up first so that repeated reads of the same member name reuse one site and
            // its cached binding rules.
            System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>> site;
            if (!memberSites.TryGetValue(memberName, out site))
            {
                // The binder is given this class as its access context and a single argument
                // description for the receiver, which matches the Func<CallSite, object, object>
                // delegate shape.
                site = System.Runtime.CompilerServices.CallSite<System.Func<System.Runtime.CompilerServices.CallSite, object, object>>.Create(
                    Microsoft.CSharp.RuntimeBinder.Binder.GetMember(Microsoft.CSharp.RuntimeBinder.CSharpBinderFlags.None, memberName, typeof(BaseTypeExtractor),
                        new Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo[] { Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfo.Create(Microsoft.CSharp.RuntimeBinder.CSharpArgumentInfoFlags.None, null) }));
                // Stored under the name so the next read of that member skips creating a site.
                memberSites[memberName] = site;
            }
            // The result is typed as dynamic, so a caller that assigns it to string or bool causes
            // a run-time conversion; a missing member or a failed conversion throws, and every
            // caller here catches that.
            return site.Target(site, target);
        }

        /// <summary>
        /// Walks the children of a code element and collects its virtual, override and
        /// pure-virtual methods as candidates, skipping duplicate keys.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CollectMethods(EnvDTE.CodeElement element, string baseName, System.Collections.Generic.List<BaseTypeExtractor.CodeMember> results, System.Collections.Generic.HashSet<string> declaredKeys)
        {
            // The code model must be used on the main thread; this throws when called from any
            // other thread.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(103800));
            EnvDTE.CodeElements children = null;
            // Children is tried first; if it throws or is null, Members is tried, but only when
            // the element is a CodeClass.
            try { children = element.Children; } catch { }
            if (children == null) { try { EnvDTE.CodeClass codeClass = element as EnvDTE.CodeClass; if (codeClass != null) children = codeClass.Members; } catch { } }
            // With neither collection available nothing is added to results.
            if (children == null) return;

            // Each member runs in its own try block, so one member that fails is skipped and the
            // walk carries on.
            foreach (EnvDTE.CodeElement member in children)
            {
                try
                {
                    BaseTypeExtractor.MatchCandidate candidate = new BaseTypeExtractor.MatchCandidate();

                    // Only function elements are considered; fields, properties and nested types
                    // are passed over here.
                    if (member.Kind != EnvDTE.vsCMElement.vsCMElementFunction) continue;
                    bool isVirtual = false;
                    bool isPureVirtual = false;
                    // Defaults matter: if the read on the next lines throws, the return type stays
                    // empty and the flags stay false.
                    string declaration = null; string returnType = ""; bool isOverride = false; string sourceText = null;
                    try
                    {
                        object memberObject = member;
                        // Throwing here skips the virtual, abstract and return-type reads that
                        // follow, because they share this outer try block.
                        declaration = GetDynamicMember(memberObject, StringTable.StringTable.Lookup(43096));
                        try { isVirtual = GetDynamicMember(memberObject, StringTable.StringTable.Lookup(103868)); } catch { }
                        // An abstract member counts as both pure virtual and virtual, whatever the
                        // virtual read returned.
                        try { bool isAbstract = GetDynamicMember(memberObject, StringTable.StringTable.Lookup(103890)); if (isAbstract) { isPureVirtual = true; isVirtual = true; } } catch { }
                        try { returnType = GetDynamicMember(memberObject, StringTable.StringTable.Lookup(103920)); } catch { }
                    }
                    catch { }

                    // Second test: the declaration text, with leading whitespace trimmed, starts
                    // with the looked-up prefix.
                    if (!isVirtual && declaration != null && declaration.TrimStart().StartsWith(StringTable.StringTable.Lookup(44608), System.StringComparison.Ordinal))
                        isVirtual = true;

                    // Fallback: scan the source text of the whole declaration
                    if (!isVirtual) { try { EnvDTE.TextPoint start = member.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes); EnvDTE.TextPoint end = member.GetEndPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes); sourceText = start.CreateEditPoint().GetText(end); if (sourceText.TrimStart().StartsWith(StringTable.StringTable.Lookup(44608), System.StringComparison.Ordinal)) isVirtual = true; } catch { } }

                    // Specifiers after the closing parenthesis mark override / pure virtual
                    string text = declaration ?? sourceText ?? "";
                    // The last closing parenthesis is used, so any parentheses inside parameter
                    // types or default values are passed over; for "f(int a) S" the specifiers are
                    // "S".
                    int closeParen = text.LastIndexOf(')');
                    if (closeParen >= 0)
                    {
                        // Everything after the parenthesis, trimmed, is read as trailing
                        // specifiers; text with no parenthesis yields no override or pure-virtual
                        // flag here.
                        string specifiers = text.Substring(closeParen + 1).Trim();
                        if (specifiers.StartsWith(StringTable.StringTable.Lookup(95910), System.StringComparison.Ordinal)) isOverride = true;
                        if (!isPureVirtual)
                        {
                            // The pattern test is skipped when the abstract read already set pure
                            // virtual.
                            if (System.Text.RegularExpressions.Regex.IsMatch(specifiers, StringTable.StringTable.Lookup(98804))) isPureVirtual = true;
                        }
                    }

                    // Logs the member name, its virtual flag and at most the first 80 characters
                    // of the declaration.
                    System.Diagnostics.Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(103944), member.Name, isVirtual, (declaration ?? StringTable.StringTable.Lookup(99484)).Substring(0, System.Math.Min(80, (declaration ?? "").Length))));
                    // Non-virtual members stop here, after being logged but before any key or
                    // signature is built.
                    if (!isVirtual) continue;

                    // The match key is what both the declared-key lookup and the duplicate check
                    // rely on.
                    candidate.matchKey = GetFunctionSignature(member);
                    // A key missing from declaredKeys does not filter the member out; the result is
                    // only stored on it.
                    bool isDeclared = declaredKeys.Contains(candidate.matchKey);

                    // Skips the member when the candidate's predicate holds for any member already
                    // in results, including ones added earlier in this same walk.
                    if (System.Linq.Enumerable.Any(results, new System.Func<BaseTypeExtractor.CodeMember, bool>(candidate.MatchesKeyValue))) continue;

                    string parameters = "";
                    // Each parameter becomes its type text, a separator and its name, plus a
                    // second separator and the default value when one is read; a parameter that
                    // throws adds a placeholder so the count stays right, and the texts are joined
                    // with the looked-up delimiter. Any other failure leaves the parameter list
                    // empty.
                    try { EnvDTE.CodeFunction function = member as EnvDTE.CodeFunction; if (function != null) { System.Collections.Generic.List<string> parameterTexts = new System.Collections.Generic.List<string>(); foreach (EnvDTE.CodeParameter parameter in function.Parameters) { try { string typeName = parameter.Type.AsString; string parameterName = parameter.Name; string defaultValue = ""; try { defaultValue = GetDynamicMember(parameter, StringTable.StringTable.Lookup(104064)); } catch { } string parameterText = typeName + StringTable.StringTable.Lookup(42818) + parameterName; if (!string.IsNullOrEmpty(defaultValue)) parameterText += StringTable.StringTable.Lookup(104092) + defaultValue; parameterTexts.Add(parameterText); } catch { parameterTexts.Add(StringTable.StringTable.Lookup(520)); } } parameters = string.Join(StringTable.StringTable.Lookup(102262), parameterTexts); } } catch { }

                    // Built from the values gathered above, so an empty return type or parameter
                    // list carries into the displayed signature.
                    string signature = BuildSignature(returnType, member.Name, parameters, isOverride, isPureVirtual);
                    string comment = GetLeadingComment(member);

                    // Every value read above is copied onto the record, including the raw
                    // declaration, which may be null.
                    BaseTypeExtractor.CodeMember codeMember = new BaseTypeExtractor.CodeMember();
                    codeMember.SetDeclaringBase(baseName);
                    codeMember.SetName(member.Name);
                    codeMember.SetReturnType(returnType);
                    codeMember.Parameters = parameters;
                    codeMember.SetDisplaySignature(signature);
                    codeMember.DeclarationText = declaration;
                    codeMember.SetIsOverride(isOverride);
                    codeMember.IsPureVirtual = isPureVirtual;
                    codeMember.SetIsAlreadyDeclared(isDeclared);
                    codeMember.SetMatchKey(candidate.matchKey);
                    codeMember.SetComment(comment);
                    // Adding here makes the member visible to the duplicate check for the rest of
                    // the walk.
                    results.Add(codeMember);
                    // Logs the display signature together with whether its key was already
                    // declared.
                    System.Diagnostics.Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(104102), signature, isDeclared));
                }
                catch { }
            }
        }

        /// <summary>Builds a display signature from return type, name and parameters, followed by the override and pure-virtual suffixes.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string BuildSignature(string returnType, string name, string parameters, bool isOverride, bool isPureVirtual)
        {
            // Parts are appended in a fixed order: return type, name, parameter list, then
            // suffixes.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // An empty return type is left out together with its separator, so the signature then
            // begins with the name.
            if (!string.IsNullOrEmpty(returnType)) builder.Append(returnType).Append(StringTable.StringTable.Lookup(42818));
            // The parameter text is placed between two looked-up delimiters exactly as given, even
            // when empty.
            builder.Append(name).Append(StringTable.StringTable.Lookup(44522)).Append(parameters).Append(StringTable.StringTable.Lookup(2302));
            // The override suffix always comes before the pure-virtual suffix when both flags are
            // set.
            if (isOverride) builder.Append(StringTable.StringTable.Lookup(98836));
            if (isPureVirtual) builder.Append(StringTable.StringTable.Lookup(98852));
            return builder.ToString();
        }

        /// <summary>Finds a class or struct named <paramref name="name"/> in a file's code model.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static EnvDTE.CodeElement FindCodeElement(EnvDTE.FileCodeModel codeModel, string name)
        {
            // Called off the main thread this throws before the null check runs.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(104180));
            // A file without a code model gives null rather than throwing.
            if (codeModel == null) return null;
            return FindElementByName(codeModel.CodeElements, name);
        }

        /// <summary>Recursively walks an EnvDTE.CodeElements tree looking for a class/struct with the given name, descending into namespaces and into the children of classes and structs.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static EnvDTE.CodeElement FindElementByName(EnvDTE.CodeElements elements, string name)
        {
            // The recursion below calls this method again, so each level checks the thread.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(104224));
            // A null collection, for example from a namespace without members, ends that branch
            // with no match.
            if (elements == null) return null;
            // Elements are tried in collection order, and the first match found depth-first is
            // returned.
            foreach (EnvDTE.CodeElement element in elements)
            {
                try
                {
                    // 1) Exact name match on a class/struct
                    if (element.Kind == EnvDTE.vsCMElement.vsCMElementClass || element.Kind == EnvDTE.vsCMElement.vsCMElementStruct)
                    {
                        // The comparison is ordinal, so case must match exactly and a class
                        // matching here is returned before its own children are searched.
                        if (string.Equals(element.Name, name, System.StringComparison.Ordinal)) return element;
                    }
                    // 2) Namespace - recurse through its members
                    if (element.Kind == EnvDTE.vsCMElement.vsCMElementNamespace)
                    {
                        // Namespaces are searched through Members; an element that does not cast
                        // is skipped.
                        EnvDTE.CodeNamespace codeNamespace = element as EnvDTE.CodeNamespace;
                        if (codeNamespace != null) { EnvDTE.CodeElement found = FindElementByName(codeNamespace.Members, name); if (found != null) return found; }
                    }
                    // 3) Recurse into the element's Children when possible
                    if (element.Kind == EnvDTE.vsCMElement.vsCMElementClass || element.Kind == EnvDTE.vsCMElement.vsCMElementStruct)
                    {
                        // Children of classes and structs are searched so that nested types can be
                        // found as well.
                        EnvDTE.CodeElements nested = null;
                        try { nested = element.Children; } catch { }
                        // A nested match is returned at once, ahead of any later sibling elements.
                        if (nested != null) { EnvDTE.CodeElement nestedMatch = FindElementByName(nested, name); if (nestedMatch != null) return nestedMatch; }
                    }
                }
                catch { }
            }
            // Reached when no element at this level or below matches, or when every element threw.
            return null;
        }

        /// <summary>Iterates all projects in the solution looking for a class/struct named <paramref name="name"/>.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static EnvDTE.CodeElement FindInSolution(EnvDTE.DTE dte, string name)
        {
            // Each project search below runs on the main thread as well.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(104264));
            try
            {
                // Without an open solution the search logs nothing and returns null.
                if (dte.Solution != null)
                {
                    // Counts the projects visited, for the log line written after a search that
                    // finds nothing.
                    int projectCount = 0;
                    foreach (EnvDTE.Project project in dte.Solution.Projects)
                    {
                        projectCount++;
                        try
                        {
                            // Logs each project's name and kind before it is searched.
                            System.Diagnostics.Trace.WriteLine(StringTable.StringTable.Lookup(104306) + project.Name + StringTable.StringTable.Lookup(104358) + project.Kind + StringTable.StringTable.Lookup(2302));
                            // The first project that yields a match ends the search; later
                            // projects are not visited.
                            EnvDTE.CodeElement found = FindInProject(project, name);
                            if (found != null) { System.Diagnostics.Trace.WriteLine(StringTable.StringTable.Lookup(104376) + project.Name + StringTable.StringTable.Lookup(104424) + name); return found; }
                        }
                        catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(StringTable.StringTable.Lookup(104442) + ex.Message); }
                    }
                    // Only reached when no project matched, so the count equals every project in
                    // the solution.
                    System.Diagnostics.Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(104498), projectCount, name));
                }
            }
            catch (System.Exception ex) { System.Diagnostics.Trace.WriteLine(StringTable.StringTable.Lookup(104580) + ex.Message); }
            // Null after a failed search or an exception on the solution itself.
            return null;
        }

        /// <summary>Walks a single project's items, descending into the sub-projects of container projects, looking for a matching class definition.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static EnvDTE.CodeElement FindInProject(EnvDTE.Project project, string name)
        {
            // Guards this level before the sub-project recursion below.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(104650));
            if (project == null) return null;
            try
            {
                // Projects of the looked-up kind are searched only through the sub-projects of
                // their items and never through their items directly.
                if (project.Kind == StringTable.StringTable.Lookup(104690))
                {
                    if (project.ProjectItems != null)
                    {
                        foreach (EnvDTE.ProjectItem item in project.ProjectItems)
                        {
                            // A sub-project that throws is skipped without ending the loop over
                            // the container's items.
                            try { EnvDTE.Project subProject = item.SubProject; if (subProject != null) { EnvDTE.CodeElement found = FindInProject(subProject, name); if (found != null) return found; } }
                            catch { }
                        }
                    }
                    // A container with no matching sub-project ends here and does not fall through
                    // to the item search.
                    return null;
                }
                // Projects without an item collection have nothing to search.
                if (project.ProjectItems == null) return null;
                // Items are searched in order; an exception thrown by any item abandons this whole
                // project and returns null.
                foreach (EnvDTE.ProjectItem item in project.ProjectItems)
                {
                    EnvDTE.CodeElement found = FindInProjectItem(item, name);
                    if (found != null) return found;
                }
            }
            catch { }
            // Reached when no item matched or the search threw.
            return null;
        }

        /// <summary>Searches the code model of a source file item for a class/struct, then recurses into nested project items.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static EnvDTE.CodeElement FindInProjectItem(EnvDTE.ProjectItem item, string name)
        {
            // Each recursive call into nested items checks the thread again.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(104770));
            // A null item ends that branch.
            if (item == null) return null;
            try
            {
                string itemName = item.Name;
                // Only items whose names end with one of four looked-up suffixes, compared without
                // regard to case, have their code model searched.
                if (itemName != null && (itemName.EndsWith(StringTable.StringTable.Lookup(2110), System.StringComparison.OrdinalIgnoreCase) || itemName.EndsWith(StringTable.StringTable.Lookup(16916), System.StringComparison.OrdinalIgnoreCase) ||
                    itemName.EndsWith(StringTable.StringTable.Lookup(104818), System.StringComparison.OrdinalIgnoreCase) || itemName.EndsWith(StringTable.StringTable.Lookup(16928), System.StringComparison.OrdinalIgnoreCase)))
                {
                    // An item can have a null code model; it is then passed over but its nested
                    // items are still searched.
                    EnvDTE.FileCodeModel codeModel = item.FileCodeModel;
                    // A match in the item's own file is returned before any nested item is looked
                    // at.
                    if (codeModel != null) { EnvDTE.CodeElement found = FindElementByName(codeModel.CodeElements, name); if (found != null) return found; }
                }
                // Recurse into nested project items
                if (item.ProjectItems != null)
                {
                    // Nested items are searched whatever the item's own name is.
                    foreach (EnvDTE.ProjectItem child in item.ProjectItems)
                    {
                        EnvDTE.CodeElement found = FindInProjectItem(child, name);
                        // Stops at the first nested item that yields a match.
                        if (found != null) return found;
                    }
                }
            }
            catch { }
            // An exception on this item or its nested items ends the search here with null.
            return null;
        }

        /// <summary>Removes everything enclosed in angle brackets, e.g. <c>&lt;...&gt;</c>.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string StripGenericArguments(string text)
        {
            // Null and empty input come back unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // Only characters outside every pair of angle brackets are copied; "List<Map<int,int>>
            // x" gives "List x".
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Counts open brackets so that nested arguments are removed whole.
            int depth = 0;
            foreach (char ch in text)
            {
                if (ch == '<') { depth++; }
                else if (ch == '>') { depth--; }
                else if (depth == 0) builder.Append(ch);
            }
            // The brackets themselves are never copied, only the text outside them.
            return builder.ToString();
        }
    }
}
