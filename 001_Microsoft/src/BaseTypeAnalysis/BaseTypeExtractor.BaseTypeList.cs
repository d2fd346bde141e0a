/*
 * Reads the base type names of a C++ class or struct through the Visual Studio code model, falling
 * back to parsing its declaration text. FindElementAtLine walks a FileCodeModel down to the
 * innermost class or struct whose span covers a given line. IsTypeDeclaration filters elements by
 * kind and by the leading keyword of their header. GetBaseTypeNames tries three sources in order
 * and stops at the first that yields names; both text sources go through ParseBaseTypeList, which
 * relies on SplitGenericArguments. Every method that touches the code model must run on the UI
 * thread, and defining TRACE keeps the Trace.WriteLine diagnostics compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Diagnostics;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.PlatformUI;
using System.Windows;
using Microsoft.VisualStudio.Shell.Events;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.Imaging;
using System.Windows.Controls;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;

namespace BaseTypeAnalysis
{
    /// <summary>
    /// Locates type declarations in the code model and reads their base type lists.
    /// </summary>
    internal static partial class BaseTypeExtractor
    {
        /// <summary>
        /// Get the C++ base type names - try code model first, fallback to text parsing
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> GetBaseTypeNames(CodeElement elem)
        {
            // EnvDTE code model objects are COM objects, so this throws unless called from the UI
            // thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            var declarations = new List<string>();

            // Method 1: Try code model children
            try
            {
                // Late binding resolves Children at run time; if that fails, the outer catch
                // leaves the list empty so the text fallbacks run.
                dynamic dynElem = elem;
                var children = dynElem.Children;
                if (children != null)
                {
                    foreach (dynamic child in (System.Collections.IEnumerable)children)
                    {
                        // Each child has its own try, so one unreadable child is logged and
                        // skipped without losing the names already collected.
                        try
                        {
                            string name = child.Name;
                            if (!string.IsNullOrWhiteSpace(name))
                            {
                                declarations.Add(name);
                                Trace.WriteLine($"[SELVOVEL++ Header] Code model child: {name}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"[SELVOVEL++ Header] Error reading child: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SELVOVEL++ Header] Error getting children: {ex.Message}");
            }

            // Any name from the code model ends the search; the text-based methods run only when
            // this produced nothing.
            if (declarations.Count > 0)
            {
                return declarations;
            }

            // Method 2: Fallback - read text from file
            Trace.WriteLine("[SELVOVEL++ Header] Code model empty, trying text-based parsing");
            try
            {
                // The text from the header start to the body start holds the base clause; if
                // either point is null, nothing is parsed and the list stays empty.
                TextPoint lineStart = elem.GetStartPoint(vsCMPart.vsCMPartHeader);
                TextPoint bodyStart = elem.GetStartPoint(vsCMPart.vsCMPartBody);

                if (lineStart != null && bodyStart != null)
                {
                    string headerText = lineStart.CreateEditPoint().GetText(bodyStart);
                    Trace.WriteLine($"[SELVOVEL++ Header] Header text: {headerText} {Environment.NewLine}");
                    // This replaces the list rather than appending to it, which is harmless
                    // because it is known to be empty here.
                    declarations = ParseBaseTypeList(headerText);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SELVOVEL++ Header] Text parsing failed: {ex.Message}");
            }

            if (declarations.Count > 0)
            {
                return declarations;
            }

            // Method 3: Last resort - fetch lines from the start of the element
            Trace.WriteLine("[SELVOVEL++ Header] Text parsing empty, trying direct document access");
            try
            {
                // Reads a fixed window of lines from the declaration's first line, so a base
                // clause wrapped over several lines can still be caught.
                var startPoint = elem.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
                int line = startPoint.Line;
                string headerText = startPoint.CreateEditPoint().GetLines(line , line + 5);

                Trace.WriteLine($"[SELVOVEL++ Header] Direct text: {headerText} {Environment.NewLine}");
                declarations = ParseBaseTypeList(headerText);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[SELVOVEL++ Header] Direct access failed: {ex.Message}");
            }

            Trace.WriteLine($"[SELVOVEL++ Header] Final declarations count: {declarations.Count}");
            // The result is never null; it is empty when all three methods fail.
            return declarations;
        }

        /// <summary>
        /// Parse C++ base classes from class declaration text
        /// Example: "class Foo : public Base1, protected Base2 {" 
        ///          -> ["Base1", "Base2"]
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> ParseBaseTypeList(string declarationText)
        {
            // An empty list, not null, is returned for null, empty or base-less input.
            var baseClasses = new List<string>();

            if (string.IsNullOrEmpty(declarationText))
            {
                return baseClasses;
            }

            // Remove newlines and extra spaces for easier parsing
            string normalized = declarationText
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Replace("\t", " ");

            // Only look at the text before the opening brace
            int bracePos = normalized.IndexOf('{');
            // Everything after the first brace is dropped, and if there is no brace the whole text
            // is kept. For example, "class Foo : Base { int x; }" becomes "class Foo : Base ".
            string beforeBrace = bracePos >= 0 ? normalized.Substring(0, bracePos) : normalized;

            // Find colon that's not part of ::
            int inheritanceColon = -1;
            // Picks the first lone colon, skipping both characters of any "::". For "struct N::S :
            // Base", the two colons after N are skipped and the colon after S is chosen.
            for (int i = 0; i < beforeBrace.Length; i++)
            {
                if (beforeBrace[i] == ':')
                {
                    // Check if it's :: (namespace) by looking at next char
                    if (i + 1 < beforeBrace.Length && beforeBrace[i + 1] == ':')
                    {
                        continue; // This is ::, skip it
                    }
                    // Check if previous char is also : (part of ::)
                    if (i > 0 && beforeBrace[i - 1] == ':')
                    {
                        continue; // This is second : in ::, skip it
                    }
                    inheritanceColon = i;
                    break;
                }
            }

            // Only the first 120 characters are logged, to keep long headers out of the trace.
            Trace.WriteLine($"[SELVOVEL++ C++Parse] inheritanceColon: {inheritanceColon}, text: {beforeBrace.Substring(0, Math.Min(120, beforeBrace.Length))}");

            if (inheritanceColon < 0)
            {
                return baseClasses; // No inheritance
            }

            // Extract everything after the colon
            string afterColon = beforeBrace.Substring(inheritanceColon + 1);

            // Split by comma to get individual base classes
            var segments = SplitGenericArguments(afterColon);

            // Worked case: " public Base1, protected Base2<int, long> " splits into "public Base1"
            // and "protected Base2<int, long>", which end up as "Base1" and "Base2<int, long>".
            foreach (var segment in segments)
            {
                string cleaned = segment.Trim();

                // Remove access specifiers
                string[] accessSpecifiers = { "public", "protected", "private", "virtual" };
                // The pass repeats until nothing is stripped, so specifiers in any order and
                // combination are removed, such as "virtual public Base" or "public virtual Base".
                bool stripped = true;
                while (stripped)
                {
                    stripped = false;
                    foreach (var spec in accessSpecifiers)
                    {
                        while (cleaned.StartsWith(spec, StringComparison.Ordinal))
                        {
                            cleaned = cleaned.Substring(spec.Length).TrimStart();
                            stripped = true;
                        }
                    }
                }

                cleaned = cleaned.Trim();
                // Segments that are empty after stripping, such as one left by a trailing comma,
                // are dropped.
                if (!string.IsNullOrEmpty(cleaned))
                {
                    baseClasses.Add(cleaned);
                }
            }

            return baseClasses;
        }

        /// <summary>
        /// Handles template syntax correctly
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> SplitGenericArguments(string text)
        {
            var result = new List<string>();
            // Counts angle-bracket nesting so that commas inside template arguments do not split a
            // base type.
            int templateDepth = 0;
            int segmentStart = 0;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '<')
                {
                    templateDepth++;
                }
                else if (c == '>')
                {
                    templateDepth--;
                }
                else if (c == ',' && templateDepth == 0)
                {
                    // A split happens only at depth exactly zero. For "A<B, C>, D", the comma at
                    // index 3 lies at depth 1 and is kept, while the comma at index 7 splits,
                    // giving "A<B, C>" and " D".
                    result.Add(text.Substring(segmentStart, i - segmentStart));
                    segmentStart = i + 1;
                }
            }

            // The last segment is added only if text follows the final comma, so empty input gives
            // an empty list and a trailing comma adds no empty segment.
            if (segmentStart < text.Length)
            {
                result.Add(text.Substring(segmentStart));
            }

            return result;
        }

        /// <summary>
        /// Check whether the element is a class or struct declaration, judged by its header text.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsTypeDeclaration(CodeElement elem)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // Only class and struct elements can qualify.
                if (elem.Kind != vsCMElement.vsCMElementClass && elem.Kind != vsCMElement.vsCMElementStruct)
                {
                    return false;
                }
                // An element whose Children cannot be read is rejected outright.
                try { var _ = elem.Children; } catch { return false; }
                try
                {
                    dynamic dynElem = elem;
                    // If ExtensionPoint is null or cannot be read, the keyword check is skipped
                    // and the element is accepted.
                    string headerText = dynElem.ExtensionPoint;

                    if (headerText != null)
                    {
                        // Skip if 'class' keyword is missing from header
                        string trimmed = headerText.TrimStart();
                        // After leading whitespace, the header must start with class, struct,
                        // template or typedef; the ordinal comparison makes this case-sensitive.
                        if (!trimmed.StartsWith("class", StringComparison.Ordinal) && !trimmed.StartsWith("struct", StringComparison.Ordinal) && !trimmed.StartsWith("template", StringComparison.Ordinal) 
                            && !trimmed.StartsWith("typedef", StringComparison.Ordinal))
                        {
                            Trace.WriteLine($"[SELVOVEL++ IsChild] Skipping element (no 'class' keyword in header): {headerText}");
                            return false;
                        }
                    }
                }
                catch
                {
                    // If we can't read header, continue with default check
                }

                return true;
            }
            catch
            {
            }

            // Reached only when reading Kind or a later step throws, so failures count as "not a
            // type".
            return false;
        }

        /// <summary>
        /// Find a class or struct by its position (line number) in the document
        /// by walking the FileCodeModel top-down by line range.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static CodeElement FindElementAtLine(FileCodeModel fileCodeModel, int lineNumber)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Any exception from the walk is swallowed, so callers get null instead.
            try { return FindElementAtLineIn(fileCodeModel.CodeElements, lineNumber); } catch { }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static CodeElement FindElementAtLineIn(CodeElements elements, int lineNumber)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (elements == null) return null;
            // Namespaces are only descended into, while classes and structs are matched against an
            // inclusive start-to-end line range measured with attributes included.
            foreach (CodeElement elem in elements)
            {
                // A failing element is skipped and the walk goes on with its siblings.
                try
                {
                    if (elem.Kind == vsCMElement.vsCMElementClass || elem.Kind == vsCMElement.vsCMElementStruct)
                    {
                        int startLine = elem.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                        int endLine = elem.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                        if (lineNumber >= startLine && lineNumber <= endLine)
                        {
                            // Recurse into children in case of class in struct in class
                            try
                            {
                                var children = elem.Children;
                                if (children != null)
                                {
                                    var found = FindElementAtLineIn(children, lineNumber);
                                    if (found != null) return found;
                                }
                            }
                            catch { }
                            Trace.WriteLine($"[SELVOVEL++ LocateClass: {elem.FullName}] {startLine}:{endLine}");
                            return elem;
                        }
                    }
                    else if (elem.Kind == vsCMElement.vsCMElementNamespace)
                    {
                        try
                        {
                            var children = elem.Children;
                            if (children != null)
                            {
                                // A namespace with no match falls through to the next sibling
                                // instead of ending the search.
                                var found = FindElementAtLineIn(children, lineNumber);
                                if (found != null) return found;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // Null means no class or struct span covers the line at this level.
            return null;
        }
    }
}
