/*
 * Tool window pane that hosts a PlaceholderDesignerControl and makes the user confirm before the
 * frame closes. OnToolWindowCreated registers the pane as the document view and installs the
 * nested HtmlFrameNotify as view helper, so frame notifications such as OnClose reach it. A
 * caption ending in "*" marks the window as dirty. When the frame tries to close, HtmlFrameNotify
 * refuses, runs the confirmation asynchronously, and on confirmation sets a one-shot bypass flag
 * and closes the frame again; the next OnClose then lets it through. PromptToClose follows the
 * same bypass-then-close path, but blocks while it asks.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Imaging;

namespace PersistedToolWindow
{
    /// <summary>
    /// Self-contained tool window pane for HTML output.
    /// </summary>
    [Guid("3C2F3002-7B64-4D6F-A0C5-4A041D506F11")]
    internal class PlaceholderToolWindow : ToolWindowPane
    {
        private readonly PlaceholderDesignerControl designerControl;
        private HtmlFrameNotify frameNotifier;

        internal PlaceholderDesignerControl Designer => this.designerControl;
        public PlaceholderToolWindow() : base(null)
        {
            this.Caption = "BEV - HTML Views";
            this.BitmapImageMoniker = KnownMonikers.StatusInformation;

            this.designerControl = new PlaceholderDesignerControl();
            this.Content = this.designerControl;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();

            IVsWindowFrame frame = this.Frame as IVsWindowFrame;
            if (frame != null)
            {
                frame.SetProperty((int)__VSFPROPID.VSFPROPID_DocView, this);
                // The notifier keeps the owner so it can read IsDirty, and keeps the frame so it
                // can close it again after the user confirms.
                this.frameNotifier = new HtmlFrameNotify(this);
                this.frameNotifier.SetFrame(frame);
                frame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this.frameNotifier);
            }
        }

        /// <summary>
        /// Shows the tool window and returns a reference to this pane.
        /// </summary>
        public static PlaceholderToolWindow ShowWindow(Microsoft.VisualStudio.Shell.Package package, string caption)
        {
            ThreadHelper.ThrowIfNotOnUIThread("Show");

            PlaceholderToolWindow findPane = package.FindToolWindow(typeof(PlaceholderToolWindow), 0, true) as PlaceholderToolWindow;
            if ((null == findPane) || (null == findPane.Frame))
            {
                throw new NotSupportedException("Cannot create the designer window");
            }
            findPane.Caption = caption;

            // Show fails with an exception rather than a return code, so callers only receive a
            // pane that is visible.
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)findPane.Frame).Show());

            return findPane;
        }

        protected override void OnClose()
        {
            // Errors while releasing the embedded window are ignored so that base.OnClose still
            // runs.
            try { this.designerControl?.ReleaseEmbeddedWindow(); } catch { }
            base.OnClose();
        }

        internal bool IsDirty()
        {
            // For example, "Report*" counts as dirty, while "Report", an empty caption or a null
            // caption does not.
            return !string.IsNullOrEmpty(Caption) && Caption.EndsWith("*", StringComparison.Ordinal);
        }

        internal bool PromptToClose()
        {
            ThreadHelper.ThrowIfNotOnUIThread("SaveFile");
            // A clean window returns true at once, without prompting and without closing the
            // frame.
            if (!IsDirty()) return true;
            // Run blocks the UI thread until the save confirmation completes.
            bool confirmed = ThreadHelper.JoinableTaskFactory.Run(async () => await PersistedWindowWPFControl.ConfirmSaveAsync());
            // With no notifier installed, the answer is still returned but the frame is not
            // closed.
            if (confirmed && this.frameNotifier != null)
            {
                // AllowClose sets the bypass flag so the OnClose raised by this CloseFrame passes
                // once.
                this.frameNotifier.AllowClose();
                if (Frame is IVsWindowFrame f) f.CloseFrame(0x00010100);
            }
            return confirmed;
        }

        /// <summary>
        /// Receives OnClose notification - prompts user to save, waits for confirmation, then closes.
        /// </summary>
        private sealed class HtmlFrameNotify : IVsWindowFrameNotify3
        {
            private readonly PlaceholderToolWindow owner;
            private IVsWindowFrame frame;
            /// <summary>
            /// bypassPrompt is one-shot and is cleared by the OnClose that uses it, while
            /// closeInProgress rejects further close requests while a prompt is pending.
            /// </summary>
            private bool bypassPrompt;
            private bool closeInProgress;

            internal void AllowClose() => bypassPrompt = true;
            public HtmlFrameNotify(PlaceholderToolWindow owner) => this.owner = owner;
            public void SetFrame(IVsWindowFrame frame) => this.frame = frame;
            /// <summary>
            /// Always returns E_FAIL unless bypassed, so this close is refused; any actual close
            /// happens later from the asynchronous block.
            /// </summary>
            public int OnClose(ref uint f)
            {
                ThreadHelper.ThrowIfNotOnUIThread("HtmlFrameNotify.OnClose");
                if (bypassPrompt) { bypassPrompt = false; return VSConstants.S_OK; }
                if (closeInProgress) return VSConstants.E_FAIL;
                closeInProgress = true;
                // Dirtiness is read now, before the asynchronous work starts.
                bool dirty = owner.IsDirty();
                _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    string savedState = null;
                    try
                    {
                        try
                        {
                            // The state is loaded before prompting and is saved back in the
                            // finally block whatever the outcome.
                            savedState = await PersistedWindowWPFControl.LoadStateAsync();
                            bool confirmed;
                            if (dirty)
                            {
                                confirmed = await PersistedWindowWPFControl.ConfirmSaveAsync();
                            }
                            else
                            {
                                // A clean window calls ConfirmClose and is treated as confirmed
                                // without a save prompt.
                                PersistedWindowWPFControl.ConfirmClose();
                                confirmed = true;
                            }

                            if (confirmed)
                            {
                                // Called after the user confirmed closing
                                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                                // Set before CloseFrame so the re-entrant OnClose returns S_OK and
                                // clears the flag.
                                bypassPrompt = true;
                                frame?.CloseFrame(0x00010100);
                            }
                        }
                        catch (Exception) { }
                    }
                    finally
                    {
                        // Save failures are ignored, and the flag is reset only after switching
                        // back to the main thread so that it is only changed on the UI thread.
                        try { await PersistedWindowWPFControl.SaveStateAsync(savedState); } catch (Exception) { }
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        closeInProgress = false;
                    }
                });
                return VSConstants.E_FAIL;
            }
            /// <summary>
            /// The remaining frame notifications are accepted without any action.
            /// </summary>
            public int OnDockableChange(int f, int x, int y, int w, int h) => VSConstants.S_OK;
            public int OnMove(int x, int y, int w, int h) => VSConstants.S_OK;
            public int OnShow(int f) => VSConstants.S_OK;
            public int OnSize(int x, int y, int w, int h) => VSConstants.S_OK;
        }
    }
}
