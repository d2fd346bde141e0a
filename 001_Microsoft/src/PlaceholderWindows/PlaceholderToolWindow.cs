using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace PlaceholderWindows
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane,
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("3C2F3002-7B64-4D6F-A0C5-4A041D506F11")]
    internal class PlaceholderToolWindow : ToolWindowPane
    {
        /// <summary>
        /// Passed to CloseFrame on both approved close paths so they close the frame the same way.
        /// </summary>
        private const uint FrameCloseFlags = 65792u;

        private PlaceholderDesignerControl designerControl;
        private WindowFrameNotifier windowNotifier;

        internal PlaceholderDesignerControl GetDesignerControl()
        {
            return designerControl;
        }

        public PlaceholderToolWindow() :
            base(null)
        {
            this.Caption = "SELVOVEL++ design";
            this.BitmapImageMoniker = Microsoft.VisualStudio.Imaging.KnownMonikers.StatusInformation;
            designerControl = new PlaceholderDesignerControl();
            this.Content = designerControl;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            var frame = this.Frame as IVsWindowFrame;
            if (frame != null)
            {
                frame.SetProperty((int)__VSFPROPID.VSFPROPID_DocView, this);
                // The notifier, set as the frame's view helper, gets frame notifications and can
                // veto a close from its OnClose.
                windowNotifier = new WindowFrameNotifier(this);
                windowNotifier.SetWindowFrame(frame);
                frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, windowNotifier);
            }
        }

        public static PlaceholderToolWindow ShowPlaceholder(Microsoft.VisualStudio.Shell.Package package, string projectName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var window = package.FindToolWindow(typeof(PlaceholderToolWindow), 0, true) as PlaceholderToolWindow;
            if ((null == window) || (null == window.Frame))
            {
                throw new System.NotSupportedException("Cannot create tool window");
            }

            // A bare project name lacks the " - SELVOVEL++ design" suffix, so HasModifiedCaption is
            // false right after showing.
            window.Caption = projectName;

            var windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());

            return window;
        }

        /// <summary>
        /// Overriding function called when tool window is closed. 
        /// </summary>
        protected override void OnClose()
        {
            try
            {
                // Release errors are swallowed so base.OnClose always runs.
                designerControl?.ReleaseEmbeddedWindow();
            }
            catch
            {
            }
            base.OnClose();
        }

        /// <summary>
        /// Unsaved state is read only from this caption suffix. The match is ordinal and
        /// case-sensitive, and a null or empty caption counts as unmodified.
        /// </summary>
        internal bool HasModifiedCaption() =>
            !string.IsNullOrEmpty(Caption) && Caption.EndsWith(" - SELVOVEL++ design", StringComparison.Ordinal);

        /// <summary>
        /// Closes this designer window. If the contents have unsaved changes a confirmation
        /// dialog will be presented; if the user declines, this returns false without closing.
        /// Otherwise the window is closed and this returns true.
        /// </summary>
        internal bool ConfirmClose()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!HasModifiedCaption())
            {
                (Frame as IVsWindowFrame)?.CloseFrame(FrameCloseFlags);
                return true;
            }
            // Blocks the UI thread until the dialog answers; JoinableTaskFactory.Run lets
            // main-thread continuations run meanwhile instead of deadlocking.
            bool closed = ThreadHelper.JoinableTaskFactory.Run(async () => await
                PersistedWindowWPFControl.ConfirmCloseOnMainThreadAsync());
            if (closed && windowNotifier != null)
            {
                // Approval is set before CloseFrame so the notifier's OnClose lets this close
                // through without asking again.
                windowNotifier.AllowClose();
                (Frame as IVsWindowFrame)?.CloseFrame(FrameCloseFlags);
            }
            return closed;
        }

        /// <summary>
        /// Vetoes frame closes while the caption marks unsaved changes, and reissues the close once
        /// the user confirms.
        /// </summary>
        private sealed class WindowFrameNotifier : IVsWindowFrameNotify3
        {
            private readonly PlaceholderToolWindow owner;
            private IVsWindowFrame windowFrame;
            private bool closeApproved;

            internal void AllowClose() => closeApproved = true;

            public WindowFrameNotifier(PlaceholderToolWindow owner)
            {
                this.owner = owner;
            }

            public void SetWindowFrame(IVsWindowFrame frame) => windowFrame = frame;

            /// <summary>
            /// Returning S_OK lets the frame close; E_FAIL cancels the close.
            /// </summary>
            public int OnClose(ref uint pgrfSaveOptions)
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                if (closeApproved)
                {
                    // Approval is one-shot: it is cleared so a later close is checked again.
                    closeApproved = false;
                    return VSConstants.S_OK;
                }
                if (!owner.HasModifiedCaption())
                {
                    // Cleanup runs here only on the unmodified path.
                    PersistedWindowWPFControl.Cleanup();
                    return VSConstants.S_OK;
                }
                // The current close is cancelled at once. If the user confirms, the close is
                // reissued with approval set, and it re-enters OnClose through the branch above.
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        bool confirmed = await PersistedWindowWPFControl.ConfirmCloseOnMainThreadAsync();
                        if (confirmed)
                        {
                            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                            closeApproved = true;
                            windowFrame?.CloseFrame(FrameCloseFlags);
                        }
                    }
                    catch
                    {
                    }
                });
                return VSConstants.E_FAIL;
            }

            /// <summary>
            /// Other frame notifications are accepted with no action.
            /// </summary>
            public int OnShow(int fShow) => VSConstants.S_OK;
            public int OnSize(int x, int y, int cx, int cy) => VSConstants.S_OK;
            public int OnDockableChange(int fDockable, int x, int y, int cx, int cy) => VSConstants.S_OK;
            public int OnMove(int x, int y, int cx, int cy) => VSConstants.S_OK;
        }
    }
}
