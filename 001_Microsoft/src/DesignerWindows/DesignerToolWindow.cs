/*
 * Hosts a WindowDesignerControl in a tool window pane, and keeps two static, lock-guarded maps
 * from window name to numeric instance id and to the open pane, so static callers can find, open,
 * rename and close designers by name. OpenWindowDesigner loads a window's XML and opens the pane
 * through OpenDesigner, which maps the name to an id and shows the frame. It then starts the
 * pane's WindowUIThread, which creates the window whose handle the designer embeds. The frame's
 * show and hide notifications drive isShown, the shared activePane and an activation counter that
 * lets deferred dispatcher work drop itself once stale.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using VSThreading = Microsoft.VisualStudio.Shell.ThreadHelper;
using Strings = StringTable.StringTable;

namespace DesignerWindows
{
    /// <summary>
    /// Tool window that hosts the window designer control inside a Visual Studio tool window pane.
    /// </summary>
    [Guid("8D3F4A21-9C7E-4B6D-A5F3-2E1C8B9D4F7A")]
    internal class DesignerToolWindow : ToolWindowPane, IVsWindowFrameNotify3
    {
        /// <summary>
        /// Holds the counter value taken when a show notification arrives. Both callbacks run later
        /// on the dispatcher and return early if the pane was hidden or shown again in between,
        /// since either bumps owner.activationCounter past this version. Example: a show sets the
        /// counter to 3 and a hide makes it 4, so a queued callback holding 3 does nothing.
        /// </summary>
        private sealed class ActivationState
        {
            public DesignerToolWindow owner;
            public int activationVersion;

            internal void FocusDesignerIfCurrent() {
                if (!owner.isShown || activationVersion != owner.activationCounter)
                    return;
                // Queued at Render priority by OnShow, so it runs ahead of the ContextIdle
                // callback below.
                owner.designer?.ShowOverlayThenRefresh();
            }

            internal void RaiseOpenedAndActivate() {
                if (!owner.isShown || activationVersion != owner.activationCounter)
                    return;
                // NotifyDocumentOpened raises the event only when both name and path are set;
                // exceptions from the title bar activation are swallowed so they do not escape the
                // dispatcher callback.
                owner.NotifyDocumentOpened();
                try { owner.designer?.ForceActivateTitleBar(); } catch { }
            }
        }

        /// <summary>
        /// Name to the instance id passed to FindToolWindow. Ids come from nextWindowId and are
        /// never handed out twice, so a name opened again after CloseWindow removed it gets a new
        /// id.
        /// </summary>
        private static readonly Dictionary<string, int> windowIdsByName = new Dictionary<string, int>();
        /// <summary>
        /// Filled by the FilePath and WindowName setters and emptied per name in OnClose. Each
        /// dictionary is locked on itself wherever it is read or written.
        /// </summary>
        private static readonly Dictionary<string, DesignerToolWindow> panesByName = new Dictionary<string, DesignerToolWindow>();
        private static int nextWindowId = 0;
        /// <summary>
        /// Set when a pane is shown and cleared when it is hidden or closed; FindActiveWindow falls
        /// back to it when the shell selection yields no designer pane.
        /// </summary>
        private static DesignerToolWindow activePane;

        private readonly WindowDesignerControl designer;
        private WindowUIThread uiThread;
        private string filePath;
        private string windowName;
        private bool isShown;
        /// <summary>
        /// Incremented on every show and every hide notification; ActivationState compares its
        /// captured copy against it.
        /// </summary>
        private int activationCounter;
        /// <summary>
        /// Once the user accepts the close dialog, later close requests on this pane skip the
        /// dialog.
        /// </summary>
        private bool closeConfirmed;

        public static event Action<string, string> DocumentOpened;

        public static event Action<string> DocumentClosed;

        /// <summary>
        /// Must run on the UI thread, because RegisterSaveCommandTarget throws otherwise. The
        /// static DirtyStateChanged subscription is removed in OnClose; until then the static event
        /// holds a reference to this pane.
        /// </summary>
        public DesignerToolWindow() : base(null)
        {
            Caption = Strings.Lookup(113938);
            BitmapImageMoniker = KnownMonikers.StatusInformation;
            designer = new WindowDesignerControl
            {
            };
            Content = designer;
            RegisterSaveCommandTarget();
            WindowDesignerManager.DirtyStateChanged += OnDirtyStateChanged;
        }

        public WindowDesignerControl Designer {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return designer; }
        }

        public WindowUIThread UiThread {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return uiThread; }
        }

        public string FilePath {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return filePath; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set {
                // Re-registers the pane under its current name; while windowName is empty nothing
                // is registered.
                filePath = value;
                lock (panesByName) {
                    if (!string.IsNullOrEmpty(windowName)) panesByName[windowName] = this;
                }
            }
        }

        public string WindowName {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return windowName; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set {
                // Pushes the name to the designer, refreshes the caption and registers under the
                // new key. A previous key is left in the map, which is why RenameWindow moves the
                // entry itself.
                windowName = value;
                designer?.SetWindowName(value);
                UpdateCaption();
                lock (panesByName) {
                    if (!string.IsNullOrEmpty(windowName)) panesByName[windowName] = this;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetFilePathByName(string name) {
            lock (panesByName) {
                // Returns null for an unknown name; a null name makes the dictionary lookup throw.
                if (panesByName.TryGetValue(name, out var pane))
                    return pane.FilePath;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> GetOpenWindowNames() {
            lock (panesByName) {
                // Copies the keys under the lock so callers such as CloseAllWindows can iterate
                // while OnClose removes entries.
                return new List<string>(panesByName.Keys);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DesignerToolWindow FindActiveWindow()
        {
            // Lookup order: the selection service's current window frame, then that frame's
            // DocView if it is a designer pane (set in OnToolWindowCreated), then any registered
            // pane whose Frame is that frame. Failing those, it returns activePane if visible,
            // then the first visible registered pane in dictionary order, else null.
            ThreadHelper.ThrowIfNotOnUIThread(Strings.Lookup(141270));
            try
            {
                if (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsShellMonitorSelection)) is IVsMonitorSelection
                    vsMonitorSelection && vsMonitorSelection.GetCurrentElementValue((uint)VSConstants.VSSELELEMID.SEID_WindowFrame, out var pvarValue) ==
                    0)
                {
                    var vsWindowFrame = pvarValue as IVsWindowFrame;
                    if (vsWindowFrame != null)
                    {
                        if (vsWindowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var pvar) == 0 &&
                            pvar is DesignerToolWindow
                            framePane)
                        {
                            return framePane;
                        }
                        lock (panesByName) {
                            foreach (DesignerToolWindow pane in panesByName.Values) {
                                if (ReferenceEquals(pane.Frame, vsWindowFrame) ||
                                    Equals(pane.Frame, vsWindowFrame))
                                    return pane;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (panesByName) {
                if (IsPaneVisible(activePane))
                    return activePane;
                foreach (var pane2 in panesByName.Values) {
                    if (IsPaneVisible(pane2))
                        return pane2;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only if the pane is shown and visible (both window frame and contents).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsPaneVisible(DesignerToolWindow pane)
        {
            // Visible means shown, with a non-null, visible designer control, and a frame whose
            // IsVisible returns S_OK.
            if (pane == null || !pane.isShown || pane.designer == null || !pane.designer.IsVisible)
                return false;
            // Also check whether the frame itself is visible
            var frame = pane.Frame as IVsWindowFrame;
            return frame != null && frame.IsVisible() == VSConstants.S_OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasActiveWindow() {
            ThreadHelper.ThrowIfNotOnUIThread(Strings.Lookup(141318));
            return FindActiveWindow() != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsActiveDesignerDirty()
        {
            ThreadHelper.ThrowIfNotOnUIThread(Strings.Lookup(141378));
            DesignerToolWindow pane = FindActiveWindow();
            if (pane == null)
            {
                return false;
            }
            // A pane without a designer counts as clean; otherwise the manager is asked by window
            // name.
            bool? dirty = pane.designer == null ? null : WindowDesignerManager.Instance.HasUnsavedChanges(pane.windowName);
            return dirty == true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCaption() {
            // Caption is the name plus one of two looked-up suffixes, chosen by unsaved state. An
            // empty name restores the default caption the constructor set.
            if (!string.IsNullOrEmpty(windowName)) {
                bool flag = WindowDesignerManager.Instance.HasUnsavedChanges(windowName);
                Caption = (flag
                    ? (windowName + Strings.Lookup(141454))
                    : (windowName + Strings.Lookup(141440)));
            } else {
                Caption = Strings.Lookup(113938);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDirtyStateChanged(string name, bool dirty)
        {
            // Events for other windows are ignored; the caption is set on the main thread
            // whichever thread raised the event, and scheduling errors are swallowed.
            if (name == windowName)
                try { VSThreading.JoinableTaskFactory.RunAsync(async () => { await VSThreading.JoinableTaskFactory.SwitchToMainThreadAsync(); UpdateCaption(); }); } catch (Exception) { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            // FindActiveWindow reads DocView back to recognise this pane; ViewHelper lets the
            // frame deliver its IVsWindowFrameNotify3 calls here.
            if (Frame is IVsWindowFrame vsFrame)
            {
                vsFrame.SetProperty((int)__VSFPROPID.VSFPROPID_DocView, this);
                vsFrame.SetProperty((int)__VSFPROPID.VSFPROPID_ViewHelper, this);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OnShow(int fShow)
        {
            // Show or tab activation: mark shown, become activePane, bump the counter and capture
            // it, mark this designer active and restack. Two callbacks are queued, the overlay
            // refresh at Render priority and the open event at ContextIdle. Any other fShow value
            // falls through to S_OK.
            if (fShow == (int)__FRAMESHOW.FRAMESHOW_WinShown || fShow == (int)__FRAMESHOW.FRAMESHOW_TabActivated)
            {
                isShown = true;
                activePane = this;
                var state = new ActivationState { owner = this, activationVersion = ++activationCounter };
                PersistedWindowWPFControl.SetWindowDesignerTabActive(true);
                DesignerRegistry.WindowDesignerRegistry.SetActiveDesigner(designer, true, false);
                designer?.RestackWindows();
                designer?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render,
                    new Action(state.FocusDesignerIfCurrent));
                designer?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(state.RaiseOpenedAndActivate));
            }
            else if (fShow == (int)__FRAMESHOW.FRAMESHOW_WinHidden || fShow == (int)__FRAMESHOW.FRAMESHOW_TabDeactivated)
            {
                // Hide or tab deactivation shows the snapshot overlay, clears activePane only if
                // it is this pane, and bumps the counter so callbacks already queued by OnShow do
                // nothing.
                designer?.ShowSnapshotOverlay();
                isShown = false;
                if (activePane == this) activePane = null;
                activationCounter++;
                PersistedWindowWPFControl.SetWindowDesignerTabActive(false);
                DesignerRegistry.WindowDesignerRegistry.SetActiveDesigner(designer, false, true);
            }

            return VSConstants.S_OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OnMove(int x, int y, int w, int h) { return VSConstants.S_OK; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OnSize(int x, int y, int w, int h) { return VSConstants.S_OK; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OnDockableChange(int fDockable, int x, int y, int w, int h) { return VSConstants.S_OK; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int OnClose(ref uint pgrfSaveOptions)
        {
            // No dialog when the close was already confirmed or the pane has no window name.
            if (closeConfirmed || string.IsNullOrEmpty(windowName))
                return VSConstants.S_OK;
            var choice = WindowDesignerManager.Instance.ShowSingleCloseConfirmationDialog(windowName, Strings.Lookup(141470));
            if (choice)
                closeConfirmed = true;
            // E_ABORT is a failure code, so a declined dialog makes CloseWindow's
            // ErrorHandler.Failed check return early with the id kept.
            return choice ? VSConstants.S_OK : VSConstants.E_ABORT;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnCreate() { base.OnCreate(); }
        public override bool SearchEnabled {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return false; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnClose()
        {
            // Teardown order: unhook the dirty event and deactivate the designer, then release the
            // embedded window and stop the UI thread with errors ignored. After that it drops the
            // name entry, raises DocumentClosed, clears activePane and calls the base. The id
            // mapping is left for CloseWindow to remove.
            WindowDesignerManager.DirtyStateChanged -= OnDirtyStateChanged;
            DesignerRegistry.WindowDesignerRegistry.SetActiveDesigner(designer, false, false);
            try { designer?.ReleaseEmbeddedWindow(); } catch { }
            try { uiThread?.Stop(); } catch { }
            lock (panesByName) {
                if (!string.IsNullOrEmpty(windowName) && panesByName.ContainsKey(windowName))
                    panesByName.Remove(windowName);
            }
            if (!string.IsNullOrEmpty(windowName))
                DocumentClosed?.Invoke(windowName);
            if (activePane == this) activePane = null;
            base.OnClose();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyDocumentOpened()
        {
            // Called by OpenDesigner and by the ContextIdle callback of each activation, so
            // listeners can get this event more than once for one pane.
            if (!string.IsNullOrEmpty(windowName) && !string.IsNullOrEmpty(filePath))
                DocumentOpened?.Invoke(windowName, filePath);
        }

        /// <summary>
        /// Opens (or focuses) the designer tool window for the given window name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DesignerToolWindow OpenDesigner(Package contextPackage, string primaryResourceName)
        {
            // Returns null for a null package, or when FindToolWindow with create set yields no
            // pane or no frame. The same name always maps to the same id while it stays open, so a
            // second call returns the existing pane instead of creating one.
            ThreadHelper.ThrowIfNotOnUIThread(Strings.Lookup(131348));
            if (contextPackage == null) return null;

            int instanceId = GetWindowId(primaryResourceName);
            var paneObj = contextPackage.FindToolWindow(
                typeof(DesignerToolWindow), instanceId, true);
            var pane = paneObj as DesignerToolWindow;
            if (pane == null || pane.Frame == null) return null;

            // Setting the name before Show registers the pane and sets its caption; a failed Show
            // throws through ThrowOnFailure.
            pane.WindowName = primaryResourceName;
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)pane.Frame).Show());

            pane.NotifyDocumentOpened();
            return pane;
        }

        /// <summary>
        /// Opens a window's design document: loads its XML, opens its designer pane, has the host
        /// program create the window and embeds it in the pane.
        /// </summary>
        public static DesignerToolWindow OpenWindowDesigner(Package contextPackage, string windowName, string projectPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            WindowDesignerManager.WindowXmlData data = WindowDesignerManager.Instance.LoadWindowData(windowName, projectPath);
            // Returns null when the data or its root element is missing, and the pane without
            // embedding when it has no designer.
            if (data?.RootElement == null) return null;
            DesignerToolWindow pane = OpenDesigner(contextPackage, data.WindowName);
            if (pane?.designer == null) return pane;
            pane.designer.SetXmlFilePath(data.XmlFilePath);
            // Embedding happens only while the designer holds no window handle, so reopening an
            // embedded window just shows it. A zero handle embeds nothing; a failed embed has the
            // host destroy the created window by name.
            if (pane.designer.EmbeddedWindowHandle == IntPtr.Zero)
            {
                pane.StartUiThread();
                IntPtr handle = pane.uiThread.CreateWindow(data.RootElement, data.WindowName);
                if (handle != IntPtr.Zero && !pane.designer.EmbedExternalWindow(handle, data.RootElement))
                    global::Designer.HostPipeClient.Instance().DestroyWindow(data.WindowName);
            }
            return pane;
        }

        internal WindowDesignerControl GetPersistedControl() => designer;

        /// <summary>
        /// A non-zero cookie marks the target as registered; being static, one registration serves
        /// every pane.
        /// </summary>
        private static uint saveCommandTargetCookie;

        /// <summary>
        /// Save and Save Project Item reach the active designer through a priority command target,
        /// registered once; it refuses every command while no designer pane is active.
        /// </summary>
        private static void RegisterSaveCommandTarget()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (saveCommandTargetCookie != 0) return;
            // If the registration service is unavailable the cookie stays zero, so the next pane
            // constructed tries again.
            if (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsRegisterPriorityCommandTarget)) is IVsRegisterPriorityCommandTarget registry)
                registry.RegisterPriorityCommandTarget(0, new ToolWindowCommands.ToolWindowCommandTarget(), out saveCommandTargetCookie);
        }

        public string GetUueClassName() => windowName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetWindowId(string name)
        {
            // Example: the first name asked gets 0, the next 1, and asking for the first again
            // returns 0. If CloseWindow then removes the first name, asking for it yields 2.
            lock (windowIdsByName)
            {
                if (windowIdsByName.TryGetValue(name, out var value))
                {
                    return value;
                }
                int id = nextWindowId++;
                windowIdsByName[name] = id;
                return id;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CloseWindow(Package contextPackage, string primaryResourceName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(Strings.Lookup(141526));
            lock (windowIdsByName)
            {
                // Unknown names return at once; FindToolWindow is called with create off, so no
                // pane is made just to close it.
                if (!windowIdsByName.TryGetValue(primaryResourceName, out var value))
                {
                    return;
                }
                if ((contextPackage.FindToolWindow(typeof(DesignerToolWindow), value, false) as DesignerToolWindow)?.Frame is IVsWindowFrame
                    vsWindowFrame)
                {
                    // A declined close keeps the frame open, so its id mapping stays.
                    if (ErrorHandler.Failed(vsWindowFrame.CloseFrame(0x10100)))
                        return;
                }
                // Reached when the frame closed or no pane or frame was found; in both cases the
                // name loses its id.
                windowIdsByName.Remove(primaryResourceName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CloseAllWindows(Package contextPackage)
        {
            ThreadHelper.ThrowIfNotOnUIThread(Strings.Lookup(141556));
            if (contextPackage == null)
            {
                return;
            }
            // Iterates a snapshot of pane names; a failure on one window does not stop the rest,
            // and names whose close was declined keep their ids.
            foreach (string item in GetOpenWindowNames())
            {
                try
                {
                    CloseWindow(contextPackage, item);
                }
                catch (Exception)
                {
                    // Ignore close failures for stale panes.
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartUiThread()
        {
            // Created and started once per pane, on first call; OpenWindowDesigner calls this
            // before asking the thread to create the window.
            if (uiThread == null)
            {
                uiThread = new WindowUIThread();
                uiThread.Start();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RenameWindow(string oldName, string newName)
        {
            // Empty or identical names do nothing. Both maps are moved synchronously under their
            // locks, so lookups by the new name work immediately; the pane updates run later on
            // the main thread.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName == newName) return;
            DesignerToolWindow pane = null;
            lock (panesByName) {
                if (panesByName.TryGetValue(oldName, out pane)) {
                    panesByName.Remove(oldName);
                    panesByName[newName] = pane;
                }
            }
            lock (windowIdsByName) {
                if (windowIdsByName.TryGetValue(oldName, out var existing)) {
                    windowIdsByName.Remove(oldName);
                    windowIdsByName[newName] = existing;
                }
            }
            if (pane != null) {
                try { VSThreading.JoinableTaskFactory.RunAsync(async () => {
                    await VSThreading.JoinableTaskFactory.SwitchToMainThreadAsync();
                    string diskPath = null;
                    if (!string.IsNullOrEmpty(pane.filePath)) {
                        try {
                            var dir = Path.GetDirectoryName(pane.filePath);
                            var nameOnly = Path.GetFileNameWithoutExtension(pane.filePath);
                            var ext = Path.GetExtension(pane.filePath);
                            // The stored path follows the rename only when its file name without
                            // extension equals the old name. Example: dir\Main.xml with old Main
                            // and new Settings becomes dir\Settings.xml. Only the stored path
                            // changes here; no file is moved.
                            if (string.Equals(nameOnly, oldName, StringComparison.Ordinal)) {
                                diskPath = Path.Combine(dir, newName + ext);
                                pane.filePath = diskPath;
                            }
                        } catch { }
                    }
                    if (!string.IsNullOrEmpty(diskPath)) {
                        try { pane.designer?.SetXmlFilePath(diskPath); } catch { }
                    }
                    // The hosted window is renamed first, then the WindowName setter updates the
                    // designer, the caption and the registration under the new name.
                    try { pane.uiThread?.RenameCurrentWindow(oldName, newName); } catch { }
                    pane.WindowName = newName;
                }); } catch (Exception) { }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DesignerToolWindow GetWindowByName(string name) {
            lock (panesByName) {
                // Returns null when no pane is registered under the name.
                if (panesByName.TryGetValue(name, out var value))
                    return value;
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void Dispose(bool disposing)
        {
            // Adds nothing to the base disposal; event unhooking and thread shutdown are done in
            // OnClose.
            base.Dispose(disposing);
        }
    }
}
