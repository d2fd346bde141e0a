using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using WinForms = System.Windows.Forms;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Interaction logic for PlaceholderDesignerControl.xaml
    /// </summary>
    public partial class PlaceholderDesignerControl : UserControl
    {
        /// <summary>
        /// These flag and command values mirror the Win32 SWP_, RDW_ and SW_ constants passed to
        /// the native calls below.
        /// </summary>
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpShowWindow = 0x0040;
        private const uint SwpNoCopyBits = 0x0100;
        private const uint SwpAsyncWindowPos = 0x4000;

        private const uint RdwInvalidate = 0x0001;
        private const uint RdwErase = 0x0004;
        private const uint RdwAllChildren = 0x0080;
        private const uint RdwUpdateNow = 0x0100;

        private const int SwShow = 5;

        private WinForms.Panel _childPanel;
        private IntPtr _embeddedWindowHandle = IntPtr.Zero;

        /// <summary>
        /// Returns the handle of the currently embedded external window, or IntPtr.Zero if none.
        /// </summary>
        public IntPtr EmbeddedWindowHandle => _embeddedWindowHandle;

        public PlaceholderDesignerControl()
        {
            this.InitializeComponent();

            // Create the child panel once the WindowsFormsHost is loaded
            this.Loaded += (s, e) =>
            {
                // Loaded can fire again after the control is re-added to the tree;
                // EnsureChildPanel makes repeat calls no-ops, and failures here are swallowed.
                try
                {
                    EnsureChildPanel();
                }
                catch (Exception)
                {
                }
            };
        }

        /// <summary>
        /// Ensures the child panel exists and is assigned to the WindowsFormsHost.
        /// </summary>
        private void EnsureChildPanel()
        {
            // Called both from Loaded and from EmbedExternalWindow, so whichever runs first
            // creates the panel.
            if (_childPanel != null)
                return;

            _childPanel = new NativeWindowHost();
            _childPanel.SizeChanged += ChildPanel_SizeChanged;

            // Set the Child property on the WindowsFormsHost (defined in XAML as x:Name="windowsFormsHost")
            windowsFormsHost.Child = _childPanel;
        }

        /// <summary>
        /// Resizes the embedded window to fill the panel when the panel is resized.
        /// </summary>
        private void ChildPanel_SizeChanged(object sender, EventArgs e)
        {
            try
            {
                if (_embeddedWindowHandle == IntPtr.Zero || _childPanel == null)
                    return;

                int width = _childPanel.ClientSize.Width;
                int height = _childPanel.ClientSize.Height;
                // Skip zero-size layouts, such as a collapsed panel, so the embedded window is not
                // shrunk to nothing.
                if (width > 0 && height > 0)
                {
                    // The async flag keeps this call from blocking when the window belongs to
                    // another thread.
                    NativeMethods.SetWindowPos(_embeddedWindowHandle, IntPtr.Zero, 
                        0, 0, width, height, 
                        SwpNoZOrder | SwpAsyncWindowPos);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Embeds an external window handle into the child panel.
        /// The window is reparented to become a child of the panel and resized to fill it.
        /// </summary>
        public bool EmbedExternalWindow(IntPtr windowHandle)
        {
            // Every failure is reported as false rather than thrown.
            try
            {
                if (windowHandle == IntPtr.Zero)
                    return false;

                // Ensure the child panel exists
                EnsureChildPanel();
                if (_childPanel == null)
                    return false;

                // Reparent the window into our panel
                NativeMethods.SetParent(windowHandle, _childPanel.Handle);

                // Show the window
                NativeMethods.ShowWindow(windowHandle, SwShow);

                // Store the handle before resizing, because ResizeEmbeddedWindow returns early
                // while the handle is zero.
                _embeddedWindowHandle = windowHandle;

                // Resize to fill the panel
                ResizeEmbeddedWindow();

                // Redraw the embedded window
                NativeMethods.RedrawWindow(windowHandle, IntPtr.Zero, IntPtr.Zero, 
                    RdwInvalidate | RdwErase | RdwAllChildren | RdwUpdateNow);

                PersistedWindowWPFControl.HasEmbeddedWindow = true;

                // Hide the "no window loaded" overlay
                this.PlaceholderOverlay.Visibility = Visibility.Collapsed;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Resizes the embedded window to fill the child panel's client area.
        /// </summary>
        private void ResizeEmbeddedWindow()
        {
            if (_embeddedWindowHandle == IntPtr.Zero || _childPanel == null)
                return;

            // Unlike the SizeChanged path, this runs synchronously, also shows the window, and
            // discards old client contents instead of copying them.
            NativeMethods.SetWindowPos(_embeddedWindowHandle, IntPtr.Zero, 
                0, 0, _childPanel.ClientSize.Width, _childPanel.ClientSize.Height, 
                SwpNoZOrder | SwpShowWindow | SwpNoCopyBits);
        }

        /// <summary>
        /// Destroys the currently embedded window and shows the overlay again.
        /// </summary>
        public void ReleaseEmbeddedWindow()
        {
            // Calling this with nothing embedded does nothing.
            if (_embeddedWindowHandle == IntPtr.Zero)
                return;

            try
            {
                NativeMethods.DestroyWindow(_embeddedWindowHandle);

                // DestroyWindow cannot destroy a window owned by another thread, so detach it
                // from the panel in case it still exists.
                NativeMethods.SetParent(_embeddedWindowHandle, IntPtr.Zero);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even if DestroyWindow throws, so the control always returns to its empty
                // state with the overlay shown.
                _embeddedWindowHandle = IntPtr.Zero;
                this.PlaceholderOverlay.Visibility = Visibility.Visible;
            }
        }
    }
}
