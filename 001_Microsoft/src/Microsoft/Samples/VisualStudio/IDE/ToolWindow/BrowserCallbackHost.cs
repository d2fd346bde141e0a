/*
 * A COM-visible object that forwards navigation calls to its BrowserToolWindowControl owner, doing
 * nothing when the owner is null.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// ComVisible(true) exposes the public methods below to COM callers.
    /// </summary>
    [ComVisible(true)]
    public sealed class BrowserCallbackHost
    {
        private readonly BrowserToolWindowControl owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal BrowserCallbackHost(BrowserToolWindowControl owner)
        {
            this.owner = owner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateToFile(string filePath, int lineNumber)
        {
            if (owner != null)
            {
                owner.OpenFileAtLine(filePath, lineNumber);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NavigateToClass(string className)
        {
            // Null, empty or whitespace-only names are dropped, and the rest are trimmed, so " Foo
            // " reaches OpenClass as "Foo".
            if (owner != null && !string.IsNullOrWhiteSpace(className))
            {
                owner.OpenClass(className.Trim());
            }
        }
    }
}
