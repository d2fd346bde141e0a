/*
 * Walks the base-type chain of a class in the Visual Studio code model and gathers the methods it
 * inherits into one list. CollectMembers resolves each base name through the current file's code
 * model, then the whole solution, then a text search of documents, and falls back to parsing the
 * source file when no code element can be had. Each resolved base is stored in baseTypeCache under
 * its stripped name, with the members added for it and its own base names, so later walks copy
 * from the cache instead of touching DTE. A shared visited set stops a base from being walked
 * twice, and a member's match key keeps duplicates out of the output list.
 */
namespace BaseTypeAnalysis
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using StringTable;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.CSharp.RuntimeBinder;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    internal static partial class BaseTypeExtractor
    {
        /// <summary>
        /// Dynamic call site that reads a member, whose name comes from the string table, off a
        /// code element. It is built on first use and reused after that, so the binder setup
        /// happens only once.
        /// </summary>
        private static CallSite<Func<CallSite, object, object>> commentMemberSite;

        /// <summary>
        /// Call site that converts the value read through commentMemberSite to string. A non-string
        /// value makes the binder throw, and the surrounding catch swallows that.
        /// </summary>
        private static CallSite<Func<CallSite, object, string>> commentStringSite;

        /// <summary>
        /// Builds a display signature for a code element. Anything that is not a CodeFunction gets
        /// its bare name. A function gets its name, an opening token, the normalized parameter type
        /// names joined by a separator, a closing token and an optional suffix. A parameter whose
        /// type cannot be read gets a fixed string-table entry, so the parameter count still
        /// matches. Any other failure falls back to the bare name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetFunctionSignature(CodeElement element)
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                StringTable.Lookup(101334));
            try
            {
                var function = element as CodeFunction;
                if (function == null)
                {
                    return element.Name;
                }

                var signature = new StringBuilder();
                signature.Append(element.Name);
                signature.Append(StringTable.Lookup(44522));
                var isFirst = true;
                foreach (CodeParameter parameter in function.Parameters)
                {
                    // The separator goes before every parameter but the first, so three parameters
                    // get two separators.
                    if (!isFirst)
                    {
                        signature.Append(StringTable.Lookup(99150));
                    }

                    isFirst = false;
                    try
                    {
                        var typeName = parameter.Type.AsString;
                        signature.Append(NormalizeTypeName(typeName));
                    }
                    catch
                    {
                        signature.Append(StringTable.Lookup(520));
                    }
                }

                signature.Append(StringTable.Lookup(2302));
                // The suffix step has its own try, so a failure reading the member through the
                // binder still returns the signature built so far.
                try
                {
                    object target = element;
                    // Both call sites are created on the first call only. The UI-thread check at
                    // entry keeps this lazy setup on one thread.
                    if (commentStringSite == null)
                    {
                        commentStringSite = CallSite<Func<CallSite, object, string>>.Create(
                            Microsoft.CSharp.RuntimeBinder.Binder.Convert(
                                CSharpBinderFlags.None,
                                typeof(string),
                                typeof(BaseTypeExtractor)));
                    }

                    if (commentMemberSite == null)
                    {
                        commentMemberSite = CallSite<Func<CallSite, object, object>>.Create(
                            Microsoft.CSharp.RuntimeBinder.Binder.GetMember(
                                CSharpBinderFlags.None,
                                StringTable.Lookup(43096),
                                typeof(BaseTypeExtractor),
                                new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
                    }

                    string comment = commentStringSite.Target(
                        commentStringSite,
                        commentMemberSite.Target(commentMemberSite, target));
                    // The suffix is added only when the trimmed text after the last ')' in that
                    // value begins with a string-table token, compared ordinally. For a value
                    // "f(int) x" the text tested is "x". With no ')' at all, closeIndex is -1 and
                    // nothing is added.
                    if (comment != null)
                    {
                        var closeIndex = comment.LastIndexOf(')');
                        if (closeIndex >= 0 && comment.Substring(closeIndex + 1).Trim().StartsWith(
                            StringTable.Lookup(95910),
                            StringComparison.Ordinal))
                        {
                            signature.Append(StringTable.Lookup(98836));
                        }
                    }
                }
                catch
                {
                }

                return signature.ToString();
            }
            catch
            {
                return element.Name;
            }
        }

        /// <summary>
        /// Cleans a type name read from the code model. Null or empty gives "". Anything else is
        /// trimmed and then passed through replacements defined in the string table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string NormalizeTypeName(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                return "";
            }

            var result = typeName.Trim();
            // Replace is repeated until the search string is gone. A single pass can leave a new
            // occurrence where replaced text meets its neighbours.
            while (result.Contains(StringTable.Lookup(43344)))
            {
                result = result.Replace(
                    StringTable.Lookup(43344),
                    StringTable.Lookup(42818));
            }

            // These two replacements run once each, after the loop, in this order.
            result = result
                .Replace(StringTable.Lookup(101364), StringTable.Lookup(16142))
                .Replace(StringTable.Lookup(101372), StringTable.Lookup(53134));
            return result;
        }

        /// <summary>
        /// Appends to members the methods inherited from every base of classElement, depth first:
        /// for each base it resolves, it collects that base's methods and then recurses into that
        /// base's own bases. The caller owns visited and declaredKeys, and both are shared down the
        /// recursion. visited grows as bases are reached, while declaredKeys is only read to flag
        /// members the class already declares.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CollectMembers(
            DTE dte,
            FileCodeModel codeModel,
            CodeElement classElement,
            List<CodeMember> members,
            HashSet<string> visited,
            HashSet<string> declaredKeys)
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                StringTable.Lookup(101380));
            var baseNames = GetBaseTypeNames(classElement);
            // With no base names there is nothing to walk. The trace records it and the list is
            // left unchanged.
            if (baseNames.Count == 0)
            {
                Trace.WriteLine(
                    StringTable.Lookup(101448) + classElement.Name +
                        StringTable.Lookup(101488));
                return;
            }

            foreach (var baseName in baseNames)
            {
                // The key is the base name after StripGenericArguments and Trim. The same key is
                // used for the visited set and for baseTypeCache.
                var key = StripGenericArguments(baseName).Trim();
                // Empty keys are skipped. A key already in visited is skipped too, so diamond or
                // cyclic hierarchies end. The key is marked before it is resolved, so a recursive
                // path that leads back to it stops as well.
                if (string.IsNullOrEmpty(key) || visited.Contains(key))
                {
                    continue;
                }

                visited.Add(key);
                Trace.WriteLine(
                    StringTable.Lookup(101502) + baseName +
                        StringTable.Lookup(101554) + key + StringTable.Lookup(2302));

                BaseTypeCacheEntry cached;
                if (baseTypeCache.TryGetValue(key, out cached))
                {
                    Trace.WriteLine(
                        StringTable.Lookup(101576) + key +
                            StringTable.Lookup(2288) + cached.GetFileName() +
                                StringTable.Lookup(2302));
                    foreach (var cachedMember in cached.GetMembers())
                    {
                        var reference = cachedMember;
                        // A cached member is dropped if a member with the same match key is
                        // already in the list, so the first base reached in depth-first order
                        // wins. For example, if bases A and B, in that order, both carry a key,
                        // only A's member stays.
                        if (members.Any(existing => string.Equals(
                            existing.GetMatchKey(),
                            reference.GetMatchKey(),
                            StringComparison.Ordinal)))
                        {
                            continue;
                        }

                        // A fresh CodeMember is built, so the cached object itself is never placed
                        // in this call's list. Parameters and DeclarationText are assigned as they
                        // are, not rebuilt.
                        var copy = new CodeMember();
                        copy.SetDeclaringBase(reference.GetDeclaringBase());
                        copy.SetName(reference.GetName());
                        copy.SetReturnType(reference.GetReturnType());
                        copy.Parameters = reference.Parameters;
                        copy.SetDisplaySignature(reference.GetDisplaySignature());
                        copy.DeclarationText = reference.DeclarationText;
                        copy.SetIsOverride(reference.IsOverride());
                        copy.IsPureVirtual = reference.IsPureVirtual;
                        // The already-declared flag is recomputed from this call's declaredKeys, not
                        // copied, so one cached entry can give different flags across calls.
                        copy.SetIsAlreadyDeclared(declaredKeys.Contains(reference.GetMatchKey()));
                        copy.SetMatchKey(reference.GetMatchKey());
                        copy.SetComment(reference.GetComment());
                        members.Add(copy);
                    }

                    // From the cache branch, only bases that are cached themselves are followed,
                    // through CopyInheritedMembers, which never touches DTE. A base of a cached
                    // entry that is not itself cached is not resolved here.
                    if (cached.GetBaseTypes() != null)
                    {
                        foreach (var cachedBase in cached.GetBaseTypes())
                        {
                            var cachedKey = StripGenericArguments(cachedBase).Trim();
                            if (!string.IsNullOrEmpty(cachedKey) &&
                                !visited.Contains(cachedKey) &&
                                baseTypeCache.ContainsKey(cachedKey))
                            {
                                visited.Add(cachedKey);
                                CopyInheritedMembers(cachedKey, members, visited, declaredKeys);
                            }
                        }
                    }

                    continue;
                }

                // On a cache miss the base is looked up in the current file's code model first,
                // then across the solution.
                var baseElement = FindCodeElement(codeModel, key);
                if (baseElement == null)
                {
                    baseElement = FindInSolution(dte, key);
                }

                string filePath = null;
                if (baseElement == null)
                {
                    Trace.WriteLine(
                        StringTable.Lookup(101628) + key +
                            StringTable.Lookup(101686));
                    // A new searchedFiles set is made for each base, so the document search starts
                    // fresh for every key.
                    var searchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    filePath = FindDeclarationInDocument(dte, key, searchedFiles);
                    if (filePath != null)
                    {
                        Trace.WriteLine(
                            StringTable.Lookup(101714) + key +
                                StringTable.Lookup(17194) + filePath);
                        // When the text search finds a file, its code model is opened to try to
                        // get a real code element from it.
                        var fileModel = OpenFileCodeModel(dte, filePath);
                        if (fileModel != null)
                        {
                            baseElement = FindCodeElement(fileModel, key);
                            if (baseElement != null)
                            {
                                Trace.WriteLine(
                                    StringTable.Lookup(101770) + key);
                            }
                        }

                        if (baseElement == null)
                        {
                            Trace.WriteLine(
                                StringTable.Lookup(101852) + filePath);
                            // Members added by ParseMethodDeclarations are picked out by index
                            // range. For example, with 3 members before the call and 2 parsed,
                            // indices 3 and 4 become the cache entry. The entry holds those same
                            // objects, not copies.
                            var parsedStart = members.Count;
                            ParseMethodDeclarations(filePath, key, baseName, members, declaredKeys);
                            var parsedBases = FindInheritanceList(filePath, key);
                            var parsedMembers = new List<CodeMember>();
                            for (var parsedIndex = parsedStart; parsedIndex < members.Count; parsedIndex++)
                            {
                                parsedMembers.Add(members[parsedIndex]);
                            }

                            var parsedEntry = new BaseTypeCacheEntry();
                            parsedEntry.SetFileName(filePath);
                            parsedEntry.SetBaseTypes(parsedBases);
                            parsedEntry.SetMembers(parsedMembers);
                            // Storing the entry under key sends later walks for this base into the
                            // cache branch.
                            baseTypeCache[key] = parsedEntry;
                            Trace.WriteLine(string.Format(
                                StringTable.Lookup(101936),
                                key,
                                parsedMembers.Count,
                                parsedBases.Count));
                            // Bases found in the source text are walked through
                            // CollectInheritedMembers. Each key is added to visited first, because
                            // that method does not add it itself.
                            foreach (var parsedBase in parsedBases)
                            {
                                var parsedKey = StripGenericArguments(parsedBase).Trim();
                                if (!string.IsNullOrEmpty(parsedKey) && !visited.Contains(parsedKey))
                                {
                                    visited.Add(parsedKey);
                                    CollectInheritedMembers(dte, codeModel, parsedKey, parsedBase, members, visited, declaredKeys);
                                }
                            }

                            continue;
                        }
                    }
                }

                // This point is reached when nothing resolved the base, or the text search found
                // no file. The base is traced and skipped, and its key stays in visited.
                if (baseElement == null)
                {
                    Trace.WriteLine(
                        StringTable.Lookup(102044) + key);
                    continue;
                }

                // This uses the same index-range slice as the text path, here for methods read
                // from the code element.
                var startCount = members.Count;
                CollectMethods(baseElement, baseName, members, declaredKeys);
                var baseTypes = GetBaseTypeNames(baseElement);
                var newMembers = new List<CodeMember>();
                for (var index = startCount; index < members.Count; index++)
                {
                    newMembers.Add(members[index]);
                }

                var fileName = "";
                try
                {
                    // ProjectItem.FileNames is 1-based in DTE, so index 1 is its first file. Any
                    // failure leaves the file name empty.
                    fileName = baseElement.ProjectItem?.FileNames[1] ?? "";
                }
                catch
                {
                }

                var entry = new BaseTypeCacheEntry();
                entry.SetFileName(fileName);
                entry.SetBaseTypes(baseTypes);
                entry.SetMembers(newMembers);
                // The indexer overwrites any entry already stored under this key.
                baseTypeCache[key] = entry;
                Trace.WriteLine(string.Format(
                    StringTable.Lookup(102098),
                    key,
                    newMembers.Count,
                    baseTypes.Count));
                // The resolved element's own bases are walked with the same visited set, after its
                // entry is cached.
                CollectMembers(dte, codeModel, baseElement, members, visited, declaredKeys);
            }
        }

        /// <summary>
        /// Finds the base list of className by a plain text scan of filePath. The file is read as
        /// UTF-8, and each trimmed line is checked for either of two string-table prefixes followed
        /// by the class name. The first non-empty list that ParseBaseTypeList returns is the
        /// result. An empty list comes back when no line matches, and a read error is only traced.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> FindInheritanceList(
            string filePath,
            string className)
        {
            var result = new List<string>();
            try
            {
                var text = File.ReadAllText(filePath, Encoding.UTF8);
                // Splitting on '\n' and then trimming also removes a trailing '\r', so files with
                // CRLF line endings match the same way.
                foreach (var line in text.Split('\n'))
                {
                    var trimmed = line.Trim();
                    // This is a substring test on a single line, so the prefix and the class name
                    // must sit on the same line.
                    if (!trimmed.Contains(StringTable.Lookup(44404) + className) &&
                        !trimmed.Contains(StringTable.Lookup(44420) + className))
                    {
                        continue;
                    }

                    // A matching line with an empty base list does not stop the scan; the next
                    // match replaces result.
                    result = ParseBaseTypeList(trimmed);
                    if (result.Count > 0)
                    {
                        Trace.WriteLine(
                            StringTable.Lookup(102194) + className +
                                StringTable.Lookup(102250) + string.Join(StringTable.Lookup(102262), result));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(
                    StringTable.Lookup(102270) + filePath +
                        StringTable.Lookup(17194) + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Walks one base that is already known by key, used when the base was named by parsed
        /// source text or a cache entry rather than read from a code element. Callers add key to
        /// visited before calling. It tries the cache first, then the current file's code model,
        /// then the solution, then a document text search.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CollectInheritedMembers(
            DTE dte,
            FileCodeModel codeModel,
            string key,
            string baseName,
            List<CodeMember> members,
            HashSet<string> visited,
            HashSet<string> declaredKeys)
        {
            ThreadHelper.ThrowIfNotOnUIThread(
                StringTable.Lookup(102324));
            BaseTypeCacheEntry cached;
            if (baseTypeCache.TryGetValue(key, out cached))
            {
                Trace.WriteLine(
                    StringTable.Lookup(102406) + key);
                // This is the same copy-and-dedupe step as in the cache branch of CollectMembers.
                foreach (var cachedMember in cached.GetMembers())
                {
                    var reference = cachedMember;
                    if (members.Any(existing => string.Equals(
                        existing.GetMatchKey(),
                        reference.GetMatchKey(),
                        StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    var copy = new CodeMember();
                    copy.SetDeclaringBase(reference.GetDeclaringBase());
                    copy.SetName(reference.GetName());
                    copy.SetReturnType(reference.GetReturnType());
                    copy.Parameters = reference.Parameters;
                    copy.SetDisplaySignature(reference.GetDisplaySignature());
                    copy.DeclarationText = reference.DeclarationText;
                    copy.SetIsOverride(reference.IsOverride());
                    copy.IsPureVirtual = reference.IsPureVirtual;
                    copy.SetIsAlreadyDeclared(declaredKeys.Contains(reference.GetMatchKey()));
                    copy.SetMatchKey(reference.GetMatchKey());
                    copy.SetComment(reference.GetComment());
                    members.Add(copy);
                }

                // Unlike the cache branch in CollectMembers, every unvisited base is followed
                // here, cached or not. Each goes through this same method, so uncached bases get
                // resolved.
                if (cached.GetBaseTypes() != null)
                {
                    foreach (var cachedBase in cached.GetBaseTypes())
                    {
                        var cachedKey = StripGenericArguments(cachedBase).Trim();
                        if (!string.IsNullOrEmpty(cachedKey) && !visited.Contains(cachedKey))
                        {
                            visited.Add(cachedKey);
                            CollectInheritedMembers(dte, codeModel, cachedKey, cachedBase, members, visited, declaredKeys);
                        }
                    }
                }

                return;
            }

            var baseElement = FindCodeElement(codeModel, key);
            if (baseElement == null)
            {
                baseElement = FindInSolution(dte, key);
            }

            // When the base is found only by text, no code model is opened for the file; it goes
            // straight to parsing. If no file is found either, nothing is added and no trace is
            // written.
            if (baseElement == null)
            {
                var searchedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var filePath = FindDeclarationInDocument(dte, key, searchedFiles);
                if (filePath != null)
                {
                    Trace.WriteLine(
                        StringTable.Lookup(102474) + key +
                            StringTable.Lookup(102250) + filePath);
                    var parsedStart = members.Count;
                    ParseMethodDeclarations(filePath, key, baseName, members, declaredKeys);
                    var parsedBases = FindInheritanceList(filePath, key);
                    var parsedMembers = new List<CodeMember>();
                    for (var parsedIndex = parsedStart; parsedIndex < members.Count; parsedIndex++)
                    {
                        parsedMembers.Add(members[parsedIndex]);
                    }

                    var parsedEntry = new BaseTypeCacheEntry();
                    parsedEntry.SetFileName(filePath);
                    parsedEntry.SetBaseTypes(parsedBases);
                    parsedEntry.SetMembers(parsedMembers);
                    baseTypeCache[key] = parsedEntry;
                    // Each parsed base gets its key marked visited before the recursive call, as
                    // this method expects.
                    foreach (var parsedBase in parsedBases)
                    {
                        var parsedKey = StripGenericArguments(parsedBase).Trim();
                        if (!string.IsNullOrEmpty(parsedKey) && !visited.Contains(parsedKey))
                        {
                            visited.Add(parsedKey);
                            CollectInheritedMembers(dte, codeModel, parsedKey, parsedBase, members, visited, declaredKeys);
                        }
                    }
                }
            }
            else
            {
                // A resolved code element gets the same collect, slice and cache steps as in
                // CollectMembers. It is then passed to CollectMembers to walk its bases, and the
                // cache entry is written before that call.
                var startCount = members.Count;
                CollectMethods(baseElement, baseName, members, declaredKeys);
                var baseTypes = GetBaseTypeNames(baseElement);
                var newMembers = new List<CodeMember>();
                for (var index = startCount; index < members.Count; index++)
                {
                    newMembers.Add(members[index]);
                }

                var entry = new BaseTypeCacheEntry();
                entry.SetFileName(baseElement.ProjectItem?.FileNames[1] ?? "");
                entry.SetBaseTypes(baseTypes);
                entry.SetMembers(newMembers);
                baseTypeCache[key] = entry;
                CollectMembers(dte, codeModel, baseElement, members, visited, declaredKeys);
            }
        }

        /// <summary>
        /// Copies the members of key and of its cached ancestors from baseTypeCache into members,
        /// without touching DTE, so it makes no UI-thread check. It returns at once when key is not
        /// cached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CopyInheritedMembers(
            string key,
            List<CodeMember> members,
            HashSet<string> visited,
            HashSet<string> declaredKeys)
        {
            BaseTypeCacheEntry cached;
            if (!baseTypeCache.TryGetValue(key, out cached))
            {
                return;
            }

            foreach (var cachedMember in cached.GetMembers())
            {
                var reference = cachedMember;
                if (members.Any(existing => string.Equals(
                    existing.GetMatchKey(),
                    reference.GetMatchKey(),
                    StringComparison.Ordinal)))
                {
                    continue;
                }

                var copy = new CodeMember();
                copy.SetDeclaringBase(reference.GetDeclaringBase());
                copy.SetName(reference.GetName());
                copy.SetReturnType(reference.GetReturnType());
                copy.Parameters = reference.Parameters;
                copy.SetDisplaySignature(reference.GetDisplaySignature());
                copy.DeclarationText = reference.DeclarationText;
                copy.SetIsOverride(reference.IsOverride());
                copy.IsPureVirtual = reference.IsPureVirtual;
                copy.SetIsAlreadyDeclared(declaredKeys.Contains(reference.GetMatchKey()));
                copy.SetMatchKey(reference.GetMatchKey());
                copy.SetComment(reference.GetComment());
                members.Add(copy);
            }

            if (cached.GetBaseTypes() != null)
            {
                foreach (var cachedBase in cached.GetBaseTypes())
                {
                    var cachedKey = StripGenericArguments(cachedBase).Trim();
                    // Every unvisited base is marked visited before the recursive call, even when
                    // it is not cached. That call then returns at once, and the base stays marked
                    // for the rest of the walk.
                    if (!string.IsNullOrEmpty(cachedKey) && !visited.Contains(cachedKey))
                    {
                        visited.Add(cachedKey);
                        CopyInheritedMembers(cachedKey, members, visited, declaredKeys);
                    }
                }
            }
        }
    }
}
