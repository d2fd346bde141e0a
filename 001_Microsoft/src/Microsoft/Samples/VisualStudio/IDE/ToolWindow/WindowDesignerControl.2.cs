/*
 * Hosts a separate top-level window inside the designer panel and turns it into a design surface.
 * EmbedExternalWindow hides the window, rewrites its Win32 styles from the window's XML
 * properties, reparents and sizes it by the DPI scale, then reloads child controls and properties
 * before showing it. TryEmbedLegacyWindow also subclasses the window so that HandleSubclassMessage
 * keeps it drawn active, blocks closing and moving, and turns resize drags into an outline that
 * writes the new logical size back to the XML. The other helpers hit-test screen points, work out
 * where a new child control goes and snap its position to an 8-pixel grid. GetDpiScale converts
 * between logical and device pixels.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Xml.Linq;

#pragma warning disable CA1416

#pragma warning disable CS0436

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl
    {
        /// <summary>获取当前窗口的 DPI 缩放比例（96 DPI 为 1）</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private double GetDpiScale()
        {
            // Any failure, such as a destroyed handle, is swallowed, and the scale falls back to
            // 1.
            try
            {
                nint hwnd;
                // The embedded window is measured first because it is the window whose pixels are
                // being scaled. The design panel is used only before anything is embedded.
                if (this.embeddedWindowHandle != IntPtr.Zero)
                {
                    hwnd = this.embeddedWindowHandle;
                }
                else
                {
                    System.Windows.Forms.Panel panel = designSurface;
                    hwnd = (panel == null) ? IntPtr.Zero : panel.Handle;
                }

                // With no handle at all, 1 is returned.
                if (hwnd != IntPtr.Zero)
                {
                    // GetDpiForWindow returns 0 when it cannot answer. In that case the Graphics
                    // DpiX of the same window is used instead. For example, 144 DPI gives 1.5 and
                    // 120 DPI gives 1.25.
                    uint dpi = GetDpiForWindow(hwnd);
                    if (dpi > 0u)
                        return dpi / 96d;

                    using (Graphics graphics = Graphics.FromHwnd(hwnd))
                    {
                        return graphics.DpiX / 96d;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 1d;
        }

        /// <summary>把逻辑像素换算为设备像素（至少为 1）</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int ToDeviceUnits(double value)
        {
            // The scale is read again on every call. Halves round away from zero, and the result
            // is never below 1. At scale 1.25, a value of 6 becomes 7.5 and rounds to 8. A value
            // of 0 still becomes 1.
            return Math.Max(1, (int)Math.Round(value * GetDpiScale(), MidpointRounding.AwayFromZero));
        }

        /// <summary>判断属性值是否表示“是”</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsTrueString(string value)
        {
            // Compares against four string-table entries. The first ignores case. The other three
            // are ordinal: the second uses string.Equals and the last two use the == operator. Any
            // other value counts as false.
            return string.Equals(value, LookupStrings.StringTable.Lookup(50464), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, LookupStrings.StringTable.Lookup(139950), StringComparison.Ordinal)
                || value == LookupStrings.StringTable.Lookup(135118)
                || value == LookupStrings.StringTable.Lookup(97556);
        }

        /// <summary>
        /// 嵌入外部窗口到设计器面板
        /// </summary>
        /// <param name="windowHandle">要嵌入的窗口句柄</param>
        /// <param name="windowElement">窗口XML元素</param>
        /// <param name="refreshPropertyPanelOnDeferredSelection">延迟选择时是否刷新属性面板</param>
        /// <returns>嵌入是否成功</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool EmbedExternalWindow(IntPtr windowHandle, XElement windowElement, bool refreshPropertyPanelOnDeferredSelection = true)
        {
            // Carries the owner and the refresh flag to the selection step, which is queued only
            // after embedding succeeds. If an early return or exception happens, it is never
            // queued.
            DeferredSelection deferred = new DeferredSelection();
            deferred.Owner = this;
            deferred.refreshPropertyPanelOnDeferredSelection = refreshPropertyPanelOnDeferredSelection;
            try
            {
                // Nothing is changed when any precondition fails; designedWindowName must already be
                // set, because it keys every manager and registry call below.
                if (windowHandle == IntPtr.Zero || designSurface == null || designSurface.IsDisposed || string.IsNullOrEmpty(this.designedWindowName))
                    return false;

                // 嵌入前先隐藏窗口
                ShowWindow(windowHandle, 0);

                // 存储窗口元素信息
                this.windowElement = windowElement;

                // The background colour falls back to 0xF0F0F0 when the effective property value
                // has no integer prefix. It is pushed to the registry before any styling so the
                // surface is painted consistently.
                var wm = WindowDesignerManager.Instance;
                int backColor = 0xF0F0F0;
                if (!WindowDesignerManager.TryParseIntegerPrefix(
                        wm.GetEffectivePropertyValue(windowElement, LookupStrings.StringTable.Lookup(139962), LookupStrings.StringTable.Lookup(139974)), out backColor))
                    backColor = 0xF0F0F0;

                DesignerServices.ComponentRegistry.Instance().SetDesignBackground(this.designedWindowName, backColor);

                // 从窗口元素获取属性
                string[] sizeParts = (windowElement?.Attribute(LookupStrings.StringTable.Lookup(137872))?.Value ?? LookupStrings.StringTable.Lookup(139994)).Split(',');
                // The size attribute is split on commas. Fields 2 and 3 are the width and height
                // in logical pixels, with defaults of 380 and 250. For example, "10,20,400,300"
                // gives 400×300. A value with fewer than four fields keeps the defaults.
                float originalWidth = (sizeParts.Length > 2 && float.TryParse(sizeParts[2], out float width)) ? width : 380f;
                float originalHeight = (sizeParts.Length > 3 && float.TryParse(sizeParts[3], out float height)) ? height : 250f;

                // Taken once here, so the position and size below use one consistent factor.
                double dpiScale = GetDpiScale();

                // 边框选项：0=无边框，1/3=可调边框，其他=固定边框
                int minOpt;
                // An unparseable border option becomes 2. That option keeps a caption, adds no
                // thick frame and adds no tool-window style.
                if (!WindowDesignerManager.TryParseIntegerPrefix(
                        wm.GetEffectivePropertyValue(windowElement, LookupStrings.StringTable.Lookup(140024), LookupStrings.StringTable.Lookup(140032)), out minOpt))
                    minOpt = 2;

                // Each flag is resolved from the effective property value with a fallback and then
                // tested by IsTrueString.
                bool hasSysMenu = IsTrueString(
                    wm.GetEffectivePropertyValue(windowElement, LookupStrings.StringTable.Lookup(140038), LookupStrings.StringTable.Lookup(50464)));
                bool allowMinimize = IsTrueString(
                    wm.GetEffectivePropertyValue(windowElement, LookupStrings.StringTable.Lookup(140050), LookupStrings.StringTable.Lookup(50450)));
                bool allowMaximize = IsTrueString(
                    wm.GetEffectivePropertyValue(windowElement, LookupStrings.StringTable.Lookup(140064), LookupStrings.StringTable.Lookup(50450)));

                // 清除 WS_POPUP | WS_CAPTION | WS_SYSMENU | WS_THICKFRAME | WS_MINIMIZEBOX | WS_MAXIMIZEBOX，加上 WS_CHILD | WS_CLIPSIBLINGS
                int gWndStyle = GetWindowLong(windowHandle, -16);
                // Index -16 is GWL_STYLE. The mask keeps every bit except the ones named in the
                // comment above, including the scroll-bar bits.
                gWndStyle &= 0x7F30FFFF;
                gWndStyle |= 0x42000000;

                // Border option 0 leaves the window without a caption, so the system menu and
                // min/max boxes are not added either. For example, option 3 with all flags true
                // gives a caption, system menu, min/max boxes and a thick frame.
                if (minOpt != 0)
                {
                    gWndStyle |= 0x00C00000; // WS_CAPTION
                    if (hasSysMenu) gWndStyle |= 0x00080000; // WS_SYSMENU
                    if (allowMinimize) gWndStyle |= 0x00020000; // WS_MINIMIZEBOX
                    if (allowMaximize) gWndStyle |= 0x00010000; // WS_MAXIMIZEBOX
                    if (minOpt == 1 || minOpt == 3) gWndStyle |= 0x00040000; // WS_THICKFRAME
                }

                // Index -20 below is GWL_EXSTYLE. The ex-style is rebuilt from scratch in the same
                // way: options 3 and 4 add the tool-window bit back after every edge bit is
                // cleared.
                SetWindowLong(windowHandle, -16, gWndStyle);

                // 清除 WS_EX_DLGMODALFRAME | WS_EX_TOOLWINDOW | WS_EX_CLIENTEDGE | WS_EX_STATICEDGE
                int exWndSTyle = GetWindowLong(windowHandle, -20);
                exWndSTyle &= ~0x20281;
                if (minOpt == 3 || minOpt == 4)
                    exWndSTyle |= 0x80; // WS_EX_TOOLWINDOW
                // Styles are changed before SetParent so the window already carries the child
                // style when it moves under the design panel.
                SetWindowLong(windowHandle, -20, exWndSTyle);

                // 设置窗口为这个工具窗口的子窗口
                SetParent(windowHandle, designSurface.Handle);

                // 禁用系统菜单中的最小化、最大化命令
                nint systemMenu = GetSystemMenu(windowHandle, false);
                // EnableMenuItem with flags 3 (grayed and disabled) is applied to SC_MINIMIZE and
                // SC_MAXIMIZE. DrawMenuBar then redraws the non-client area.
                if (systemMenu != IntPtr.Zero)
                {
                    uint disabledFlags = 3u;
                    EnableMenuItem(systemMenu, 0xF020u, disabledFlags);
                    EnableMenuItem(systemMenu, 0xF030u, disabledFlags);
                    DrawMenuBar(windowHandle);
                }

                // 直接使用原始窗口尺寸，按 DPI 换算后设置位置并刷新边框
                SetWindowPos(windowHandle, IntPtr.Zero,
                    (int)Math.Round(10 * dpiScale), (int)Math.Round(10 * dpiScale),
                    (int)Math.Round(originalWidth * dpiScale), (int)Math.Round(originalHeight * dpiScale),
                    0x24u);

                // The handle must be stored before AttachEmbeddedWindow and before later
                // GetDpiScale calls, which then measure this window instead of the panel.
                this.embeddedWindowHandle = windowHandle;
                AttachEmbeddedWindow();

                // Both overlays are created once, on the root ancestor (GA_ROOT) of the design
                // panel, and are reused by later embeddings.
                if (outlineOverlay == null)
                    outlineOverlay = new BorderOverlay.LayeredBorderWindow(GetAncestor(designSurface.Handle, 2u));
                if (activeOverlay == null)
                    activeOverlay = new BorderOverlay.LayeredBorderWindow(GetAncestor(designSurface.Handle, 2u));

                // The remote size is kept in logical pixels and marked unsynced. The timers
                // started next presumably reconcile it.
                this.remoteWidth = (int)Math.Round(originalWidth, MidpointRounding.AwayFromZero);
                this.remoteHeight = (int)Math.Round(originalHeight, MidpointRounding.AwayFromZero);
                this.isSizeSynced = false;
                this.hostTimer.Start();
                this.idleTimer.Start();

                // The map is keyed by native window handle. It is cleared and refilled so controls
                // from a previous embedding do not remain, and a repeated handle keeps the last
                // control.
                this.childControls.Clear();
                DesignerEnvironment.DesignerEnvironmentHelper.RegisterDesigner(this);

                // 创建现有子控件
                foreach (var child in WindowDesignerManager.Instance.CreateExistingChildControls(this.designedWindowName))
                {
                    childControls[child.WindowHandle] = child;
                }

                // Properties are applied only after every child exists, and the z-order is
                // restored afterwards.
                ApplyAllPropertiesFromXml(false, false);
                DesignerServices.ComponentRegistry.Instance().RestoreControlZOrder(this.designedWindowName);
                UiUpdateLock.ResetCache();
                PaintSuspender.ClearSnapshot();

                // 完成嵌入后再显示窗口
                ShowWindow(windowHandle, 5);
                DesignerServices.ComponentRegistry.Instance().ForceActivate(this.designedWindowName);
                RefreshBGColorSnapshotRowIfNeeded();
                // Selection runs at Background priority, after the work already queued on the
                // dispatcher, such as layout from the show and activation above.
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(deferred.ApplyDeferredSelection));
                return true;
            }
            catch (Exception)
            {
                // On failure the same caches are cleared as on success. The window may be left
                // hidden or partly restyled, and false is returned.
                UiUpdateLock.ResetCache();
                PaintSuspender.ClearSnapshot();
                return false;
            }
        }

        /// <summary>嵌入外部窗口并挂接窗口过程（旧方法）</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [Obsolete("Window embedding and subclassing execute in BEWin32.host.exe.")]
        private bool TryEmbedLegacyWindow(IntPtr windowHandle, XElement windowElement)
        {
            // Unlike EmbedExternalWindow, this path checks IsWindow, does not need a designed
            // window name and does not read the border or menu properties.
            try
            {
                if (windowHandle == IntPtr.Zero || !IsWindow(windowHandle))
                    return false;

                if (designSurface == null || designSurface.IsDisposed)
                    return false;

                // 存储窗口元素信息
                this.windowElement = windowElement;

                // The coordinates below use truncating casts, not rounding. At scale 1.25, the
                // 10-pixel offset becomes 12.
                double dpiScale = GetDpiScale();

                string[] sizeParts = (windowElement?.Attribute(LookupStrings.StringTable.Lookup(137872))?.Value ?? LookupStrings.StringTable.Lookup(139994)).Split(',');
                float originalWidth = (sizeParts.Length > 2 && float.TryParse(sizeParts[2], out float width)) ? width : 380f;
                float originalHeight = (sizeParts.Length > 3 && float.TryParse(sizeParts[3], out float height)) ? height : 250f;

                int screenAbsLeft = (int)(10 * dpiScale);
                int screenAbsTop = (int)(10 * dpiScale);
                int screenAbsW = (int)(originalWidth * dpiScale);
                int screenAbsH = (int)(originalHeight * dpiScale);

                // SetParent returns zero on failure. The method then returns before any style is
                // changed, so the window stays top-level.
                if (SetParent(windowHandle, designSurface.Handle) == IntPtr.Zero)
                {
                    int nParentErr = Marshal.GetLastWin32Error();
                    return false;
                }

                // 去掉 WS_POPUP，加上 WS_CHILD | WS_CAPTION | WS_THICKFRAME
                int style = GetWindowLong(windowHandle, -16);
                // Clearing the sign bit removes WS_POPUP.
                style &= int.MaxValue;
                style |= 0x40C40000;
                SetWindowLong(windowHandle, -16, style);
                // Flags 0x27 are NOSIZE, NOMOVE, NOZORDER and FRAMECHANGED. Only the frame is
                // recalculated, and MoveWindow sets the real bounds next.
                SetWindowPos(windowHandle, IntPtr.Zero, 0, 0, 0, 0, 0x27u);

                MoveWindow(windowHandle, screenAbsLeft, screenAbsTop, screenAbsW, screenAbsH, true);
                ShowWindow(windowHandle, 5);

                this.embeddedWindowHandle = windowHandle;
                AttachEmbeddedWindow();

                // The delegate is kept in a field because native code holds only its function
                // pointer. Without this reference, the garbage collector could free it while the
                // window still calls it. The previous procedure (index -4, GWLP_WNDPROC) is saved
                // for every CallWindowProc.
                this.wndProcDelegate = new WindowProc(HandleSubclassMessage);
                this.originalWndProc = SetWindowLongPtr(windowHandle, -4,
                    Marshal.GetFunctionPointerForDelegate<WindowProc>(this.wndProcDelegate));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>嵌入窗口的子类化窗口过程：保持激活外观，并以拖动框方式处理调整大小</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private nint HandleSubclassMessage(nint hWnd, uint msg, nint wParam, nint lParam)
        {
            // Messages that return early skip the original procedure. All other messages, and any
            // branch that throws, fall through to the final CallWindowProc.
            try
            {
                // WM_NCACTIVATE：始终按激活状态绘制
                if (msg == 134u)
                {
                    // The message is forwarded with wParam forced to 1 so the caption is painted
                    // active, even when focus is elsewhere.
                    CallWindowProc(this.originalWndProc, hWnd, msg, (IntPtr)1, lParam);
                    return (IntPtr)1;
                }
                // WM_LBUTTONUP：重新绘制为激活状态
                if (msg == 514u)
                {
                    // Falls through afterwards, so the button-up is still delivered normally.
                    SendMessage(hWnd, 134u, (IntPtr)1, IntPtr.Zero);
                }
                // WM_MOUSEACTIVATE
                if (msg == 33u)
                {
                    // MA_ACTIVATE (1) is returned without the original procedure.
                    return (IntPtr)1;
                }
                // WM_NCLBUTTONDOWN
                if (msg == 161u)
                {
                    // The original procedure still runs after this call, so normal title-bar
                    // dragging is not suppressed here.
                    OnTitleBarMouseDown(hWnd);
                }

                // WM_NCHITTEST：右下角区域作为调整大小的把手
                if (msg == 132u)
                {
                    // lParam packs screen coordinates as signed 16-bit halves. The short casts
                    // keep negative values on monitors left of or above the primary one.
                    int packed = (int)(long)lParam;
                    short x = (short)(packed & 0xFFFF);
                    short y = (short)((packed >> 16) & 0xFFFF);
                    if (GetWindowRect(hWnd, out RECT rect))
                    {
                        double dpiScale = GetDpiScale();
                        // The grip is a square of 20 logical pixels. At scale 1.5, any point
                        // within 30 device pixels of the bottom-right corner, inclusive, returns
                        // HTBOTTOMRIGHT. Every other point gets the original hit-test result.
                        int borderWidth = (int)(20 * dpiScale);
                        if (x >= rect.Right - borderWidth && y >= rect.Bottom - borderWidth && x <= rect.Right && y <= rect.Bottom)
                        {
                            return (IntPtr)17; // HTBOTTOMRIGHT
                        }
                    }
                }

                // WM_SETTEXT / WM_WINDOWPOSCHANGED：处理后重新绘制为激活状态
                if (msg == 12u || msg == 71u)
                {
                    // The original procedure runs first. It can repaint the caption inactive, so
                    // WM_NCACTIVATE is re-sent afterwards.
                    var r = CallWindowProc(this.originalWndProc, hWnd, msg, wParam, lParam);
                    SendMessage(hWnd, 134u, (IntPtr)1, IntPtr.Zero);
                    return r;
                }

                // WM_CLOSE：设计时不允许关闭
                if (msg == 16u)
                {
                    // WM_CLOSE is swallowed, so the window can never be closed from its own frame
                    // or system menu.
                    return (IntPtr)1;
                }

                // WM_WINDOWPOSCHANGING：禁止移动，拖动期间保持原尺寸
                if (msg == 70u)
                {
                    try
                    {
                        // The structure pointed to by lParam is edited in place. The value 2 is
                        // ORed into its Time field. While a drag is active, ExtraX and ExtraY get
                        // the width and height recorded at WM_ENTERSIZEMOVE. The original
                        // procedure is never called for this message.
                        var info = (NativeMessageInfo)Marshal.PtrToStructure(lParam, typeof(NativeMessageInfo));
                        info.Time |= 2u;

                        if (_isDragging)
                        {
                            info.ExtraX = _currentWindowRect.Right - _currentWindowRect.Left;
                            info.ExtraY = _currentWindowRect.Bottom - _currentWindowRect.Top;
                        }

                        Marshal.StructureToPtr<NativeMessageInfo>(info, lParam, false);
                    }
                    catch (Exception)
                    {
                    }
                    return IntPtr.Zero;
                }

                // WM_ENTERSIZEMOVE：记录开始时的窗口矩形
                if (msg == 561u && GetWindowRect(hWnd, out RECT startRect))
                {
                    // Both the fixed rectangle and the track rectangle start from the same window
                    // rectangle. If no WM_SIZING arrives, the size computed at exit therefore
                    // equals the starting size.
                    _currentWindowRect = startRect;
                    _dragTrackRect = startRect;
                    _isDragging = true;
                    _dragSizeAdjusted = false;
                }

                // WM_SIZING：只绘制拖动框，窗口本身保持原尺寸
                if (msg == 532u && _isDragging && lParam != IntPtr.Zero)
                {
                    // The proposed rectangle is only drawn. The window itself keeps its size
                    // because _currentWindowRect is written back into lParam below.
                    RECT newRect = (RECT)Marshal.PtrToStructure(lParam, typeof(RECT));
                    nint parent = GetParent(hWnd);
                    if (parent != IntPtr.Zero)
                    {
                        // The outline is drawn on both the parent DC and the window DC, because
                        // the tracked rectangle can lie over either one. Both DCs are released in
                        // finally, even if drawing fails.
                        nint parentDc = GetDC(parent);
                        nint windowDc = GetDC(hWnd);
                        if (parentDc != IntPtr.Zero && windowDc != IntPtr.Zero)
                        {
                            try
                            {
                                // 擦除上一次绘制的拖动框
                                if (_dragSizeAdjusted)
                                {
                                    RECT oldParentRect = ConvertRectToClient(parent, _dragTrackRect);
                                    RECT oldWindowRect = ConvertRectToClient(hWnd, _dragTrackRect);
                                    DrawFocusRect(parentDc, ref oldParentRect);
                                    DrawFocusRect(windowDc, ref oldWindowRect);
                                }

                                RECT parentRect = ConvertRectToClient(parent, newRect);
                                RECT windowRect = ConvertRectToClient(hWnd, newRect);
                                DrawFocusRect(parentDc, ref parentRect);
                                DrawFocusRect(windowDc, ref windowRect);
                                _dragTrackRect = newRect;
                                _dragSizeAdjusted = true;
                            }
                            finally
                            {
                                ReleaseDC(parent, parentDc);
                                ReleaseDC(hWnd, windowDc);
                            }
                        }
                    }
                    // Returning TRUE after restoring the start rectangle makes the system keep the
                    // original size during the drag.
                    Marshal.StructureToPtr<RECT>(_currentWindowRect, lParam, false);
                    return (IntPtr)1;
                }

                // WM_EXITSIZEMOVE：擦除拖动框，应用新尺寸并写回 XML
                if (msg == 562u && _isDragging)
                {
                    // The flag is cleared first, so a later exception cannot leave
                    // WM_WINDOWPOSCHANGING locking the size.
                    _isDragging = false;
                    if (_dragSizeAdjusted)
                    {
                        nint parent = GetParent(hWnd);
                        if (parent != IntPtr.Zero)
                        {
                            nint parentDc = GetDC(parent);
                            nint windowDc = GetDC(hWnd);
                            if (parentDc != IntPtr.Zero && windowDc != IntPtr.Zero)
                            {
                                try
                                {
                                    // A final XOR draw of the last rectangle removes the outline.
                                    // Both windows are then invalidated to clear any leftover
                                    // pixels.
                                    RECT parentRect = ConvertRectToClient(parent, _dragTrackRect);
                                    RECT windowRect = ConvertRectToClient(hWnd, _dragTrackRect);
                                    DrawFocusRect(parentDc, ref parentRect);
                                    DrawFocusRect(windowDc, ref windowRect);
                                }
                                finally
                                {
                                    ReleaseDC(parent, parentDc);
                                    ReleaseDC(hWnd, windowDc);
                                }
                            }
                            InvalidateRect(parent, IntPtr.Zero, true);
                            InvalidateRect(hWnd, IntPtr.Zero, true);
                        }
                        _dragSizeAdjusted = false;
                    }

                    // The new size comes from the last tracked rectangle and is converted to
                    // logical pixels. At scale 1.5, 600×450 device pixels becomes 400×300. The
                    // window is moved back to the (10,10) logical offset at its new device size.
                    int newWidth = _dragTrackRect.Right - _dragTrackRect.Left;
                    int newHeight = _dragTrackRect.Bottom - _dragTrackRect.Top;
                    if (newWidth > 0 && newHeight > 0)
                    {
                        double dpiScale = GetDpiScale();
                        int logicalWidth = (int)Math.Round(newWidth / dpiScale, MidpointRounding.AwayFromZero);
                        int logicalHeight = (int)Math.Round(newHeight / dpiScale, MidpointRounding.AwayFromZero);
                        int newLeft = (int)(10 * dpiScale);
                        int newTop = (int)(10 * dpiScale);
                        MoveWindow(hWnd, newLeft, newTop, newWidth, newHeight, true);
                        UpdatePropertyPanelSize(logicalWidth, logicalHeight);

                        // 同步到窗口元素，并记录属性变更
                        if (!string.IsNullOrEmpty(this.designedWindowName))
                        {
                            WindowDesignerManager manager = WindowDesignerManager.Instance;
                            WindowDesignerManager.WindowXmlData loaded = manager.GetLoadedWindow(this.designedWindowName);
                            if (loaded?.RootElement != null)
                            {
                                // The old text and number are read separately: the text is used
                                // for the change record and the number for comparison. A missing
                                // field falls back to table text and the 380/250 defaults.
                                string[] parts = (loaded.RootElement.Attribute(LookupStrings.StringTable.Lookup(137872))?.Value ?? LookupStrings.StringTable.Lookup(139994)).Split(',');
                                string oldWidthText = parts.Length > 2 ? parts[2] : LookupStrings.StringTable.Lookup(140078);
                                string oldHeightText = parts.Length > 3 ? parts[3] : LookupStrings.StringTable.Lookup(140088);
                                float oldWidth = parts.Length > 2 && float.TryParse(parts[2], out float parsedWidth) ? parsedWidth : 380f;
                                float oldHeight = parts.Length > 3 && float.TryParse(parts[3], out float parsedHeight) ? parsedHeight : 250f;
                                bool widthChanged = Math.Abs(oldWidth - logicalWidth) > 0.001f;
                                bool heightChanged = Math.Abs(oldHeight - logicalHeight) > 0.001f;
                                if (widthChanged || heightChanged)
                                {
                                    // The attribute is rewritten only when it has exactly four
                                    // fields. The change records and the dirty mark below are
                                    // still applied when it has a different number of fields.
                                    if (parts.Length == 4)
                                    {
                                        parts[2] = logicalWidth.ToString();
                                        parts[3] = logicalHeight.ToString();
                                        loaded.RootElement.SetAttributeValue(LookupStrings.StringTable.Lookup(137872), string.Join(LookupStrings.StringTable.Lookup(99158), parts));
                                    }

                                    string rootName = loaded.RootElement?.Name.LocalName ?? "";
                                    WindowDesignerManager.DynamicPropertyMeta widthMeta = manager.GetPropertyMetadata(rootName, LookupStrings.StringTable.Lookup(135140));
                                    WindowDesignerManager.DynamicPropertyMeta heightMeta = manager.GetPropertyMetadata(rootName, LookupStrings.StringTable.Lookup(135148));
                                    // One timestamp is shared by both records, so a width and
                                    // height change from a single drag carry the same time. A
                                    // dimension without metadata is not recorded.
                                    long timestamp = Environment.TickCount;
                                    if (widthMeta != null && widthChanged)
                                    {
                                        manager.RecordPropertyChange(this.designedWindowName, LookupStrings.StringTable.Lookup(135140), oldWidthText, logicalWidth.ToString(), widthMeta.序号, widthMeta.类型, timestamp, null);
                                    }
                                    if (heightMeta != null && heightChanged)
                                    {
                                        manager.RecordPropertyChange(this.designedWindowName, LookupStrings.StringTable.Lookup(135148), oldHeightText, logicalHeight.ToString(), heightMeta.序号, heightMeta.类型, timestamp, null);
                                    }
                                    manager.MarkDirty(this.designedWindowName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // 默认调用原始窗口过程
            return CallWindowProc(this.originalWndProc, hWnd, msg, wParam, lParam);
        }

        /// <summary>把新的宽高同步到属性面板</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UpdatePropertyPanelSize(int width, int height)
        {
            // The panel may not exist yet. In that case, and on any exception, the panel is left
            // unchanged.
            try
            {
                PropertyPanelControl propertyPanel = GetPropertyPanel();
                if (propertyPanel != null)
                {
                    propertyPanel.UpdatePropertyValue(LookupStrings.StringTable.Lookup(135140), width.ToString());
                    propertyPanel.UpdatePropertyValue(LookupStrings.StringTable.Lookup(135148), height.ToString());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>获取属性工具窗口中的属性面板</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private PropertyPanelControl GetPropertyPanel()
        {
            try
            {
                // FindToolWindow is called with create set to false, so asking for the panel never
                // opens the property tool window. Failures and a missing pane return null.
                Package package = PackageToolWindow.AUVSAwTsnk();
                if (package == null)
                    return null;

                WindowPane pane = package.FindToolWindow(typeof(PropertyToolWindowPane), 0, false) as PropertyToolWindowPane;
                return (pane?.Content as PersistedWindowWPFControl)?.propertyPanelControl;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>检查屏幕坐标是否在嵌入窗口的客户区内</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool IsPointInsideWindow(int x, int y)
        {
            // Returns false when nothing is embedded, when the handle is no longer a window, or
            // when the client rectangle cannot be read.
            if (this.embeddedWindowHandle == IntPtr.Zero || !IsWindow(this.embeddedWindowHandle) ||
                !GetClientRect(this.embeddedWindowHandle, out RECT clientRect))
                return false;

            // GetClientRect reports the client area at (0,0), so this finds the screen position of
            // the client origin. For an origin at (100,200) and a 300×150 client, x must be in
            // [100,400) and y in [200,350).
            POINT pt = new POINT { X = clientRect.Left, Y = clientRect.Top };
            if (!ClientToScreen(this.embeddedWindowHandle, ref pt))
                return false;

            return x >= pt.X && y >= pt.Y && x < (pt.X + clientRect.Right - clientRect.Left) && y < (pt.Y + clientRect.Bottom - clientRect.Top);
        }

        /// <summary>
        /// The selection slack in logical pixels, scaled to device pixels on each use.
        /// </summary>
        private const int LOCAL_SELECTION_HIT_TOLERANCE = 6;

        /// <summary>检查屏幕坐标是否在嵌入窗口矩形内，或在其周围的容差范围内</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool IsPointNearEmbeddedWindow(int x, int y)
        {
            // Uses the full window rectangle including the frame, with inclusive edges. At scale
            // 1.25, the tolerance is 8 device pixels on every side.
            if (this.embeddedWindowHandle == IntPtr.Zero || !GetWindowRect(this.embeddedWindowHandle, out RECT windowRect))
                return false;

            int tolerance = ToDeviceUnits(LOCAL_SELECTION_HIT_TOLERANCE);
            return x >= windowRect.Left - tolerance && x <= windowRect.Right + tolerance &&
                   y >= windowRect.Top - tolerance && y <= windowRect.Bottom + tolerance;
        }

        /// <summary>在指定屏幕位置新建子控件</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void AddChildControlAt(string controlType, int x, int y, float? width = null, float? height = null)
        {
            // Drops outside the client area are ignored.
            if (!IsPointInsideWindow(x, y))
                return;

            WindowDesignerManager.CreatedDesignerControl hit = FindDesignerControlAt(x, y);
            // A pending source name and index override the hit-tested parent. The hit test is used
            // only when no pending name is set.
            int childIndex = pendingSourceIndex;
            string parentName = pendingSourceName;
            if (string.IsNullOrEmpty(parentName))
                parentName = ResolveControlParentName(hit, out childIndex);

            POINT origin = new POINT { X = 0, Y = 0 };
            if (!TryGetParentClientOrigin(parentName, childIndex, ref origin))
                return;

            double dpiScale = GetDpiScale();
            // Children of a paged container (childIndex ≥ 0) start at (0,0) and are positioned
            // from the drop point afterwards. Other children get the logical offset from the
            // parent's client origin, clamped at 0.
            float left = childIndex >= 0 ? 0f : (float)Math.Max(0d, (x - origin.X) / dpiScale);
            float top = childIndex >= 0 ? 0f : (float)Math.Max(0d, (y - origin.Y) / dpiScale);

            // 对齐到 8 像素网格
            left = (float)(Math.Round(left / 8d, MidpointRounding.AwayFromZero) * 8d);
            top = (float)(Math.Round(top / 8d, MidpointRounding.AwayFromZero) * 8d);

            WindowDesignerManager.CreatedDesignerControl created = WindowDesignerManager.Instance.CreateChildControl(
                this.designedWindowName, controlType, left, top, width, height, parentName, childIndex, true);
            if (created == null)
                return;

            // The empty rectangle at the drop point moves the paged child without resizing it,
            // because applySize is false.
            if (childIndex >= 0)
                ApplyChildControlBounds(created, new RECT { Left = x, Top = y, Right = x, Bottom = y }, false);

            // The new control is registered and all properties are reapplied before selection, so
            // the selected control already has its final state.
            childControls[created.WindowHandle] = created;
            RegisterControlName(created.Name);
            ApplyAllPropertiesFromXml(false, false);
            SetSelectedControl(created, true);
        }

        /// <summary>获取父容器客户区原点的屏幕坐标</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool TryGetParentClientOrigin(string parentName, int childIndex, ref POINT origin)
        {
            // Defaults to the embedded window. A named child container replaces it only for
            // non-paged children whose parent name differs from the designed window. If no live
            // match is found, the embedded window is kept. The caller's origin starts at (0,0), so
            // the result is the screen position of the parent's client origin.
            ParentLookup lookup = new ParentLookup();
            lookup.parentName = parentName;
            nint parentHandle = this.embeddedWindowHandle;
            if (childIndex < 0 && !string.IsNullOrEmpty(lookup.parentName) && !string.Equals(lookup.parentName, this.designedWindowName, StringComparison.Ordinal))
            {
                WindowDesignerManager.CreatedDesignerControl parent = childControls.Values.FirstOrDefault(lookup.MatchesParentName);
                if (parent != null && parent.WindowHandle != IntPtr.Zero && IsWindow(parent.WindowHandle))
                    parentHandle = parent.WindowHandle;
            }
            return parentHandle != IntPtr.Zero && ClientToScreen(parentHandle, ref origin);
        }

        /// <summary>根据命中的控件确定新控件的父容器名称；分页容器同时给出页索引</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private string ResolveControlParentName(WindowDesignerManager.CreatedDesignerControl hit, out int childIndex)
        {
            // A hit on nothing, or on a control with no matching component metadata, places the
            // new control directly on the designed window, with index -1.
            ComponentTypeMatcher matcher = new ComponentTypeMatcher();
            matcher.hit = hit;
            childIndex = -1;
            if (matcher.hit == null)
                return this.designedWindowName;

            WindowDesignerManager.DynamicComponentInfo info = WindowDesignerManager.Instance.GetAllComponentsMetadata().FirstOrDefault(matcher.MatchesComponentType);
            if (info == null)
                return this.designedWindowName;

            // Type 2 also returns the page index recorded by SetControlOrder, or 0 when none is
            // recorded. Types 1 and 4 return only the control's name.
            if (info.组件类型 == 2)
            {
                if (!indexByName.TryGetValue(matcher.hit.Name, out childIndex))
                    childIndex = 0;
                return matcher.hit.Name;
            }
            if (info.组件类型 == 1 || info.组件类型 == 4)
                return matcher.hit.Name;

            return this.designedWindowName;
        }

        /// <summary>按屏幕矩形设置子控件位置（对齐网格），并写回子控件矩形</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ApplyChildControlBounds(WindowDesignerManager.CreatedDesignerControl control, RECT bounds, bool applySize)
        {
            // Returns without changes when the parent, its origin or the current window rectangle
            // cannot be read.
            nint parent = GetParent(control.WindowHandle);
            POINT origin = new POINT { X = 0, Y = 0 };
            if (parent == IntPtr.Zero || !ClientToScreen(parent, ref origin) || !GetWindowRect(control.WindowHandle, out RECT current))
                return;

            double dpiScale = GetDpiScale();
            // Math.Round without a mode rounds halves to even. A logical offset of 100 is 12.5
            // steps, which rounds to 12, giving 96.
            int left = Math.Max(0, (int)Math.Round((bounds.Left - origin.X) / dpiScale));
            int top = Math.Max(0, (int)Math.Round((bounds.Top - origin.Y) / dpiScale));
            left = (int)(Math.Round(left / 8d) * 8d);
            top = (int)(Math.Round(top / 8d) * 8d);
            // The bounds size is used only when applySize is set and the bounds are non-empty.
            // Otherwise the control keeps its current size, converted back to logical pixels, with
            // a minimum of 1.
            int width = applySize && bounds.Right > bounds.Left
                ? Math.Max(1, (int)Math.Round((bounds.Right - bounds.Left) / dpiScale))
                : Math.Max(1, (int)Math.Round((current.Right - current.Left) / dpiScale));
            int height = applySize && bounds.Bottom > bounds.Top
                ? Math.Max(1, (int)Math.Round((bounds.Bottom - bounds.Top) / dpiScale))
                : Math.Max(1, (int)Math.Round((current.Bottom - current.Top) / dpiScale));

            // The window is moved in device units, and the manager is updated with the same
            // logical values, so the two stay consistent.
            MoveWindow(control.WindowHandle, ToDeviceUnits(left), ToDeviceUnits(top), ToDeviceUnits(width), ToDeviceUnits(height), true);
            WindowDesignerManager.Instance.UpdateChildControlRect(this.designedWindowName, control.Name, left, top, width, height);
        }

        /// <summary>记录控件的页索引，并重新选中该控件</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void SetControlOrder(string controlName, int index)
        {
            // Empty names and negative indexes are ignored. Otherwise the index is stored even if
            // no control with that name exists yet, and the surface is refreshed either way.
            ControlNameFilter2 filter = new ControlNameFilter2();
            filter.controlName = controlName;
            if (string.IsNullOrEmpty(filter.controlName) || index < 0)
                return;

            indexByName[filter.controlName] = index;
            // The first control with a matching name is reselected.
            WindowDesignerManager.CreatedDesignerControl control = childControls.Values.FirstOrDefault(filter.MatchesControlName);
            if (control != null)
                SetSelectedControl(control, true);

            RefreshDesignSurface();
        }
    }
}
