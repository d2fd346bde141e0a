/*
 * Tracks one designer window by name and handle for the tool window. The window is created through
 * WindowDesignerManager and renamed or destroyed through the HostPipeClient singleton. Start only
 * raises the running flag and creates no window. Stop destroys the window with the name
 * CreateWindow or RenameCurrentWindow last recorded, then clears the handle.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Designer;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Helper class for managing UI host window operations.
    /// </summary>
    public sealed class WindowUIThread
    {
        private IntPtr windowHandle;
        private string currentWindowName = string.Empty;
        private bool isRunning;

        public IntPtr WindowHandle => windowHandle;

        public bool IsRunning { get => isRunning; private set => isRunning = value; }

        public void Start()
        {
            IsRunning = true;
        }

        public void Stop()
        {
            if (!string.IsNullOrEmpty(currentWindowName))
            {
                HostPipeClient.Instance().DestroyWindow(currentWindowName);
            }
            // The stored name is kept, so a later Stop with no new CreateWindow sends the destroy
            // request for the same name again.
            windowHandle = IntPtr.Zero;
            IsRunning = false;
        }

        public IntPtr CreateWindow(System.Xml.Linq.XElement windowElement, string windowName)
        {
            currentWindowName = windowName ?? string.Empty;
            windowHandle = WindowDesignerManager.Instance.CreateWindowFromXml(windowElement, currentWindowName);
            return windowHandle;
        }

        public void RenameCurrentWindow(string oldName, string newName)
        {
            // Empty names and renames to the same name send no request.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName == newName)
            {
                return;
            }

            HostPipeClient.Instance().RenameWindow(oldName, newName);
            // The rename request is sent even when oldName is not the tracked window. The local
            // name changes only on an exact ordinal match.
            if (string.Equals(currentWindowName, oldName, StringComparison.Ordinal))
            {
                currentWindowName = newName;
            }
        }

        public void InvokeOnUIThread(Action action)
        {
            if (action == null)
            {
                return;
            }
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The action runs synchronously on the caller's thread when there is no WPF
            // application or the caller already owns the dispatcher. Otherwise Invoke blocks until
            // the UI thread has run it.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        public static IntPtr GetVSMainWindowHandleStatic()
        {
            try
            {
                // Any exception while reading the process's main window gives IntPtr.Zero instead.
                return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }
    }
}
