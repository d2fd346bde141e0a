using System;
using System.Runtime.InteropServices;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        [DllImport("user32.dll")] internal static extern IntPtr SetParent(IntPtr child, IntPtr newParent);
        [DllImport("user32.dll")] internal static extern bool ShowWindow(IntPtr hWnd, int command);
        [DllImport("user32.dll")] internal static extern bool RedrawWindow(IntPtr hWnd, IntPtr updateRect, IntPtr updateRegion, uint flags);
        [DllImport("user32.dll")] internal static extern bool DestroyWindow(IntPtr hWnd);
    }
}
