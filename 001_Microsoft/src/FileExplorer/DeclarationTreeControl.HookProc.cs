/*
 * Declares a private callback delegate, nested in DeclarationTreeControl, that takes a Win32 MSG.
 */
using System;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : UserControl
    {
        /// <summary>
        /// The MSG is passed by ref, so a callback can change it in place.
        /// </summary>
        private delegate IntPtr HookProc(int nCode, IntPtr wParam, ref MSG msg);
    }
}
