/*
 * Manages one WPF window that shows a DeclarationTreeControl and floats over the Visual Studio
 * main window. Each public static entry point creates the shared window on first use and sets its
 * owner. It then centres and shows the window if it is hidden, restores it if minimised, activates
 * it, and finally gives the tree control a directory to load. The window can own a directory,
 * which it deletes when a different root replaces it or when the window closes. A message hook
 * added on SourceInitialized and removed on Closed turns mouse presses on a minimised frame into
 * drag-moves.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.PlatformUI;
using FileExplorer;

namespace ToolWindows
{
    sealed class SingletonToolWindow : Window
    {
        /// <summary>
        /// Shared by every static entry point. It is null until the first call and again after
        /// HandleClosed, so the next call builds a new window.
        /// </summary>
        static SingletonToolWindow instance;
        /// <summary>
        /// Zero when the main window handle could not be found, which makes CenterOnOwner fall back
        /// to the primary work area.
        /// </summary>
        IntPtr ownerHandle;
        readonly DeclarationTreeControl treeControl;
        /// <summary>
        /// Directory owned by this window, deleted recursively on replacement or close; null or
        /// empty means nothing is owned.
        /// </summary>
        string tempDirectory;
        /// <summary>
        /// Kept so that HandleClosed can remove the same hook it added.
        /// </summary>
        HwndSource hwndSource;

        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        static extern uint GetDpiForWindow(IntPtr hwnd);

        [MethodImpl(MethodImplOptions.NoInlining)]
        SingletonToolWindow()
        {
            Title = StringTable.StringTable.Lookup(1282);
            Width = 980;
            Height = 660;
            MinWidth = 820;
            MinHeight = 540;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(244, 246, 248));
            SetResourceReference(BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
            treeControl = new DeclarationTreeControl();
            Content = treeControl;
            // These handlers must be attached before the first Show, because SourceInitialized
            // fires only once, when the native window is created.
            Closed += HandleClosed;
            SourceInitialized += HandleSourceInitialized;
            StateChanged += HandleStateChanged;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowOrActivate()
        {
            // The owner is set only at creation, so later calls keep the first handle even if the
            // main window changes.
            if (instance == null)
            {
                instance = new SingletonToolWindow();
                instance.SetOwner(GetMainWindowHandle());
            }

            // Centering happens only while the window is hidden, so a visible window stays where
            // the user moved it.
            if (!instance.IsVisible)
            {
                instance.CenterOnOwner();
                instance.Show();
            }

            if (instance.WindowState == WindowState.Minimized)
            {
                instance.WindowState = WindowState.Normal;
            }

            instance.Activate();
            // Runs on every call, including when the window was already open.
            instance.OpenStartupDirectory();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetTitle(string path, string title = null)
        {
            // When both title and path are blank, the title returns to the constructor's lookup. A
            // non-blank title wins over path: for title "a", the window title becomes the prefix
            // lookup plus "a".
            if (instance == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(title))
            {
                instance.Title = StringTable.StringTable.Lookup(1294) + title;
                return;
            }

            instance.Title = string.IsNullOrWhiteSpace(path) ? StringTable.StringTable.Lookup(1282) : StringTable.StringTable.Lookup(1294) + path;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowContent(string path)
        {
            // A blank path returns before the window is created or touched.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (instance == null)
            {
                instance = new SingletonToolWindow();
                instance.SetOwner(GetMainWindowHandle());
            }

            if (!instance.IsVisible)
            {
                instance.CenterOnOwner();
                instance.Show();
            }

            if (instance.WindowState == WindowState.Minimized)
            {
                instance.WindowState = WindowState.Normal;
            }

            instance.Activate();
            instance.treeControl.LoadDirectory(path, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowWithTempDirectory(string path, string rootPath = null, string selectedPath = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (instance == null)
            {
                instance = new SingletonToolWindow();
                instance.SetOwner(GetMainWindowHandle());
            }

            var previousRootPath = instance.tempDirectory;
            // The comparison ignores case, so passing the same root again keeps its files. A null
            // rootPath still deletes the previous root and leaves no directory owned. Delete
            // failures are swallowed, so a locked directory is simply left behind.
            if (!string.IsNullOrEmpty(previousRootPath) && !string.Equals(previousRootPath, rootPath, StringComparison.OrdinalIgnoreCase))
            {
                // This deletion runs before the new tree loads, so the old root must not be the
                // path being shown.
                try { Directory.Delete(previousRootPath, true); } catch { }
            }

            instance.tempDirectory = rootPath;

            if (!instance.IsVisible)
            {
                instance.CenterOnOwner();
                instance.Show();
            }

            if (instance.WindowState == WindowState.Minimized)
            {
                instance.WindowState = WindowState.Normal;
            }

            instance.Activate();
            instance.treeControl.LoadDirectory(path, null);
            // selectedPath is passed on as is, including null.
            instance.treeControl.SelectPath(selectedPath);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandleClosed(object sender, EventArgs e)
        {
            if (hwndSource != null)
            {
                // The hook is removed first, so no messages reach WndProc while cleanup runs.
                hwndSource.RemoveHook(WndProc);
                hwndSource = null;
            }

            if (!string.IsNullOrEmpty(tempDirectory))
            {
                try { Directory.Delete(tempDirectory, true); } catch { }
                tempDirectory = null;
            }

            // A Closed event from an older window does not clear a newer instance.
            if (instance == this)
            {
                instance = null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandleSourceInitialized(object sender, EventArgs e)
        {
            hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                hwndSource.AddHook(WndProc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_NCLBUTTONDOWN = 0x00A1;
            const uint WM_SYSCOMMAND = 0x0112;
            const int HTCAPTION = 2;
            const int HTMAXBUTTON = 9;
            const int SC_DRAGMOVE = 0xF012;

            // Only while minimised, a left press on the caption or maximise-button hit-test code
            // (carried in wParam) starts the system drag-move loop. Setting handled stops default
            // processing. All other messages return zero with handled unchanged, so WPF handles
            // them normally.
            if (WindowState == WindowState.Minimized && msg == WM_NCLBUTTONDOWN)
            {
                if (wParam.ToInt32() == HTCAPTION || wParam.ToInt32() == HTMAXBUTTON)
                {
                    // Mouse capture is released first so the system move loop can take the mouse.
                    ReleaseCapture();
                    SendMessage(hwnd, WM_SYSCOMMAND, new IntPtr(SC_DRAGMOVE), IntPtr.Zero);
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OpenStartupDirectory()
        {
            treeControl.OpenStartupDirectory();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetOwner(IntPtr handle)
        {
            ownerHandle = handle;
            // A zero handle is stored but never assigned as owner, so the window stays unowned.
            if (ownerHandle != IntPtr.Zero)
            {
                var interopHelper = new WindowInteropHelper(this);
                interopHelper.Owner = ownerHandle;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void CenterOnOwner()
        {
            // Width and Height are in device-independent units, while GetWindowRect returns
            // physical pixels, so pixels are multiplied by 96/dpi. Example: at dpi 144 the scale
            // is 0.667; an owner at left 300 and width 1920 px becomes 200 and 1280, so Left = 200
            // + (1280 − 980)/2 = 350.
            var windowWidth = Width;
            var windowHeight = Height;
            const double referenceDpi = 96.0;
            NativeRect ownerRectInPixels;

            if (ownerHandle != IntPtr.Zero && GetWindowRect(ownerHandle, out ownerRectInPixels))
            {
                var dpi = GetDpiForWindow(ownerHandle);
                // GetDpiForWindow returns 0 on failure; using 96 gives a scale of 1 and avoids
                // dividing by zero.
                if (dpi == 0)
                {
                    dpi = (uint)referenceDpi;
                }
                var scale = referenceDpi / dpi;

                var ownerLeft = ownerRectInPixels.Left * scale;
                var ownerTop = ownerRectInPixels.Top * scale;
                var ownerWidth = Math.Max(0, ownerRectInPixels.Right - ownerRectInPixels.Left) * scale;
                var ownerHeight = Math.Max(0, ownerRectInPixels.Bottom - ownerRectInPixels.Top) * scale;
                // The work area of the monitor holding the owner is scaled with the owner's DPI.
                var screen = System.Windows.Forms.Screen.FromHandle(ownerHandle).WorkingArea;
                var screenLeft = screen.Left * scale;
                var screenTop = screen.Top * scale;
                var screenRight = screen.Right * scale;
                var screenBottom = screen.Bottom * scale;

                // An owner narrower than the window gives a negative difference, which Max clamps
                // to 0, aligning the window with the owner's left or top edge.
                Left = ownerLeft + Math.Max(0, (ownerWidth - windowWidth) / 2);
                Top = ownerTop + Math.Max(0, (ownerHeight - windowHeight) / 2);

                // Min is applied before Max, so if the window is wider than the work area, the
                // left edge is kept on screen.
                Left = Math.Max(screenLeft, Math.Min(Left, screenRight - windowWidth));
                Top = Math.Max(screenTop, Math.Min(Top, screenBottom - windowHeight));
                return;
            }

            Left = SystemParameters.WorkArea.Left + Math.Max(0, (SystemParameters.WorkArea.Width - windowWidth) / 2);
            Top = SystemParameters.WorkArea.Top + Math.Max(0, (SystemParameters.WorkArea.Height - windowHeight) / 2);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IntPtr GetMainWindowHandle()
        {
            try
            {
                // HWnd comes back boxed and its type can vary, so IntPtr, int and long are
                // accepted. Any other type or any exception yields zero.
                var dte = Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (dte == null || dte.MainWindow == null)
                {
                    return IntPtr.Zero;
                }

                object raw = dte.MainWindow.HWnd;
                if (raw is IntPtr)
                {
                    return (IntPtr)raw;
                }

                if (raw is int)
                {
                    return new IntPtr((int)raw);
                }

                if (raw is long)
                {
                    return new IntPtr((long)raw);
                }
            }
            catch
            {
            }

            return IntPtr.Zero;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void HandleStateChanged(object sender, EventArgs e)
        {
            // While minimised, the window cannot be resized. Every other state, including
            // Maximized, restores CanResize.
            if (WindowState == WindowState.Minimized)
            {
                ResizeMode = ResizeMode.CanMinimize;
            }
            else
            {
                ResizeMode = ResizeMode.CanResize;
            }
        }

        /// <summary>
        /// The field order matches the Win32 RECT layout that GetWindowRect fills, so it must not
        /// be reordered.
        /// </summary>
        struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
