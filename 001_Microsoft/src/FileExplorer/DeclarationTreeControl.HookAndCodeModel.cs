using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.PlatformUI;
using System.Windows.Input;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : UserControl
    {
        /// <summary>
        /// isReady guards the static ThemeChanged subscription, so Loaded firing again does not
        /// subscribe twice.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void OnLoaded(object sender, RoutedEventArgs e) { activeInstance = this; InstallHook(); if (!isReady) { VSColorTheme.ThemeChanged += OnThemeChanged; isReady = true; } ApplyBrowserColors(); }
        /// <summary>
        /// The static ThemeChanged event would otherwise keep this control referenced. activeInstance
        /// is cleared only if it still holds this instance.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void OnUnloaded(object sender, RoutedEventArgs e) { if (isReady) { VSColorTheme.ThemeChanged -= OnThemeChanged; isReady = false; } if (activeInstance == this) { activeInstance = null; } UninstallHook(); ClearPreview(); }
        /// <summary>
        /// Reinstalls after an unload; InstallHook returns early when a hook already exists.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) { activeInstance = this; InstallHook(); ApplyFocusColors(true); }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) { activeInstance = this; ApplyFocusColors(false); }
        /// <summary>
        /// Resource references, not fixed brushes, so the colors follow later theme changes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void ApplyFocusColors(bool focused) { if (searchBox == null) { return; } searchBox.SetResourceReference(Control.BackgroundProperty, focused ? SearchControlColors.FocusedBackgroundBrushKey : SearchControlColors.UnfocusedBrushKey); searchBox.SetResourceReference(Control.ForegroundProperty, focused ? SearchControlColors.FocusedBackgroundTextBrushKey : SearchControlColors.UnfocusedTextBrushKey); searchBox.SetResourceReference(Control.BorderBrushProperty, focused ? SearchControlColors.FocusedBorderBrushKey : SearchControlColors.UnfocusedBorderBrushKey); }
        /// <summary>
        /// A non-zero handle makes this a no-op, so repeated load and focus events never install a
        /// second hook. The delegate is kept in a static field so it stays referenced while
        /// unmanaged code holds the callback.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static void InstallHook() { if (hookHandle != IntPtr.Zero) { return; } hookDelegate = KeyboardHookProc; hookHandle = SetWindowsHookEx(3, hookDelegate, IntPtr.Zero, GetCurrentThreadId()); }

        /// <summary>
        /// Ctrl+C taken from the queue for the preview browser would be eaten by the host's
        /// accelerators, so it is turned into WM_NULL and the selection is copied here.
        /// </summary>
        private static IntPtr KeyboardHookProc(int code, IntPtr wParam, ref System.Windows.Interop.MSG msg)
        {
            DeclarationTreeControl control = activeInstance;
            if (code >= 0 && wParam == (IntPtr)1 && msg.message == 0x0100 && (int)msg.wParam == 0x43 && GetKeyState(0x11) < 0
                && control != null && control.browser.IsHandleCreated && IsChild(control.browser.Handle, msg.hwnd))
            {
                msg.message = 0;
                control.Dispatcher.BeginInvoke(new Action(DelegateCache.Instance.CopyActiveDocumentText));
            }
            return CallNextHookEx(hookHandle, code, wParam, ref msg);
        }

        private static void UninstallHook()
        {
            if (hookHandle == IntPtr.Zero) { return; }
            UnhookWindowsHookEx(hookHandle);
            hookHandle = IntPtr.Zero;
            hookDelegate = null;
        }

        /// <summary>
        /// lineNumber is 1-based. Attribute and #if lines above the declaration come first. Then up
        /// to 12 lines are taken, stopping at the first line containing '{' or, for members, ending
        /// in ';'. Blank lines are dropped, and type headers lose everything from the first '{'.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetSignatureText(IList<string> lines, int lineNumber, bool isTypeHeader) { if (lines == null || lines.Count == 0 || lineNumber <= 0 || lineNumber > lines.Count) { return string.Empty; } List<string> attributes = CollectAttributeLines(lines, lineNumber); List<string> body = new List<string>(); for (int index = lineNumber - 1; index < lines.Count; index++) { string line = lines[index]; body.Add(line.TrimEnd()); string trimmed = line.Trim(); if ((isTypeHeader && trimmed.Contains("{")) || (!isTypeHeader && (trimmed.Contains("{") || trimmed.EndsWith(";", StringComparison.Ordinal))) || body.Count >= 12) { break; } } string text = string.Join(Environment.NewLine, attributes.Concat(body).Select(entry => entry.TrimEnd()).Where(entry => !string.IsNullOrWhiteSpace(entry))); int braceIndex = text.IndexOf('{'); if (isTypeHeader && braceIndex >= 0) { text = text.Substring(0, braceIndex).TrimEnd(); } return text.Trim(); }
        /// <summary>
        /// Walks upward from the line above the declaration and stops at the first blank line or
        /// the first line not starting with "[", "#if" or "#endif". "#ifdef" also matches the "#if"
        /// prefix. Insert(0) keeps file order.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static List<string> CollectAttributeLines(IList<string> lines, int lineNumber) { List<string> result = new List<string>(); for (int index = lineNumber - 2; index >= 0; index--) { string trimmed = lines[index].Trim(); if (string.IsNullOrWhiteSpace(trimmed) || (!trimmed.StartsWith("[", StringComparison.Ordinal) && !trimmed.StartsWith("#if", StringComparison.Ordinal) && !trimmed.StartsWith("#endif", StringComparison.Ordinal))) { break; } result.Insert(0, lines[index].TrimEnd()); } return result; }
        /// <summary>
        /// Class is checked before struct, and each cut keeps the keyword. For example
        /// "template&lt;typename T&gt; class Foo : Base {" becomes "template&lt;typename T&gt;
        /// class", and "struct S" becomes "struct".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static string TrimTypeHeader(string text) { if (string.IsNullOrWhiteSpace(text)) { return string.Empty; } string result = text.Replace("\r\n", "\n").Replace('\r', '\n').Trim(); int braceIndex = result.IndexOf('{'); if (braceIndex >= 0) { result = result.Substring(0, braceIndex).TrimEnd(); } int classIndex = result.IndexOf("class ", StringComparison.Ordinal); if (classIndex >= 0) { result = result.Substring(0, classIndex + "class ".Length).TrimEnd(); } int structIndex = result.IndexOf("struct ", StringComparison.Ordinal); if (structIndex >= 0) { result = result.Substring(0, structIndex + "struct ".Length).TrimEnd(); } return result.Trim(); }
        /// <summary>
        /// The qualifier is removed only when "::" comes before '('. "void IFoo::Run(int x)"
        /// becomes "void Run(int x)". Without any '(' the signature is returned unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static string StripInterfaceQualifier(string signature, string interfaceName) { if (string.IsNullOrWhiteSpace(signature) || string.IsNullOrWhiteSpace(interfaceName)) { return signature; } int qualifierIndex = signature.IndexOf("::", StringComparison.Ordinal); if (qualifierIndex <= 0) { return signature; } if (signature.IndexOf('(') <= qualifierIndex) { return signature; } string prefix = signature.Substring(0, qualifierIndex); int spaceIndex = prefix.LastIndexOf(' '); if (spaceIndex < 0) { return signature.Substring(qualifierIndex + 2).TrimStart(); } return prefix.Substring(0, spaceIndex + 1) + signature.Substring(qualifierIndex + 2).TrimStart(); }
        /// <summary>
        /// Text ending in ';' or '}' or starting with '{' is kept as is. "int x" becomes "int x;".
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static string EnsureStatementTerminator(string statement) { if (string.IsNullOrWhiteSpace(statement)) { return string.Empty; } string trimmed = statement.Trim(); if (trimmed.EndsWith(";", StringComparison.Ordinal) || trimmed.EndsWith("}", StringComparison.Ordinal) || trimmed.StartsWith("{", StringComparison.Ordinal)) { return trimmed; } return trimmed + ";"; }
        /// <summary>
        /// Returns 0 when the code model throws. 0 is below the 1-based range, so the signature and
        /// preceding-line readers return empty text for it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static int GetStartLine(CodeElement element) { ThreadHelper.ThrowIfNotOnUIThread("GetStartLine"); try { return element.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line; } catch { return 0; } }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static int GetEndLine(CodeElement element) { ThreadHelper.ThrowIfNotOnUIThread("GetEndLine"); try { return element.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line; } catch { return 0; } }
        /// <summary>
        /// Only two blocks are returned. If the previous line ends in "::", lines are gathered
        /// upward through the first one containing "template", or to the top of the file. If it
        /// starts with "[", the contiguous run of such lines is returned. Otherwise the result is
        /// empty.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static string GetPrecedingTemplateOrAttributeLines(IList<string> lines, int lineNumber) { if (lines == null || lineNumber <= 1 || lineNumber > lines.Count + 1) { return string.Empty; } int index = lineNumber - 2; if (index < 0) { return string.Empty; } if (lines[index].TrimEnd().EndsWith("::", StringComparison.Ordinal)) { List<string> block = new List<string>(); for (; index >= 0; index--) { block.Insert(0, lines[index].TrimEnd()); if (lines[index].Contains("template")) { break; } } return string.Join(Environment.NewLine, block).Trim(); } if (lines[index].TrimStart().StartsWith("[", StringComparison.Ordinal)) { List<string> attributes = new List<string>(); for (; index >= 0; index--) { if (!lines[index].TrimStart().StartsWith("[", StringComparison.Ordinal)) { break; } attributes.Insert(0, lines[index].TrimEnd()); } return string.Join(Environment.NewLine, attributes).Trim(); } return string.Empty; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string FormatEntry(string kind, string name, string signature, int line)
        {
            string normalized = signature ?? string.Empty;
            normalized = normalized.Replace("__attribute__", string.Empty).Replace("\n", " ").Trim();
            // One Replace pass only halves runs of spaces, so it repeats: four spaces become two,
            // then one.
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return kind + '\u001f' + name + '\u001f' + line + '\u001f' + normalized;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetElementKindName(vsCMElement kind)
        {
            switch (kind)
            {
                case vsCMElement.vsCMElementNamespace: return "namespace";
                case vsCMElement.vsCMElementClass: return "class";
                case vsCMElement.vsCMElementStruct: return "struct";
                case vsCMElement.vsCMElementUnion: return "union";
                case vsCMElement.vsCMElementEnum: return "enum";
                case vsCMElement.vsCMElementFunction: return "function";
                case vsCMElement.vsCMElementVariable: return "variable";
                case vsCMElement.vsCMElementProperty: return "property";
                default:
                    // Kind 2000 is labelled typedef. Other unnamed kinds fall back to the enum
                    // name without its prefix, so vsCMElementModule gives "Module".
                    if ((int)kind == 2000) { return "typedef"; }
                    return kind.ToString().Replace("vsCMElement", string.Empty);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ResolveElementLabel(CodeElement element, string kindName, string parentKindName, string parentName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("DetectCodeKind");

            if (kindName == "namespace" || kindName == "class" || kindName == "struct" || kindName == "union" || kindName == "enum" || kindName == "typedef")
            {
                return kindName;
            }

            bool classLike = parentKindName == "class" || parentKindName == "struct" || parentKindName == "union";

            if (element.Kind == vsCMElement.vsCMElementFunction)
            {
                if (classLike)
                {
                    string functionName = element.Name ?? string.Empty;
                    // A function named like its containing type counts as a constructor. The name
                    // checks run before the static test.
                    if (functionName == parentName) { return "constructor"; }
                    if (functionName.StartsWith("~", StringComparison.Ordinal)) { return "destructor"; }
                    if (functionName.StartsWith("operator", StringComparison.Ordinal)) { return "operator"; }

                    bool isStatic = false;
                    // IsShared is read dynamically, and any failure is treated as non-static.
                    try { object target = element; isStatic = (bool)((dynamic)target).IsShared; } catch { }
                    return isStatic ? "static-method" : "method";
                }

                return "function";
            }

            if (element.Kind == vsCMElement.vsCMElementVariable)
            {
                if (classLike)
                {
                    bool isStatic = false;
                    try { object target = element; isStatic = (bool)((dynamic)target).IsShared; } catch { }
                    return isStatic ? "static-field" : "field";
                }

                return "variable";
            }

            return kindName;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetAccessModifier(CodeElement element)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetAccess");
            try
            {
                // Any other access value, or an element without Access, gives null.
                switch ((vsCMAccess)((dynamic)element).Access)
                {
                    case vsCMAccess.vsCMAccessPublic: return "public";
                    case vsCMAccess.vsCMAccessProtected: return "protected";
                    case vsCMAccess.vsCMAccessPrivate: return "private";
                    default: return null;
                }
            }
            catch
            {
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetStringMember(CodeElement element, string memberName)
        {
            ThreadHelper.ThrowIfNotOnUIThread("GetClassName");
            try
            {
                object target = element;
                object value = null;
                // Only "Parent" is read, and a Parent value that is not a string yields null.
                if (memberName == "Parent")
                {
                    value = ((dynamic)target).Parent;
                }

                return value as string;
            }
            catch
            {
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static List<string> ReadFileLines(string path)
        {
            using (StreamReader reader = new StreamReader(path, true))
            {
                // Normalising CRLF and CR lets every file split the same way. A trailing newline
                // leaves a final empty entry: "a\r\nb\n" gives "a", "b", "".
                return reader.ReadToEnd().Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').ToList();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string IndentLines(string text, string indent)
        {
            if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Every line gets the prefix, including empty ones; a null indent counts as empty.
            return string.Join(Environment.NewLine, lines.Select(line => (indent ?? string.Empty) + line));
        }
    }
}
