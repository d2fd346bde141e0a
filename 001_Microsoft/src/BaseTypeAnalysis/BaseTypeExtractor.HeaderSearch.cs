/*
 * Finds the header file that holds a class's message-map block and reads member declarations from
 * it, and loads and saves a small set of format flags. A root folder read from the current user's
 * registry gives both a framework folder for resolving includes and the path of a settings file.
 * The framework-folder lookup is done once and kept in static fields until ResetCache clears it.
 * FindDeclarationInDocument starts from the active document's angle-bracket includes and hands
 * each resolved file to SearchFileForDeclaration, which walks nested includes depth-first with one
 * shared visited set until ContainsBlockFor matches. ParseMethodDeclarations turns the declaration
 * lines inside a found block into CodeMember entries, each with the comment lines just above it.
 * Methods that touch the DTE throw unless called on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;

namespace BaseTypeAnalysis {

internal static partial class BaseTypeExtractor
{
    /// <summary>
    /// Keyed by string; within this file it is only ever cleared, by ResetCache.
    /// </summary>
    private static readonly Dictionary<string, BaseTypeCacheEntry> baseTypeCache = new Dictionary<string, BaseTypeCacheEntry>();
    private static string cachedInstallPath;
    /// <summary>
    /// Separate from cachedInstallPath so that a failed or empty lookup, which leaves the path
    /// null, is also remembered and not retried.
    /// </summary>
    private static bool installPathLookedUp;
    private static CodeStyleOptions cachedOptions;
    private static readonly List<CodeMember> parsedMembers = new List<CodeMember>();

    /// <summary>
    /// Clears all parsed data.
    /// </summary>
    public static void ResetCache()
    {
        // cachedOptions keeps its value here, so LoadFormatOptions keeps returning the in-memory
        // flags rather than rereading the settings file.
        baseTypeCache.Clear();
        cachedInstallPath = null;
        installPathLookedUp = false;
        Trace.WriteLine("[CSharpBEAuto] Header cache cleared for settings reload");
    }

    /// <summary>
    /// Reads the root folder path from the registry and returns the framework folder
    /// beneath it if that folder exists. The result is looked up only once.
    /// </summary>
    private static string GetInstallPathFromRegistry()
    {
        if (installPathLookedUp)
            return cachedInstallPath;
        // Set before the try block, so a missing key, empty value, absent folder or exception all
        // fix the result at null until ResetCache runs.
        installPathLookedUp = true;

        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(StringTable.StringTable.Lookup(97164)))
            {
                if (key != null)
                {
                    var root = key.GetValue(StringTable.StringTable.Lookup(97206)) as string;
                    if (!string.IsNullOrEmpty(root))
                    {
                        // The folder is cached only if it exists on disk; otherwise the method
                        // returns null from now on.
                        var path = Path.Combine(root, StringTable.StringTable.Lookup(97232));
                        if (Directory.Exists(path))
                        {
                            cachedInstallPath = path;
                            Trace.WriteLine("[CSharpBEAuto] Found framework header search root: " + cachedInstallPath);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CSharpBEAuto] Failed to read framework path: " + ex.Message);
        }

        return cachedInstallPath;
    }

    /// <summary>
    /// Returns the settings file path under the root folder read from the registry.
    /// </summary>
    private static string GetSettingsFilePath()
    {
        // Not cached: the registry is read again on each call, and any exception is swallowed so
        // callers only ever see a path or null.
        try
        {
            using (var key = Registry.CurrentUser.OpenSubKey(StringTable.StringTable.Lookup(97164)))
            {
                if (key != null)
                {
                    var root = key.GetValue(StringTable.StringTable.Lookup(97206)) as string;
                    if (!string.IsNullOrEmpty(root))
                        return Path.Combine(root, StringTable.StringTable.Lookup(97366));
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Returns the same options object on every call after the first, whether or not the file could
    /// be read.
    /// </summary>
    private static CodeStyleOptions LoadFormatOptions()
    {
        if (cachedOptions != null)
            return cachedOptions;

        // Assigned before the file is read, so keys that are missing keep the CodeStyleOptions
        // defaults, and a read that fails partway leaves the flags parsed so far in the cache.
        cachedOptions = new CodeStyleOptions();

        // Read initial format settings on first load
        string settingsPath = GetSettingsFilePath();
        if (settingsPath == null || !File.Exists(settingsPath))
        {
            Trace.WriteLine("[CSharpBEAuto] Settings file not found for initial read, using defaults");
            return cachedOptions;
        }

        try
        {
			string[] lines = File.ReadAllLines(settingsPath, Encoding.UTF8);
			var inSection = false;
			foreach (var line in lines)
			{
				var trimmed = line.Trim();
				// Only the exact trimmed section header opens the section; any other line starting
				// with '[' closes it, so keys are read from the named section only.
				if (trimmed == StringTable.StringTable.Lookup(97472)) { inSection = true; continue; }
				if (trimmed.StartsWith("[")) { inSection = false; continue; }
				if (!inSection || string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("//") || trimmed.StartsWith("#")) continue;

				int eq = trimmed.IndexOf('=');
				// eq > 0 skips lines with no '=' and lines that start with '=', which have no key.
				if (eq > 0)
				{
					var key = trimmed.Substring(0, eq).Trim();
					var val = trimmed.Substring(eq + 1).Trim();
					// A flag is true when its value equals one accepted string exactly or another
					// case-insensitively; any other value, including an empty one, sets it false.
					// Unknown keys are ignored.
					if (key == StringTable.StringTable.Lookup(97516))
						cachedOptions.BraceOnNewLine = val == StringTable.StringTable.Lookup(97548) || val.Equals(StringTable.StringTable.Lookup(50456), StringComparison.OrdinalIgnoreCase);
					else if (key == StringTable.StringTable.Lookup(97554))
						cachedOptions.SpaceBeforeBrace = val == StringTable.StringTable.Lookup(97548) || val.Equals(StringTable.StringTable.Lookup(50456), StringComparison.OrdinalIgnoreCase);
					else if (key == StringTable.StringTable.Lookup(97590))
						cachedOptions.DeclarationOnly = val == StringTable.StringTable.Lookup(97548) || val.Equals(StringTable.StringTable.Lookup(50456), StringComparison.OrdinalIgnoreCase);
					else if (key == StringTable.StringTable.Lookup(97624))
						cachedOptions.ForwardBEWindowEvent = val == StringTable.StringTable.Lookup(97548) || val.Equals(StringTable.StringTable.Lookup(50456), StringComparison.OrdinalIgnoreCase);
				}
			}
            Trace.WriteLine(string.Format("[CSharpBEAuto] Initial read: BraceOnNewLine={0}, SpaceBeforeBrace={1}, DeclarationOnly={2}, ForwardBEWindowEvent={3}",
                cachedOptions.BraceOnNewLine, cachedOptions.SpaceBeforeBrace, cachedOptions.DeclarationOnly, cachedOptions.ForwardBEWindowEvent));
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CSharpBEAuto] Failed to read settings: " + ex.Message);
        }

        return cachedOptions;
    }

    private static void SaveFormatOptions(CodeStyleOptions cfg)
    {
        // The cache is updated before anything is written, so the new flags apply in memory even
        // if the path is missing or the write fails.
        cachedOptions = cfg;

        string settingsPath = GetSettingsFilePath();
        if (settingsPath == null)
        {
            Trace.WriteLine("[CSharpBEAuto] Settings path could not be built, skipping save");
            return;
        }

        try
        {
			var lines = new List<string>();

			bool foundSection = false;

			if (File.Exists(settingsPath))
			{
				string[] existingLines = File.ReadAllLines(settingsPath, Encoding.UTF8);
				bool inSection = false;
				foreach (var line in existingLines)
				{
					var trimmed = line.Trim();
					// When the section header is found, the header and all four key lines are
					// written at once. The old lines of the section are then dropped, because
					// inSection stays true until the next line starting with '['.
					if (trimmed == StringTable.StringTable.Lookup(97472))
					{
						inSection = true;
						foundSection = true;
						lines.Add(line);
						lines.Add(StringTable.StringTable.Lookup(98052) + (cfg.BraceOnNewLine ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
						lines.Add(StringTable.StringTable.Lookup(98086) + (cfg.SpaceBeforeBrace ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
						lines.Add(StringTable.StringTable.Lookup(98124) + (cfg.DeclarationOnly ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
						lines.Add(StringTable.StringTable.Lookup(98160) + (cfg.ForwardBEWindowEvent ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
					}
					else
					{
						// Lines of other sections and lines before any section are kept unchanged.
						// If the header appears twice, each copy is rewritten with the four lines.
						if (trimmed.StartsWith("[")) inSection = false;
						if (!inSection) lines.Add(line);
					}
				}
			}

			// Runs when the file is missing or has no section. The section is appended at the end,
			// after a blank line if the last kept line is not blank.
			if (!foundSection)
			{
				if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
					lines.Add("");
				lines.Add(StringTable.StringTable.Lookup(97472));
				lines.Add(StringTable.StringTable.Lookup(98052) + (cfg.BraceOnNewLine ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
				lines.Add(StringTable.StringTable.Lookup(98086) + (cfg.SpaceBeforeBrace ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
				lines.Add(StringTable.StringTable.Lookup(98124) + (cfg.DeclarationOnly ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
				lines.Add(StringTable.StringTable.Lookup(98160) + (cfg.ForwardBEWindowEvent ? StringTable.StringTable.Lookup(97548) : StringTable.StringTable.Lookup(1184)));
			}
			File.WriteAllLines(settingsPath, lines, Encoding.UTF8);
			Trace.WriteLine("[CSharpBEAuto] Saved settings to: " + settingsPath);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CSharpBEAuto] Failed to save settings: " + ex.Message);
            // Unlike the load path, a save failure is also shown to the user in a warning box.
            MessageBox.Show(
                "Failed to save settings:\n" + ex.Message,
                "CSharpBEAuto",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Tries to find the framework folder beside the active document's project file.
    /// Returns that folder or null.
    /// </summary>
    private static string GetProjectConfigDirectory(EnvDTE.DTE dte)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            // Any link in the chain may be null, for example when no document is open or it
            // belongs to no project; then the method returns null. Exceptions from the DTE are
            // swallowed the same way.
            var project = dte.ActiveDocument?.ProjectItem?.ContainingProject;
            if (project != null)
            {
                var projectDir = Path.GetDirectoryName(project.FullName);
                var frameworkDir = Path.Combine(projectDir, StringTable.StringTable.Lookup(620));
                if (Directory.Exists(frameworkDir))
                    return frameworkDir;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Tries to resolve an #include path. First tries the project-relative path,
    /// then falls back to the registry path.
    /// </summary>
    private static string ResolveIncludeFile(EnvDTE.DTE dte, string includeValue)
    {
        ThreadHelper.ThrowIfNotOnUIThread();

        // 1) Project-relative, for one specific include
        if (string.Equals(includeValue, StringTable.StringTable.Lookup(98476), StringComparison.OrdinalIgnoreCase))
        {
            var projectFrameworkDir = GetProjectConfigDirectory(dte);
            if (projectFrameworkDir != null)
            {
                var candidate = Path.Combine(projectFrameworkDir, StringTable.StringTable.Lookup(98476));
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        // 2) Registry root folder
        var registryRoot = GetInstallPathFromRegistry();
        if (registryRoot != null)
        {
            // Forward slashes become backslashes so include values in a/b.h form make a valid
            // Windows path under the root.
            var candidate = Path.Combine(registryRoot, includeValue.Replace('/', '\\'));
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>
    /// Finds angle-bracket #include values in the given text.
    /// </summary>
    private static List<string> ParseIncludeDirectives(string text)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(text))
            return result;

        // Splitting on '\n' alone leaves any '\r' at the end, which Trim then removes.
        var lines = text.Split('\n');
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // Match: #include <...> (angle-bracket include only)
            if (line.StartsWith(StringTable.StringTable.Lookup(98494), StringComparison.Ordinal))
            {
                // Uses the first '<' and first '>' on the line. For a line ending in <dir/x.h> //
                // note the value is dir/x.h. A line with '>' before '<', or with only quotes, adds
                // nothing.
                var openAngle = line.IndexOf('<');
                var closeAngle = line.IndexOf('>');
                if (openAngle >= 0 && closeAngle > openAngle)
                {
                    var value = line.Substring(openAngle + 1, closeAngle - openAngle - 1).Trim();
                    if (!string.IsNullOrEmpty(value))
                        result.Add(value);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Follows the includes of the active document, using the project-relative
    /// path first, then the registry path, and searches each included file for the class.
    /// </summary>
    private static string FindDeclarationInDocument(EnvDTE.DTE dte, string className, HashSet<string> visited)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            // Reads the whole current text of the active document through the DTE, so unsaved
            // edits are searched too.
            var doc = dte.ActiveDocument?.Object("TextDocument") as EnvDTE.TextDocument;
            if (doc == null)
                return null;

            var text = doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint);
            var includes = ParseIncludeDirectives(text);

            foreach (var includePath in includes)
            {
                var resolvedPath = ResolveIncludeFile(dte, includePath);
                if (resolvedPath == null)
                    continue;

                // The visited set is shared with every nested SearchFileForDeclaration call. It
                // stops include cycles, and a file reached twice is searched once.
                if (visited.Contains(resolvedPath))
                    continue;

                visited.Add(resolvedPath);

                // The first include whose subtree holds the block wins; later includes are not
                // opened.
                var result = SearchFileForDeclaration(dte, resolvedPath, className, visited);
                if (result != null)
                    return result;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("[CSharpBEAuto] Error following active document includes: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Reads a header file and checks whether it contains the block for the class.
    /// Otherwise recursively follows its nested #include directives.
    /// </summary>
    private static string SearchFileForDeclaration(EnvDTE.DTE dte, string filePath, string className, HashSet<string> visited)
    {
        ThreadHelper.ThrowIfNotOnUIThread();
        try
        {
            var fileContent = File.ReadAllText(filePath, Encoding.UTF8);

            // The file's own text is checked before any of its includes, so the nearest header in
            // depth-first order is returned.
            if (ContainsBlockFor(fileContent, className))
            {
                Trace.WriteLine("[CSharpBEAuto] Found BEGIN_MESSAGE_MAP(" + className + " - " + filePath);
                return filePath;
            }

            var includes = ParseIncludeDirectives(fileContent);
            var fileDir = Path.GetDirectoryName(filePath);

            foreach (var includePath in includes)
            {
                string resolved = null;

                // Try relative to the header's own directory
                var relative = Path.Combine(fileDir, includePath.Replace('/', '\\'));
                if (File.Exists(relative))
                    resolved = relative;
                else
                    // Try project/registry resolution
                    resolved = ResolveIncludeFile(dte, includePath);

                if (resolved != null && !visited.Contains(resolved))
                {
                    visited.Add(resolved);
                    var result = SearchFileForDeclaration(dte, resolved, className, visited);
                    if (result != null) return result;
                }
            }

			// A second pass handles quoted includes. It takes the text between the first and last
			// '"' on the line and resolves it only relative to this header's folder. GetFullPath
			// turns paths like ..\x.h into one absolute string before the visited check.
			foreach (var rawLine in fileContent.Split('\n'))
			{
				var line = rawLine.Trim();
				if (line.StartsWith(StringTable.StringTable.Lookup(98494), StringComparison.Ordinal))
				{
					var openQuote = line.IndexOf('"');
					var quoteClose = line.LastIndexOf('"');
					if (openQuote >= 0 && quoteClose > openQuote)
					{
						var candidateValue = line.Substring(openQuote + 1, quoteClose - openQuote - 1).Trim();
						var candidatePath = Path.GetFullPath(Path.Combine(fileDir, candidateValue.Replace('/', '\\')));
						if (File.Exists(candidatePath) && !visited.Contains(candidatePath))
						{
							visited.Add(candidatePath);
							var result = SearchFileForDeclaration(dte, candidatePath, className, visited);
							if (result != null) return result;
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			// An exception anywhere while scanning this file, whether reading it or building a
			// path, ends the search of this file and returns null. The caller then goes on to its
			// next include.
			Trace.WriteLine("[CSharpBEAuto] Error reading include file: " + filePath + " - " + ex.Message);
		}

        return null;
    }

    /// <summary>
    /// Checks whether the text contains a marker directly followed by the class name,
    /// a separator, and an opening brace before any semicolon.
    /// </summary>
    private static bool ContainsBlockFor(string text, string className)
    {
		const string marker1 = "_BEGIN_MESSAGE_MAP";
		const string marker2 = "BEGIN_MESSAGE_MAP";

        // marker2 is a suffix of marker1, so the second pass also finds every place the first pass
        // found; a text that fails the first marker can still match the second.
        foreach (var marker in new[] { marker1, marker2 })
        {
            int searchFrom = 0;
            while (true)
            {
                int idx = text.IndexOf(marker + className, searchFrom, StringComparison.Ordinal);
                if (idx < 0) break;

                // For example, with text BEGIN_MESSAGE_MAPFoo { and className Foo, idx is 0 and
                // afterPos is 0 + 17 + 3 = 20. That position holds a space, the '{' at 21 comes
                // before any ';', so the result is true.
                int afterPos = idx + marker.Length + className.Length;
                if (afterPos < text.Length)
                {
                    char next = text[afterPos];
                    // The name must end right here. With className Foo, a text that continues as
                    // BEGIN_MESSAGE_MAPFooBar has 'B' next, so it is rejected and the search moves
                    // on.
                    if (next == ' ' || next == '\t' || next == ':' || next == '{' || next == '\r' || next == '\n')
                    {
                        int openBrace = text.IndexOf('{', afterPos);
                        int semiPos = text.IndexOf(';', afterPos);
                        // A ';' before the first '{', as in a one-line declaration that is only a
                        // forward use of the name, is not a block.
                        if (openBrace >= 0 && (semiPos < 0 || openBrace < semiPos))
                        {
                            return true;
                        }
                    }
                }

                // Searching again from afterPos, which is past the current match, always moves
                // forward, so the loop ends once IndexOf returns -1.
                searchFrom = afterPos;
            }
        }
        return false;
    }

    /// <summary>
    /// Walks the file's lines from the line naming the class, tracking { } balance,
    /// collects the lines that precede each declaration and records every declaration
    /// whose key is not yet in the results.
    /// </summary>
    private static void ParseMethodDeclarations(string filePath, string className, string baseName, List<CodeMember> results, HashSet<string> existingKeys)
    {
		try
		{
			// The lines are split on '\n' and trimmed for tests. The untrimmed text, without its
			// trailing '\r', is kept for comments so TrimCommonIndent can see their indentation.
			var lines = File.ReadAllText(filePath, Encoding.UTF8).Split('\n');

			bool inMap = false;
			int braceLevel = 0;

			// Lines collected ahead of the next declaration
			var commentLines = new List<string>();
			bool inBlockComment = false;

			foreach (var rawLine in lines)
			{
				var line = rawLine.Trim();

				if (!inMap)
				{
					// Only consider lines that reference the target class (either pattern)
					if (line.Contains("_BEGIN_MESSAGE_MAP" + className) || line.Contains("BEGIN_MESSAGE_MAP" + className))
					{
						inMap = true;
						// If the brace is on the opening line the level starts at 1; otherwise it
						// stays 0 and the next line must bring the '{'.
						if (line.Contains("{"))
							braceLevel = 1;
						commentLines.Clear();
						inBlockComment = false;
						continue;
					}
				}

				if (inMap)
				{
					// Track brace balance
					foreach (var ch in line)
					{
						if (ch == '{') braceLevel++;
						else if (ch == '}') braceLevel--;
					}

					if (braceLevel == 0)
					{
						inMap = false;
						break;
					}

					var origLine = rawLine.TrimEnd('\r');

					// Comment lines build up in the buffer until a declaration uses them. A blank
					// line or any other non-comment line clears it, so only comments directly
					// above a declaration are attached.
					if (inBlockComment)
					{
						commentLines.Add(origLine);
						if (line.Contains(StringTable.StringTable.Lookup(43330)))
							inBlockComment = false;
					}
					else if (line.StartsWith(StringTable.StringTable.Lookup(42802), StringComparison.Ordinal))
					{
						commentLines.Add(origLine);
					}
					else if (line.StartsWith(StringTable.StringTable.Lookup(42810), StringComparison.Ordinal))
					{
						commentLines.Add(origLine);
						// Keep collecting until the closing marker is found
						if (!line.Contains(StringTable.StringTable.Lookup(43330)))
							inBlockComment = true;
					}
					else if (string.IsNullOrEmpty(line))
					{
						commentLines.Clear();
					}
					else if (line.StartsWith(StringTable.StringTable.Lookup(44608), StringComparison.Ordinal))
					{
						// Join the collected lines without their common indent
						var comment = TrimCommonIndent(commentLines);
						commentLines.Clear();
						// Drops the first eight characters of the trimmed line and works on the
						// rest. Example: if afterOn is void OnFoo(int a, int b) override,
						// parenOpen is 10, beforeParen is void OnFoo, and returnType and funcName
						// become void and OnFoo.
						var afterOn = line.Substring(8).Trim();
						var parenOpen = afterOn.IndexOf('(');
						if (parenOpen >= 0)
						{
							var beforeParen = afterOn.Substring(0, parenOpen).Trim();
							var lastSpace = beforeParen.LastIndexOf(' ');
							// A text with no space before the '(' has no return type and is
							// skipped.
							if (lastSpace >= 0)
							{
								var returnType = beforeParen.Substring(0, lastSpace).Trim();
								var funcName = beforeParen.Substring(lastSpace + 1).Trim();

								// Extract params inside the outermost parens
								int depth = 1;
								int closePos = -1;
								for (int ci = parenOpen + 1; ci < afterOn.Length; ci++)
								{
									if (afterOn[ci] == '(') depth++;
									else if (afterOn[ci] == ')')
									{
										depth--;
										if (depth == 0) { closePos = ci; break; }
									}
								}

								if (closePos >= 0)
								{
									var parameters = afterOn.Substring(parenOpen + 1, closePos - parenOpen - 1).Trim();
									var afterClose = afterOn.Substring(closePos + 1).Trim();
									var isPureVirtual = afterClose.StartsWith("= 0", StringComparison.Ordinal);
									// afterClose is already trimmed, so a match needs it to begin
									// with the word override.
									var hasOverride = System.Text.RegularExpressions.Regex.IsMatch(afterClose, @"^(\s+virtual\s+)?override");

									var matchKey = BuildSignature(funcName, parameters, isPureVirtual);
									// The key marks whether the caller already has this signature
									// declared; the member is still added, with that flag set.
									var isDeclaredInHeader = existingKeys.Contains(matchKey);
									// Duplicate keys within one parse are skipped, so the first
									// declaration with a given signature is kept.
									if (!results.Any(r => r.GetMatchKey() == matchKey))
									{
										// The display text is rebuilt from the parsed pieces,
										// while DeclarationText keeps the trimmed source line.
										var declaration = returnType + " " + funcName + "(" + parameters + ")";
										if (isPureVirtual) declaration += " = 0";
										if (hasOverride) declaration += " override";

										var member = new CodeMember();
										member.SetDeclaringBase(baseName);
										member.SetName(funcName);
										member.SetReturnType(returnType);
										member.Parameters = parameters;
										member.SetDisplaySignature(declaration);
										member.DeclarationText = line;
										member.SetIsOverride(hasOverride);
										member.IsPureVirtual = isPureVirtual;
										member.SetIsAlreadyDeclared(isDeclaredInHeader);
										member.SetMatchKey(matchKey);
										member.SetComment(comment);
										results.Add(member);
										Trace.WriteLine(string.Format("[CSharpBEAuto] Parsed macro func: {0} (inHeader={1}, cpp_lines={2})",
											declaration, isDeclaredInHeader,
											string.IsNullOrEmpty(comment) ? 0 : comment.Split('\n').Length));
									}
								}
							}
						}
					}
					else
					{
						commentLines.Clear();
					}
				}
			}
		}
		catch (Exception ex)
		{
			Trace.WriteLine("[CSharpBEAuto] Error parsing message map header: " + filePath + " - " + ex.Message);
		}
    }

    /// <summary>
    /// Strips the common minimum indentation from all lines in the buffer
    /// and joins them with newlines.
    /// </summary>
    private static string TrimCommonIndent(List<string> lines)
    {
        // Returns null, not an empty string, for an empty buffer.
        if (lines == null || lines.Count == 0) return null;

        // Find minimum indentation (in characters)
        int minIndent = int.MaxValue;
        foreach (var line in lines)
        {
            // Whitespace-only lines do not count toward the minimum. If every line is blank the
            // minimum stays int.MaxValue and is reset to 0.
            if (string.IsNullOrWhiteSpace(line)) continue;
            int indent = 0;
            // Tabs and spaces each count as one character, so mixed indentation is trimmed by
            // character count, not by visual width.
            while (indent < line.Length && (line[indent] == ' ' || line[indent] == '\t'))
                indent++;
            if (indent < minIndent) minIndent = indent;
        }
        if (minIndent == int.MaxValue) minIndent = 0;

        // Remove min indent from every line
        var trimmedLines = new List<string>(lines.Count);
        foreach (var line in lines)
        {
            // A line no longer than the minimum, which can only be one of the skipped blank lines,
            // is emptied of its whitespace rather than cut with Substring.
            if (line.Length <= minIndent)
                trimmedLines.Add(line.TrimStart(' ', '\t'));
            else
                trimmedLines.Add(line.Substring(minIndent));
        }
        // Example: lines "    // a" and "      // b" have a minimum indent of 4 and become "// a"
        // and "  // b", joined by '\n'.
        return string.Join("\n", trimmedLines);
    }
}

} // namespace
