using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Designer;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;

namespace EventBindings
{
    /// <summary>
    /// Binds or unbinds an object's event handler in its window's C++ source (the window's
    /// CppFilePath). A handler is the event's declaration (the host's signature, e.g.
    /// "virtual void 事件_被单击(int x)") defined under the name object_event.
    /// </summary>
    internal static class BindingService
    {
        public static bool ToggleEventBinding(string windowName, string objectName, string objectType, HostPipeClient.WindowDescriptor eventInfo)
        {
            string path = WindowDesignerManager.Instance.GetLoadedWindow(windowName)?.CppFilePath;
            if (string.IsNullOrEmpty(path) || eventInfo == null)
            {
                return false;
            }
            return ToggleEventBinding(path, objectName, eventInfo.WindowName, eventInfo.ClassName);
        }

        public static HashSet<string> GetBoundEvents(string windowName, string objectName, string objectType)
        {
            return GetBoundEvents(WindowDesignerManager.Instance.GetLoadedWindow(windowName)?.CppFilePath, objectName);
        }

        public static HashSet<string> GetDefaultEvents(string windowName, string objectName, string objectType)
        {
            return GetBoundEvents(windowName, objectName, objectType);
        }

        internal static HashSet<string> GetBoundEvents(string sourcePath, string objectName)
        {
            HashSet<string> bound = new HashSet<string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            {
                return bound;
            }
            string prefix = objectName + "_";
            foreach (Match match in Regex.Matches(File.ReadAllText(sourcePath), @"(?<![\p{L}\p{N}_])" + Regex.Escape(prefix) + @"(?<event>[\p{L}\p{N}_]+)\s*\([^;{}]*\)\s*\{"))
            {
                bound.Add(match.Groups["event"].Value);
            }
            return bound;
        }

        /// <summary>
        /// Removes the handler's definition when it is there, else appends one with an empty body.
        /// True when the file changed.
        /// </summary>
        internal static bool ToggleEventBinding(string sourcePath, string objectName, string eventName, string signature)
        {
            string text = File.Exists(sourcePath) ? File.ReadAllText(sourcePath) : string.Empty;
            string handler = objectName + "_" + eventName;
            Match head = Regex.Match(text, @"^[^\r\n;{}]*(?<![\p{L}\p{N}_])" + Regex.Escape(handler) + @"\s*\([^;{}]*\)\s*\{", RegexOptions.Multiline);
            if (head.Success)
            {
                int close = BlockRemoval.BlockRemover.FindMatchingCloseBrace(text, head.Index + head.Length - 1);
                int end = close < 0 ? text.Length : close + 1;
                while (end < text.Length && (text[end] == '\r' || text[end] == '\n')) end++;
                text = text.Remove(head.Index, end - head.Index);
            }
            else
            {
                string declaration = Regex.Replace(signature ?? ("void " + eventName + "()"), @"^\s*(virtual|static)\s+", string.Empty);
                declaration = Regex.Replace(declaration, @"\s*(override|=\s*0)?\s*;?\s*$", string.Empty);
                declaration = Regex.Replace(declaration, @"(?<![\p{L}\p{N}_])" + Regex.Escape(eventName) + @"(?=\s*\()", handler);
                string newLine = text.Contains("\n") && !text.Contains("\r\n") ? "\n" : "\r\n";
                if (text.Length > 0 && !text.EndsWith("\n", StringComparison.Ordinal))
                {
                    text += newLine;
                }
                text += declaration + newLine + "{" + newLine + "}" + newLine;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sourcePath)));
            File.WriteAllText(sourcePath, text, new UTF8Encoding(true));
            return true;
        }
    }
}
