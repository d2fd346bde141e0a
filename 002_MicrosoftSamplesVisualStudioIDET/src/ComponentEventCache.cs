/*
 * Finds the C++ header that declares a component type inside a module folder under the plugin's
 * "BEModG" directory. It then reads the class body with regular expressions and a brace scanner
 * and collects the methods whose names start with "事件_" or "通用事件_". GetEvents is the entry point:
 * under a single lock it calls ParseType, which locates the header through FindHeader and the
 * lazily built per-module indexes, parses it with ParseHeader, then recurses into each base class
 * and merges the inherited events. Module indexes and parsed types stay cached for the life of the
 * instance, including the empty results for missing or failing headers, so files changed on disk
 * after their first use are not read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Describes one event method found in a header; instances handed out of the cache are copies
    /// made by CloneEvent, so changing them does not affect cached results.
    /// </summary>
    internal sealed class HostComponentEventInfo
    {
        /// <summary>
        /// Name of the type whose header declared the method, which for inherited events is the
        /// base class rather than the type that was asked for.
        /// </summary>
        public string DeclaringType;
        public string MethodName;
        /// <summary>
        /// Declaration text with whitespace collapsed to single spaces and leading access labels
        /// removed, e.g. "virtual void 事件_Click(int x)".
        /// </summary>
        public string Signature;
        /// <summary>
        /// True when the method name starts with "通用事件_"; such events are placed after all other
        /// events in ParsedType.AllEvents.
        /// </summary>
        public bool IsCommon;
    }

    /// <summary>
    /// After construction, every cache read and write happens inside GetEvents under _sync; the
    /// private methods rely on that lock being held, or, in the constructor, on the instance not
    /// yet being shared.
    /// </summary>
    internal sealed class ComponentEventCache
    {
        /// <summary>
        /// Maps a header's file name without extension, taken as the type name, to its full path,
        /// compared case-sensitively.
        /// </summary>
        private sealed class ModuleHeaderIndex
        {
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Parse result for one type: BaseTypes and OwnEvents come straight from its header, and
        /// AllEvents adds the inherited ones.
        /// </summary>
        private sealed class ParsedType
        {
            public readonly List<string> BaseTypes = new List<string>();
            public readonly List<HostComponentEventInfo> OwnEvents = new List<HostComponentEventInfo>();
            /// <summary>
            /// Own and inherited events, deduplicated by method name, with non-common events first
            /// and common ones last.
            /// </summary>
            public readonly List<HostComponentEventInfo> AllEvents = new List<HostComponentEventInfo>();
        }

        private readonly string _pluginPath;
        private readonly Action<string> _log;
        private readonly object _sync = new object();
        /// <summary>
        /// Keyed by module name as passed in; it also holds an empty index for a module whose
        /// directory is missing or lies outside BEModG, so that module is not probed again.
        /// </summary>
        private readonly Dictionary<string, ModuleHeaderIndex> _moduleIndexes =
            new Dictionary<string, ModuleHeaderIndex>(StringComparer.Ordinal);
        /// <summary>
        /// Modules searched, in insertion order, when a type is not found in the module that was
        /// asked for; filled only by the constructor.
        /// </summary>
        private readonly List<string> _knownModules = new List<string>();
        /// <summary>
        /// Keyed by "module\ntypeName"; a missing header is stored under the requested module, a
        /// found one under the module it was resolved in.
        /// </summary>
        private readonly Dictionary<string, ParsedType> _typeCache =
            new Dictionary<string, ParsedType>(StringComparer.Ordinal);

        public ComponentEventCache(string pluginPath, Action<string> log, IEnumerable<string> moduleNames = null)
        {
            // A null path becomes the empty string, which Path.GetFullPath rejects with an
            // exception, so a path is effectively required.
            _pluginPath = Path.GetFullPath(pluginPath ?? string.Empty);
            // A null logger is replaced by a no-op so the rest of the class can call _log
            // unconditionally.
            _log = log ?? delegate { };
            if (moduleNames != null)
            {
                foreach (string item in moduleNames)
                {
                    string name = (item ?? string.Empty).Trim();
                    // Blank and duplicate names are dropped so each module is indexed and searched
                    // once.
                    if (name.Length > 0 && !_knownModules.Contains(name, StringComparer.Ordinal))
                    {
                        _knownModules.Add(name);
                        // Builds each module's header index up front; only the cached entry
                        // matters here, not the returned value.
                        GetModuleIndex(name);
                    }
                }
            }
        }

        public List<HostComponentEventInfo> GetEvents(string moduleName, string typeName)
        {
            // Blank arguments return an empty list without touching the caches.
            if (string.IsNullOrWhiteSpace(moduleName) || string.IsNullOrWhiteSpace(typeName))
            {
                return new List<HostComponentEventInfo>();
            }
            lock (_sync)
            {
                // A fresh recursion set per call tracks the chain of types being parsed, so a
                // hierarchy that loops back yields null for the repeated type instead of recursing
                // forever.
                ParsedType parsed = ParseType(moduleName.Trim(), typeName.Trim(), new HashSet<string>(StringComparer.Ordinal));
                // Events are cloned so callers cannot alter the cached ParsedType.
                return parsed == null
                    ? new List<HostComponentEventInfo>()
                    : parsed.AllEvents.Select(CloneEvent).ToList();
            }
        }

        private ParsedType ParseType(string moduleName, string typeName, HashSet<string> recursion)
        {
            string resolvedModule;
            string headerPath;
            // On a miss the empty result is cached under the requested module, so the not-found
            // message is logged once per module/type pair.
            if (!FindHeader(moduleName, typeName, out resolvedModule, out headerPath))
            {
                string missingCacheKey = moduleName + "\n" + typeName;
                ParsedType missingResult;
                if (_typeCache.TryGetValue(missingCacheKey, out missingResult))
                {
                    return missingResult;
                }
                ParsedType missing = new ParsedType();
                _log("事件头文件未找到：" + moduleName + "/" + typeName);
                _typeCache[missingCacheKey] = missing;
                return missing;
            }

            // Found types are keyed by the module that actually held the header, so requests that
            // resolve to the same module share one cache entry.
            string key = resolvedModule + "\n" + typeName;
            ParsedType cached;
            if (_typeCache.TryGetValue(key, out cached))
            {
                return cached;
            }
            // The key is still being parsed higher up the call chain, meaning the inheritance
            // loops; returning null makes the caller skip this base.
            if (!recursion.Add(key))
            {
                return null;
            }

            try
            {
                ParsedType result = new ParsedType();
                // Reading or parsing the header can throw; the catch below turns that into a
                // cached empty result.
                ParseHeader(headerPath, typeName, result.BaseTypes, result.OwnEvents);

                // Own events enter the merge first, so a base method with the same name as one
                // declared here is dropped; each base's full list then follows in declaration
                // order, e.g. own [事件_A] with base [事件_A, 通用事件_B] gives [事件_A (own), 通用事件_B].
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                List<HostComponentEventInfo> inherited = new List<HostComponentEventInfo>();
                AddDistinctEvents(inherited, result.OwnEvents, seen);
                foreach (string baseType in result.BaseTypes)
                {
                    // Base classes are looked up with the resolved module as the preferred one,
                    // falling back to the other known modules.
                    ParsedType parent = ParseType(resolvedModule, baseType, recursion);
                    if (parent != null)
                    {
                        AddDistinctEvents(inherited, parent.AllEvents, seen);
                    }
                }

                // Two passes reorder the merged list so non-common events precede common ones
                // while each group keeps its order: [通用事件_A, 事件_B, 通用事件_C, 事件_D] becomes [事件_B,
                // 事件_D, 通用事件_A, 通用事件_C].
                foreach (HostComponentEventInfo item in inherited)
                {
                    if (!item.IsCommon)
                    {
                        result.AllEvents.Add(CloneEvent(item));
                    }
                }
                foreach (HostComponentEventInfo item in inherited)
                {
                    if (item.IsCommon)
                    {
                        result.AllEvents.Add(CloneEvent(item));
                    }
                }
                // Cached only after all bases are merged; an inner call that hits a cycle returns
                // before caching, so only the outer call stores the type.
                _typeCache[key] = result;
                _log("事件缓存：" + resolvedModule + "/" + typeName + "，头=" + headerPath +
                     "，父类=" + string.Join(",", result.BaseTypes) + "，事件=" + result.AllEvents.Count);
                return result;
            }
            catch (Exception exception)
            {
                // Errors are cached as an empty result under the same key, so a broken header is
                // not parsed again on every request, and events gathered before the failure are
                // discarded.
                _log("事件头文件解析失败：" + moduleName + "/" + typeName + " " + exception.GetType().Name + ": " + exception.Message);
                ParsedType failed = new ParsedType();
                _typeCache[key] = failed;
                return failed;
            }
            finally
            {
                // Removing the key on the way out keeps only the current ancestor chain in the
                // set, so a base reached through two branches is not mistaken for a cycle.
                recursion.Remove(key);
            }
        }

        /// <summary>
        /// Appends copies of source items whose method name is new to seen; null items and items
        /// without a name are skipped.
        /// </summary>
        private static void AddDistinctEvents(
            List<HostComponentEventInfo> destination,
            IEnumerable<HostComponentEventInfo> source,
            HashSet<string> seen)
        {
            foreach (HostComponentEventInfo item in source)
            {
                if (item != null && !string.IsNullOrEmpty(item.MethodName) && seen.Add(item.MethodName))
                {
                    destination.Add(CloneEvent(item));
                }
            }
        }

        /// <summary>
        /// Looks in the preferred module's index first, building it on demand even if that module
        /// is not in _knownModules. Otherwise it takes the first other known module, in
        /// _knownModules order, whose index has the type, and logs the remaining matches as
        /// duplicates.
        /// </summary>
        private bool FindHeader(string preferredModule, string typeName, out string resolvedModule, out string path)
        {
            resolvedModule = null;
            path = null;

            ModuleHeaderIndex preferred = GetModuleIndex(preferredModule);
            string preferredHeader;
            if (preferred != null && preferred.Headers.TryGetValue(typeName, out preferredHeader))
            {
                resolvedModule = preferredModule;
                path = preferredHeader;
                return true;
            }

            string fallbackModule = null;
            string fallbackPath = null;
            List<string> duplicates = new List<string>();
            foreach (string module in _knownModules)
            {
                if (string.Equals(module, preferredModule, StringComparison.Ordinal))
                {
                    continue;
                }
                ModuleHeaderIndex index = GetModuleIndex(module);
                string matchedPath;
                if (index == null || !index.Headers.TryGetValue(typeName, out matchedPath))
                {
                    continue;
                }
                if (fallbackPath == null)
                {
                    fallbackModule = module;
                    fallbackPath = matchedPath;
                    continue;
                }
                duplicates.Add(module);
            }
            if (fallbackPath == null)
            {
                return false;
            }
            resolvedModule = fallbackModule;
            path = fallbackPath;
            if (duplicates.Count > 0)
            {
                _log("事件父类存在同名候选：" + typeName + "，采用 " + fallbackModule + "，其他=" + string.Join(",", duplicates));
            }
            return true;
        }

        /// <summary>
        /// Builds and caches a module's header index the first time the module is named; later
        /// calls return the cached index unchanged.
        /// </summary>
        private ModuleHeaderIndex GetModuleIndex(string moduleName)
        {
            ModuleHeaderIndex existing;
            if (_moduleIndexes.TryGetValue(moduleName, out existing))
            {
                return existing;
            }

            ModuleHeaderIndex index = new ModuleHeaderIndex();
            string componentRoot = Path.GetFullPath(Path.Combine(_pluginPath, "BEModG"));
            string moduleDirectory = Path.GetFullPath(Path.Combine(componentRoot, moduleName));
            // The module directory must lie strictly inside BEModG, compared case-insensitively; a
            // name such as "..", an absolute path or an empty name resolves outside it or to the
            // root itself and gets an empty index.
            string rootWithSeparator = componentRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!moduleDirectory.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
                !Directory.Exists(moduleDirectory))
            {
                _log("事件模块目录不存在：" + moduleDirectory);
                _moduleIndexes[moduleName] = index;
                return index;
            }

            // .h files are indexed first; the .hpp pass does not overwrite, so it only adds type
            // names that have no .h header.
            AddHeaderFiles(index.Headers, moduleDirectory, "*.h", overwrite: true);
            AddHeaderFiles(index.Headers, moduleDirectory, "*.hpp", overwrite: false);
            _moduleIndexes[moduleName] = index;
            _log("事件头文件索引：" + moduleName + "，类型文件=" + index.Headers.Count);
            return index;
        }

        /// <summary>
        /// Maps each matching file's name without extension to its path; a directory that cannot be
        /// listed leaves target unchanged.
        /// </summary>
        private static void AddHeaderFiles(Dictionary<string, string> target, string root, string pattern, bool overwrite)
        {
            string[] files;
            try
            {
                files = Directory.GetFiles(root, pattern, SearchOption.AllDirectories);
            }
            catch
            {
                return;
            }
            // 模块内部若有同名文件，优先使用路径更短的正式组件头文件。
            Array.Sort(files, delegate (string a, string b)
            {
                int result = a.Length.CompareTo(b.Length);
                if (result != 0) return result;
                return StringComparer.OrdinalIgnoreCase.Compare(a, b);
            });
            foreach (string file in files)
            {
                string name = Path.GetFileNameWithoutExtension(file);
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                string existing;
                // In sorted order, the first file for a name claims it; a later one replaces it
                // only in overwrite mode and only when the stored path does not end in .h.
                if (!target.TryGetValue(name, out existing))
                {
                    target[name] = file;
                    continue;
                }
                if (overwrite && !string.Equals(Path.GetExtension(existing), ".h", StringComparison.OrdinalIgnoreCase))
                {
                    target[name] = file;
                }
            }
        }

        private static void ParseHeader(
            string headerPath,
            string typeName,
            List<string> baseTypes,
            List<HostComponentEventInfo> events)
        {
            // Comments and preprocessor lines are removed first so commented-out code and
            // directive text cannot match the class pattern or disturb brace counting.
            string clean = StripComments(File.ReadAllText(headerPath, Encoding.UTF8));
            clean = Regex.Replace(clean, @"(?m)^[ \t]*#.*$", string.Empty);

            // Matches the first class or struct definition with this exact name, optionally marked
            // final, capturing everything between ':' and '{' as the base list; a forward
            // declaration such as "class X;" has no '{' after the name and does not match.
            Match classMatch = Regex.Match(
                clean,
                @"\b(?:class|struct)\s+" + Regex.Escape(typeName) + @"\s*(?:final\s*)?(?::\s*(?<bases>[^\{]+))?\s*\{");
            if (!classMatch.Success)
            {
                return;
            }

            string bases = classMatch.Groups["bases"].Value;
            if (!string.IsNullOrWhiteSpace(bases))
            {
                // Bases are split on commas outside template brackets and reduced to bare names,
                // keeping only first occurrences: "public ns::Base<int>, protected Other" yields
                // ["Base", "Other"].
                foreach (string raw in SplitTopLevelCommas(bases))
                {
                    string name = NormalizeBaseType(raw);
                    if (!string.IsNullOrEmpty(name) && !baseTypes.Contains(name, StringComparer.Ordinal))
                    {
                        baseTypes.Add(name);
                    }
                }
            }

            // The first '{' after the match start is the class's own brace, because the captured
            // base list cannot contain one.
            int openBrace = clean.IndexOf('{', classMatch.Index);
            int closeBrace = FindMatchingBrace(clean, openBrace);
            // Without a balanced closing brace the body is skipped, but the bases found above are
            // kept.
            if (openBrace < 0 || closeBrace <= openBrace)
            {
                return;
            }
            ParseClassLevelStatements(clean.Substring(openBrace + 1, closeBrace - openBrace - 1), typeName, events);
        }

        /// <summary>
        /// Depth counts '&lt;' against '&gt;' so commas inside template arguments do not split, and
        /// a '&gt;' without an open '&lt;' is ignored; at least one part, possibly blank, is always
        /// returned.
        /// </summary>
        private static List<string> SplitTopLevelCommas(string text)
        {
            List<string> parts = new List<string>();
            int depth = 0;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '<')
                {
                    depth++;
                }
                else if (ch == '>' && depth > 0)
                {
                    depth--;
                }
                else if (ch == ',' && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        private static string NormalizeBaseType(string raw)
        {
            // Access and virtual keywords are blanked, template argument lists without nested
            // brackets are removed and anything before the last "::" is cut, e.g. " public virtual
            // ns::Base<T>" becomes "Base"; text not ending in an identifier gives an empty string.
            string text = Regex.Replace(raw ?? string.Empty, @"\b(public|protected|private|virtual|class|struct)\b", " ");
            text = Regex.Replace(text, @"<[^<>]*>", string.Empty).Trim();
            int scope = text.LastIndexOf("::", StringComparison.Ordinal);
            if (scope >= 0)
            {
                text = text.Substring(scope + 2).Trim();
            }
            Match match = Regex.Match(text, @"[\p{L}_][\p{L}\p{N}_]*$");
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// Returns the index of the '}' closing the brace at openBrace, or -1 when openBrace is
        /// negative or the text ends first; braces inside string and character literals are
        /// ignored, and a backslash inside a literal skips the next character.
        /// </summary>
        private static int FindMatchingBrace(string text, int openBrace)
        {
            if (openBrace < 0)
            {
                return -1;
            }
            int depth = 0;
            bool inString = false;
            bool inChar = false;
            bool escape = false;
            for (int i = openBrace; i < text.Length; i++)
            {
                char ch = text[i];
                if (escape)
                {
                    escape = false;
                    continue;
                }
                if ((inString || inChar) && ch == '\\')
                {
                    escape = true;
                    continue;
                }
                if (!inChar && ch == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (!inString && ch == '\'')
                {
                    inChar = !inChar;
                    continue;
                }
                if (inString || inChar)
                {
                    continue;
                }
                if (ch == '{')
                {
                    depth++;
                }
                else if (ch == '}')
                {
                    depth--;
                    if (depth == 0)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Cuts the class body into top-level statements at ';' and '{' and passes each to
        /// TryAddEvent, skipping text inside nested braces such as inline method bodies; "void
        /// 事件_A(); void 事件_B() { x(); }" yields the candidates "void 事件_A()" and " void 事件_B() ".
        /// </summary>
        private static void ParseClassLevelStatements(string body, string typeName, List<HostComponentEventInfo> events)
        {
            StringBuilder current = new StringBuilder();
            int nestedDepth = 0;
            bool inString = false;
            bool inChar = false;
            bool escape = false;

            for (int i = 0; i < body.Length; i++)
            {
                char ch = body[i];
                if (escape)
                {
                    if (nestedDepth == 0) current.Append(ch);
                    escape = false;
                    continue;
                }
                if ((inString || inChar) && ch == '\\')
                {
                    if (nestedDepth == 0) current.Append(ch);
                    escape = true;
                    continue;
                }
                if (!inChar && ch == '"')
                {
                    inString = !inString;
                }
                else if (!inString && ch == '\'')
                {
                    inChar = !inChar;
                }
                // Literal text, quotes included, stays in the statement so braces and semicolons
                // inside literals do not end it.
                if (inString || inChar)
                {
                    if (nestedDepth == 0) current.Append(ch);
                    continue;
                }
                if (ch == '{')
                {
                    if (nestedDepth == 0)
                    {
                        // Text before a top-level '{' is a function or nested-type header, so it
                        // is checked as a candidate before the block is skipped.
                        TryAddEvent(current.ToString(), typeName, events);
                        current.Clear();
                    }
                    nestedDepth++;
                }
                else if (ch == '}')
                {
                    if (nestedDepth > 0)
                    {
                        nestedDepth--;
                    }
                    if (nestedDepth == 0)
                    {
                        // A closing brace that returns to class level, or a stray one already at
                        // class level, drops any partial text so the next statement starts fresh.
                        current.Clear();
                    }
                }
                else if (nestedDepth == 0)
                {
                    if (ch == ';')
                    {
                        TryAddEvent(current.ToString(), typeName, events);
                        current.Clear();
                    }
                    else
                    {
                        current.Append(ch);
                    }
                }
            }
        }

        private static void TryAddEvent(string candidate, string typeName, List<HostComponentEventInfo> events)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }
            // Leading access labels are stripped because a label such as "public:" has no ';' and
            // ends up in front of the next statement.
            string normalized = Regex.Replace(candidate.Trim(), @"\s+", " ");
            normalized = Regex.Replace(normalized, @"^(?:(?:public|protected|private)\s*:\s*)+", string.Empty);
            // The first identifier with either prefix followed by '(' names the event; statements
            // without such a name, like plain fields, are ignored.
            Match match = Regex.Match(normalized, @"(?<name>(?:通用事件_|事件_)[\p{L}\p{N}_]+)\s*\(");
            if (!match.Success)
            {
                return;
            }
            string methodName = match.Groups["name"].Value;
            // Within one type only the first declaration of a name is kept, so overloads collapse
            // into one event.
            if (events.Any(item => string.Equals(item.MethodName, methodName, StringComparison.Ordinal)))
            {
                return;
            }
            events.Add(new HostComponentEventInfo
            {
                DeclaringType = typeName,
                MethodName = methodName,
                Signature = normalized,
                IsCommon = methodName.StartsWith("通用事件_", StringComparison.Ordinal)
            });
        }

        /// <summary>
        /// Block comments are removed across line breaks before line comments; null or empty input
        /// gives an empty string.
        /// </summary>
        private static string StripComments(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            text = Regex.Replace(text, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
            text = Regex.Replace(text, @"//.*?$", string.Empty, RegexOptions.Multiline);
            return text;
        }

        /// <summary>
        /// Field-by-field copy used wherever events leave a cache entry or move between lists, so
        /// no two lists share an instance.
        /// </summary>
        private static HostComponentEventInfo CloneEvent(HostComponentEventInfo item)
        {
            return new HostComponentEventInfo
            {
                DeclaringType = item.DeclaringType,
                MethodName = item.MethodName,
                Signature = item.Signature,
                IsCommon = item.IsCommon
            };
        }
    }
}
