/*
 * Embeds an external top-level window as a child of the WinForms host panel so it can be edited as
 * a design surface, and places new child controls in it. EmbedExternalWindow reads size, border
 * and background settings from the window's XML element. It restyles and reparents the window,
 * then sizes it in device pixels using the DPI scale and registers the controls the manager
 * already knows. EmbedWindowLegacy instead subclasses the window so HandleEmbeddedMessage can pin
 * its position and turn resize drags into an outline that is saved as the new logical size. The
 * other members convert between screen, device and logical (96 DPI) coordinates and snap to an
 * 8-pixel grid.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;
using DataObject = System.Windows.Forms.DataObject;
using DragDropEffects = System.Windows.Forms.DragDropEffects;
using DragEventArgs = System.Windows.Forms.DragEventArgs;
using Graphics = System.Drawing.Graphics;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IDataObject = System.Windows.Forms.IDataObject;
using Image = System.Drawing.Image;
using MessageBox = System.Windows.MessageBox;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Panel = System.Windows.Controls.Panel;
using SystemColors = System.Windows.SystemColors;
using Timer = System.Windows.Threading.DispatcherTimer;
using UserControl = System.Windows.Controls.UserControl;
using VerticalAlignment = System.Windows.VerticalAlignment;
using WinFormsPanel = System.Windows.Forms.Panel;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Returns device pixels per logical pixel, e.g. 144 DPI gives 1.5. It prefers the embedded
        /// window's handle and falls back to the host panel's handle. It asks GetDpiForWindow first
        /// and falls back to the GDI+ DpiX of a Graphics for that window if the first call returns
        /// 0. With no usable handle, or on any exception, the scale is 1.0, so callers always get a
        /// positive divisor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private double GetDesignerRenderDpiScale()
        {
            try
            {
                IntPtr designerHwnd = hostWindowHandle != IntPtr.Zero
                    ? hostWindowHandle
                    : (hostPanel?.Handle ?? IntPtr.Zero);
                if (designerHwnd != IntPtr.Zero)
                {
                    uint windowDpi = GetDpiForWindow(designerHwnd);
                    if (windowDpi > 0)
                    {
                        return windowDpi / 96d;
                    }

                    using (Graphics g = Graphics.FromHwnd(designerHwnd))
                    {
                        return g.DpiX / 96.0;
                    }
                }
            }
            catch (Exception)
            {
            }

            return 1.0;
        }

        /// <summary>
        /// Converts a logical length to device pixels, rounding halves away from zero and never
        /// returning less than 1. At scale 1.25, 6 becomes 7.5 and then 8, and 0.2 becomes 1. The
        /// DPI is queried again on every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ScaleToDevice(double value)
        {
            return Math.Max(1, (int)Math.Round(value * GetDesignerRenderDpiScale(), MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// True when the value matches one of four string-table entries. Only the first comparison
        /// ignores case; the other three are exact, ordinal matches.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsTruthyValue(string value)
        {
            return string.Equals(value, StringTable.StringTable.Lookup(50456), StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, StringTable.StringTable.Lookup(138696), StringComparison.Ordinal)
                || value == StringTable.StringTable.Lookup(133864)
                || value == StringTable.StringTable.Lookup(97548);
        }

        /// <summary>
        /// Returns true once the window is restyled, reparented, sized, shown and its known child
        /// controls are registered. It returns false without changes when the handle, panel or
        /// designed window name is missing. The deferred selection refresh is only queued on the
        /// success path, at Background priority. This lets the layout and activation steps below
        /// run before the selection and property panel are refreshed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EmbedExternalWindow(IntPtr windowHandle, XElement windowElement,
            bool refreshPropertyPanelOnDeferredSelection = true)
        {
            // This helper carries this instance and the refresh flag into the callback that is
            // queued at the end of the method.
            DeferredSelectionRefresh deferredRefresh = new DeferredSelectionRefresh();
            deferredRefresh.Owner = this;
            deferredRefresh.refreshPropertyPanelOnDeferredSelection = refreshPropertyPanelOnDeferredSelection;
            try
            {
                // This check runs before the window is hidden, so a rejected call leaves the
                // external window untouched.
                if (windowHandle == IntPtr.Zero || hostPanel == null || hostPanel.IsDisposed || string.IsNullOrEmpty(designedWindowName))
                    return false;
                // 先隐藏，避免重设样式期间闪烁
                ShowWindow(windowHandle, 0);
                // The element is stored before parsing so the other methods see the same element
                // that the size and styles were read from.
                _currentWindowElement = windowElement;

                WindowDesignerManager manager = WindowDesignerManager.Instance;

                // A failed TryParse may overwrite the out value, so the default light-gray value
                // is assigned again in the branch below.
                int backColor = 0x00F0F0F0;
                if (!WindowDesignerManager.TryParseIntegerPrefix(manager.GetEffectivePropertyValue(windowElement, StringTable.StringTable.Lookup(138708), StringTable.StringTable.Lookup(138720)), out backColor))
                {
                    backColor = 0x00F0F0F0;
                }
                // The background colour is sent to the host process by window name rather than
                // applied locally.
                Designer.HostPipeClient.Instance().SetDesignBackground(designedWindowName, backColor);

                // The size attribute is split into fields, with width in the third field and
                // height in the fourth. A missing, short or non-numeric field falls back to 380 by
                // 250 logical pixels.
                string windowSize = windowElement?.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(138740);
                string[] coords = windowSize.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                float designerWidth = coords.Length > 2 && float.TryParse(coords[2], out float designerWidthValue) ? designerWidthValue : 380f;
                float designerHeight = coords.Length > 3 && float.TryParse(coords[3], out float designerHeightValue) ? designerHeightValue : 250f;
                double dpiScale = GetDesignerRenderDpiScale();

                // When the value cannot be parsed, border style 2 is used: it gets a caption but
                // no thick frame and no tool-window style.
                int borderStyle;
                if (!WindowDesignerManager.TryParseIntegerPrefix(manager.GetEffectivePropertyValue(windowElement, StringTable.StringTable.Lookup(138770), StringTable.StringTable.Lookup(138778)), out borderStyle))
                    borderStyle = 2;
                bool hasSystemMenu = IsTruthyValue(manager.GetEffectivePropertyValue(windowElement, StringTable.StringTable.Lookup(138784), StringTable.StringTable.Lookup(50456)));
                bool hasMinimizeBox = IsTruthyValue(manager.GetEffectivePropertyValue(windowElement, StringTable.StringTable.Lookup(138796), StringTable.StringTable.Lookup(50442)));
                bool hasMaximizeBox = IsTruthyValue(manager.GetEffectivePropertyValue(windowElement, StringTable.StringTable.Lookup(138810), StringTable.StringTable.Lookup(50442)));

                // GWL_STYLE：清除边框相关位，改为 WS_CHILD | WS_CLIPCHILDREN
                int style = GetWindowLong(windowHandle, -16);
                // The style mask clears the bits being redefined, and the OR adds WS_CHILD and
                // WS_CLIPCHILDREN, as the comment above says. Everything after this depends on
                // borderStyle.
                style &= 0x7F30FFFF;
                style |= 0x42000000;
                // Border style 0 gets no caption, so the system-menu and box flags are ignored for
                // it. Style 3, for example, gets a caption, a thick frame and, below, the
                // tool-window extended style.
                if (borderStyle != 0)
                {
                    style |= 0x00C00000; // WS_CAPTION
                    if (hasSystemMenu) style |= 0x00080000; // WS_SYSMENU
                    if (hasMinimizeBox) style |= 0x00020000; // WS_MINIMIZEBOX
                    if (hasMaximizeBox) style |= 0x00010000; // WS_MAXIMIZEBOX
                    if (borderStyle == 1 || borderStyle == 3)
                        style |= 0x00040000; // WS_THICKFRAME
                }
                SetWindowLong(windowHandle, -16, style);

                // GWL_EXSTYLE：清除边缘与工具窗口位
                int extraStyle = GetWindowLong(windowHandle, -20);
                // The mask clears the edge and tool-window extended bits before border style 3 or
                // 4 adds WS_EX_TOOLWINDOW back.
                extraStyle &= -131714;
                if (borderStyle == 3 || borderStyle == 4)
                {
                    extraStyle |= 0x80; // WS_EX_TOOLWINDOW
                }
                SetWindowLong(windowHandle, -20, extraStyle);

                // Reparenting comes after both style writes, so the window becomes a child of the
                // panel with its final style already in place.
                SetParent(windowHandle, hostPanel.Handle);

                // 禁用系统菜单中的最小化和最大化
                IntPtr systemMenu = GetSystemMenu(windowHandle, false);
                if (systemMenu != IntPtr.Zero)
                {
                    // Both system-menu commands get the same flags, and the menu bar is redrawn so
                    // the change shows at once.
                    uint menuFlags = 3u;
                    EnableMenuItem(systemMenu, 0xF020u, menuFlags);
                    EnableMenuItem(systemMenu, 0xF030u, menuFlags);
                    DrawMenuBar(windowHandle);
                }

                // SWP_NOZORDER | SWP_FRAMECHANGED
                SetWindowPos(windowHandle, IntPtr.Zero,
                    (int)Math.Round(10 * dpiScale),
                    (int)Math.Round(10 * dpiScale),
                    (int)Math.Round(designerWidth * dpiScale),
                    (int)Math.Round(designerHeight * dpiScale),
                    36u);

                // The handle is recorded only after positioning. GetDesignerRenderDpiScale and the
                // hit tests start using it from here.
                hostWindowHandle = windowHandle;
                UpdateCanvasSize();

                // Each overlay is created once and reused on later embeddings. Each one is built
                // for the ancestor window of the host panel.
                if (dragBorderLayer == null)
                {
                    dragBorderLayer = new BorderOverlay.LayeredBorderWindow(GetAncestor(hostPanel.Handle, 2u));
                }
                if (highlightBorderLayer == null)
                {
                    highlightBorderLayer = new BorderOverlay.LayeredBorderWindow(GetAncestor(hostPanel.Handle, 2u));
                }
                // The remote size is kept in logical pixels rounded half away from zero, e.g.
                // 380.5 becomes 381. isSizeSynced is cleared so the size is compared again once
                // the timers run.
                remoteWidth = (int)Math.Round((double)designerWidth, MidpointRounding.AwayFromZero);
                remoteHeight = (int)Math.Round((double)designerHeight, MidpointRounding.AwayFromZero);
                isSizeSynced = false;
                syncTimer.Start();
                layoutTimer.Start();
                // The handle map is rebuilt from the manager. If two entries have the same handle,
                // the later one wins.
                controlsByHandle.Clear();
                DesignerRegistry.WindowDesignerRegistry.RegisterDesigner(this);

                foreach (var control in WindowDesignerManager.Instance.CreateExistingChildControls(designedWindowName))
                {
                    controlsByHandle[control.WindowHandle] = control;
                }

                // The view is refreshed from the manager, and the host restores control Z-order
                // before the shared caches and snapshot are cleared.
                RefreshOpenWindowFromManager(false, false);
                Designer.HostPipeClient.Instance().RestoreControlZOrder(designedWindowName);
                LibraryArchive.ArchiveCache.ResetCache();
                ProjectPaths.CustomDataStore.ClearSnapshot();

                // The window is shown only at the end, after the hide at the start, so restyling
                // and reparenting happen while it is invisible.
                ShowWindow(windowHandle, 5);
                Designer.HostPipeClient.Instance().ForceActivate(designedWindowName);
                RaiseAllWindows();

                Dispatcher.BeginInvoke(DispatcherPriority.Background, new System.Action(deferredRefresh.Run));
                return true;
            }
            catch (Exception)
            {
                // Only the cache and snapshot are reset here; the parent, styles and stored
                // element set before the exception stay as they were.
                LibraryArchive.ArchiveCache.ResetCache();
                ProjectPaths.CustomDataStore.ClearSnapshot();
                return false;
            }
        }

        /// <summary>
        /// Reparents and subclasses the window inside this process. Here HandleEmbeddedMessage
        /// receives its messages and forwards them to the original window procedure. Unlike
        /// EmbedExternalWindow, it reads no border or background settings, and it truncates scaled
        /// sizes instead of rounding them. At scale 1.25, 380 becomes 475.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Obsolete("Window embedding and subclassing execute in BEWin32.host.exe.", false)]
        private bool EmbedWindowLegacy(IntPtr windowHandle, XElement windowElement)
        {
            try
            {
                if (windowHandle == IntPtr.Zero || !IsWindow(windowHandle))
                    return false;

                if (hostPanel == null || hostPanel.IsDisposed)
                    return false;

                _currentWindowElement = windowElement;

                string windowSizeStr = windowElement?.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(138740);
                string[] coords = windowSizeStr.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                float designerWidth = coords.Length > 2 && float.TryParse(coords[2], out float w) ? w : 380;
                float designerHeight = coords.Length > 3 && float.TryParse(coords[3], out float h) ? h : 250;
                double dpiScale = GetDesignerRenderDpiScale();

                int designerLeft = (int)(10 * dpiScale);
                int designerTop = (int)(10 * dpiScale);
                int targetWidth = (int)(designerWidth * dpiScale);
                int targetHeight = (int)(designerHeight * dpiScale);

                // SetParent returns the previous parent, so a zero result is treated as failure,
                // and the method returns before any style is changed.
                IntPtr setParentResult = SetParent(windowHandle, hostPanel.Handle);

                if (setParentResult == IntPtr.Zero)
                {
                    int parentError = Marshal.GetLastWin32Error();
                    return false;
                }

                // GWL_STYLE：WS_CHILD | WS_CAPTION | WS_THICKFRAME
                int designerStyle = GetWindowLong(windowHandle, -16);
                designerStyle &= 0x7FFFFFFF;
                designerStyle |= 0x40C40000;
                SetWindowLong(windowHandle, -16, designerStyle);

                // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED
                SetWindowPos(windowHandle, IntPtr.Zero, 0, 0, 0, 0, 39u);

                // The frame change is applied first without moving, and the window is then placed
                // at 10 logical pixels from the panel corner; at scale 1.5 that is 15.
                MoveWindow(windowHandle, designerLeft, designerTop, targetWidth, targetHeight, true);
                ShowWindow(windowHandle, 5);

                hostWindowHandle = windowHandle;

                UpdateCanvasSize();

                // The delegate is kept in a field so it stays reachable while native code holds
                // its function pointer. The previous procedure is saved so every handled message
                // can be forwarded.
                wndProcHook = new WindowProcDelegate(HandleEmbeddedMessage);
                originalWndProc = SetWindowLongPtr(windowHandle, -4, Marshal.GetFunctionPointerForDelegate(wndProcHook));

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 嵌入窗口的消息处理：保持激活外观、固定位置，并以橡皮筋框方式调整大小，
        /// 结束调整时把新尺寸写回属性面板与窗口XML。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IntPtr HandleEmbeddedMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // WM_NCACTIVATE：始终按激活状态绘制
                if (msg == 134u)
                {
                    // Forwarding with wParam 1 makes the default procedure always paint the
                    // caption as active. Returning 1 lets the activation change go ahead.
                    CallWindowProc(originalWndProc, hWnd, msg, (IntPtr)1, lParam);
                    return (IntPtr)1;
                }

                // WM_LBUTTONUP
                if (msg == 514u)
                {
                    // After a click, the frame is repainted as active again.
                    SendMessage(hWnd, 134u, (IntPtr)1, IntPtr.Zero);
                }

                // WM_MOUSEACTIVATE
                if (msg == 33u)
                {
                    // Returning 1 answers a mouse click by activating the window, without reaching
                    // the original procedure.
                    return (IntPtr)1;
                }

                // WM_NCLBUTTONDOWN
                if (msg == 161u)
                {
                    SetFocus(hWnd);
                }

                // WM_NCHITTEST：右下角区域作为尺寸调整柄
                if (msg == 132u)
                {
                    // lParam packs screen coordinates, with X in the low word and Y in the high
                    // word. They are read as signed shorts, so positions on monitors left of or
                    // above the primary one stay negative.
                    int packed = (int)(long)lParam;
                    short mouseX = (short)(packed & 0xFFFF);
                    short mouseY = (short)((packed >> 16) & 0xFFFF);
                    if (GetWindowRect(hWnd, out RECT hitRect))
                    {
                        double dpiScale = GetDesignerRenderDpiScale();
                        // The resize grip is a 20-logical-pixel square at the window's
                        // bottom-right corner, 30 device pixels at scale 1.5. Points outside it
                        // fall through to the default hit test.
                        int gripSize = (int)(20 * dpiScale);
                        if (mouseX >= hitRect.Right - gripSize && mouseY >= hitRect.Bottom - gripSize &&
                            mouseX <= hitRect.Right && mouseY <= hitRect.Bottom)
                        {
                            return (IntPtr)17; // HTBOTTOMRIGHT
                        }
                    }
                }

                // WM_SETTEXT / WM_WINDOWPOSCHANGED
                if (msg == 12u || msg == 71u)
                {
                    // The original handler runs first and the active frame is then repainted,
                    // because the text or position change can redraw the frame as inactive.
                    IntPtr result = CallWindowProc(originalWndProc, hWnd, msg, wParam, lParam);
                    SendMessage(hWnd, 134u, (IntPtr)1, IntPtr.Zero);
                    return result;
                }

                // WM_CLOSE
                if (msg == 16u)
                {
                    // The close request is consumed, so the embedded window cannot be closed from
                    // its caption or system menu.
                    return (IntPtr)1;
                }

                // WM_WINDOWPOSCHANGING：禁止移动，调整期间保持原尺寸
                if (msg == 70u)
                {
                    try
                    {
                        // Every position change has the no-move flag forced on. During a resize,
                        // the size is also reset to the start rectangle, so the real window keeps
                        // its size until the drag ends.
                        WindowPosData pos = (WindowPosData)Marshal.PtrToStructure(lParam, typeof(WindowPosData));
                        pos.Flags |= 2u; // SWP_NOMOVE
                        if (isResizing)
                        {
                            pos.Width = resizeStartRect.Right - resizeStartRect.Left;
                            pos.Height = resizeStartRect.Bottom - resizeStartRect.Top;
                        }
                        Marshal.StructureToPtr(pos, lParam, false);
                    }
                    catch (Exception)
                    {
                    }
                    // A parse or write error is ignored, and the message is still reported as
                    // handled.
                    return IntPtr.Zero;
                }

                // WM_ENTERSIZEMOVE
                if (msg == 561u && GetWindowRect(hWnd, out RECT startRect))
                {
                    // The start rectangle is captured in screen coordinates. Both WM_SIZING and
                    // WM_EXITSIZEMOVE rely on isResizing and on this rectangle.
                    resizeStartRect = startRect;
                    resizeTrackRect = startRect;
                    isResizing = true;
                    isTrackRectDrawn = false;
                }

                // WM_SIZING：只绘制橡皮筋框，窗口本身保持原尺寸
                if (msg == 532u && isResizing && lParam != IntPtr.Zero)
                {
                    // The proposed rectangle is in screen coordinates. It is drawn into both the
                    // parent and the window's own DC because the outline can cross both.
                    RECT proposedRect = (RECT)Marshal.PtrToStructure(lParam, typeof(RECT));
                    IntPtr parentHandle = GetParent(hWnd);
                    if (parentHandle != IntPtr.Zero)
                    {
                        IntPtr parentDc = GetDC(parentHandle);
                        IntPtr ownDc = GetDC(hWnd);
                        if (parentDc != IntPtr.Zero && ownDc != IntPtr.Zero)
                        {
                            try
                            {
                                // DrawFocusRect draws by XOR, so drawing the previous rectangle a
                                // second time erases it before the new one is drawn.
                                if (isTrackRectDrawn)
                                {
                                    RECT oldParentRect = ConvertRectToClient(parentHandle, resizeTrackRect);
                                    RECT oldOwnRect = ConvertRectToClient(hWnd, resizeTrackRect);
                                    DrawFocusRect(parentDc, ref oldParentRect);
                                    DrawFocusRect(ownDc, ref oldOwnRect);
                                }
                                RECT newParentRect = ConvertRectToClient(parentHandle, proposedRect);
                                RECT newOwnRect = ConvertRectToClient(hWnd, proposedRect);
                                DrawFocusRect(parentDc, ref newParentRect);
                                DrawFocusRect(ownDc, ref newOwnRect);
                                resizeTrackRect = proposedRect;
                                isTrackRectDrawn = true;
                            }
                            finally
                            {
                                ReleaseDC(parentHandle, parentDc);
                                ReleaseDC(hWnd, ownDc);
                            }
                        }
                    }
                    // The proposed rectangle is overwritten with the start rectangle, so Windows
                    // keeps the window at its old size while only the outline follows the mouse.
                    Marshal.StructureToPtr(resizeStartRect, lParam, false);
                    return (IntPtr)1;
                }

                // WM_EXITSIZEMOVE：擦除橡皮筋框并应用最终尺寸
                if (msg == 562u && isResizing)
                {
                    // The flag is cleared first, so later WM_WINDOWPOSCHANGING messages, including
                    // those from MoveWindow below, no longer force the old size.
                    isResizing = false;
                    if (isTrackRectDrawn)
                    {
                        IntPtr parentHandle = GetParent(hWnd);
                        if (parentHandle != IntPtr.Zero)
                        {
                            IntPtr parentDc = GetDC(parentHandle);
                            IntPtr ownDc = GetDC(hWnd);
                            if (parentDc != IntPtr.Zero && ownDc != IntPtr.Zero)
                            {
                                try
                                {
                                    RECT oldParentRect = ConvertRectToClient(parentHandle, resizeTrackRect);
                                    RECT oldOwnRect = ConvertRectToClient(hWnd, resizeTrackRect);
                                    DrawFocusRect(parentDc, ref oldParentRect);
                                    DrawFocusRect(ownDc, ref oldOwnRect);
                                }
                                finally
                                {
                                    ReleaseDC(parentHandle, parentDc);
                                    ReleaseDC(hWnd, ownDc);
                                }
                            }
                            // Both windows are invalidated so any outline pixels left over are
                            // repainted.
                            InvalidateRect(parentHandle, IntPtr.Zero, true);
                            InvalidateRect(hWnd, IntPtr.Zero, true);
                        }
                        isTrackRectDrawn = false;
                    }

                    // The last tracked outline becomes the new size. With no WM_SIZING, the
                    // tracked rectangle still equals the start rectangle.
                    int newWidth = resizeTrackRect.Right - resizeTrackRect.Left;
                    int newHeight = resizeTrackRect.Bottom - resizeTrackRect.Top;
                    if (newWidth > 0 && newHeight > 0)
                    {
                        double dpiScale = GetDesignerRenderDpiScale();
                        // Device pixels are converted to logical ones, with halves rounded away
                        // from zero. At scale 1.5, a 600 by 375 outline becomes 400 by 250.
                        int logicalWidth = (int)Math.Round(newWidth / dpiScale, MidpointRounding.AwayFromZero);
                        int logicalHeight = (int)Math.Round(newHeight / dpiScale, MidpointRounding.AwayFromZero);
                        int designerLeft = (int)(10 * dpiScale);
                        int designerTop = (int)(10 * dpiScale);
                        MoveWindow(hWnd, designerLeft, designerTop, newWidth, newHeight, true);
                        UpdatePropertyPanelSize(logicalWidth, logicalHeight);

                        if (!string.IsNullOrEmpty(designedWindowName))
                        {
                            WindowDesignerManager manager = WindowDesignerManager.Instance;
                            WindowDesignerManager.WindowXmlData windowData = manager.GetLoadedWindow(designedWindowName);
                            if (windowData?.RootElement != null)
                            {
                                // The old width and height are re-read from the loaded window's
                                // XML, so that only a real change is recorded.
                                string[] coords = (windowData.RootElement.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(138740)).Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                                string oldWidthText = coords.Length > 2 ? coords[2] : StringTable.StringTable.Lookup(138824);
                                string oldHeightText = coords.Length > 3 ? coords[3] : StringTable.StringTable.Lookup(138834);
                                float oldWidth = coords.Length > 2 && float.TryParse(coords[2], out float parsedWidth) ? parsedWidth : 380f;
                                float oldHeight = coords.Length > 3 && float.TryParse(coords[3], out float parsedHeight) ? parsedHeight : 250f;
                                bool widthChanged = Math.Abs(oldWidth - logicalWidth) > 0.001f;
                                bool heightChanged = Math.Abs(oldHeight - logicalHeight) > 0.001f;
                                if (widthChanged || heightChanged)
                                {
                                    // The size attribute is rewritten only when it has exactly
                                    // four fields. A change is still recorded and the window
                                    // marked dirty when the attribute has another shape.
                                    if (coords.Length == 4)
                                    {
                                        coords[2] = logicalWidth.ToString();
                                        coords[3] = logicalHeight.ToString();
                                        windowData.RootElement.SetAttributeValue(StringTable.StringTable.Lookup(136618), string.Join(StringTable.StringTable.Lookup(99150), coords));
                                    }
                                    string rootName = windowData.RootElement?.Name.LocalName ?? "";
                                    WindowDesignerManager.DynamicPropertyMeta widthMeta = manager.GetPropertyMetadata(rootName, StringTable.StringTable.Lookup(133886));
                                    WindowDesignerManager.DynamicPropertyMeta heightMeta = manager.GetPropertyMetadata(rootName, StringTable.StringTable.Lookup(133894));
                                    // Both property changes share one timestamp and use the old
                                    // attribute text as their previous value.
                                    long timestamp = Environment.TickCount;
                                    if (widthMeta != null && widthChanged)
                                    {
                                        manager.RecordPropertyChange(designedWindowName, StringTable.StringTable.Lookup(133886), oldWidthText, logicalWidth.ToString(), widthMeta.序号, widthMeta.类型, timestamp, null);
                                    }
                                    if (heightMeta != null && heightChanged)
                                    {
                                        manager.RecordPropertyChange(designedWindowName, StringTable.StringTable.Lookup(133894), oldHeightText, logicalHeight.ToString(), heightMeta.序号, heightMeta.类型, timestamp, null);
                                    }
                                    manager.MarkDirty(designedWindowName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Every message that does not return earlier reaches the original procedure, even
            // after an exception. This includes clicks, non-grip hit tests and the start and end
            // of a size or move.
            return CallWindowProc(originalWndProc, hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// 同步属性面板中的宽度和高度
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdatePropertyPanelSize(int width, int height)
        {
            try
            {
                // When no property panel exists, nothing is updated, and the window size change is
                // kept.
                PropertyPanelControl propertyPanel = FindPropertyPanel();
                if (propertyPanel != null)
                {
                    propertyPanel.UpdatePropertyValue(StringTable.StringTable.Lookup(133886), width.ToString());
                    propertyPanel.UpdatePropertyValue(StringTable.StringTable.Lookup(133894), height.ToString());
                }
            }
            catch (Exception)
            {
                // 属性面板不可用时不影响主流程
            }
        }

        /// <summary>
        /// Follows the package, the persisted-window tool window, its WPF content and its panel
        /// field. Any null link or exception gives null. The false argument means FindToolWindow
        /// does not create the tool window when it is missing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private PropertyPanelControl FindPropertyPanel()
        {
            try
            {
                PackageToolWindow host = PackageToolWindow.GetInstance();
                if (host == null) return null;
                return ((host.FindToolWindow(typeof(PersistedWindows.PersistedWindowToolWindow), 0, false) as PersistedWindows.PersistedWindowToolWindow)?.Content as PersistedWindowWPFControl)?.propertyPanelControl;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tests against the embedded window's client area in screen coordinates; the right and
        /// bottom edges are exclusive. A 570 by 375 client area with its origin at screen (100,
        /// 200) accepts X values from 100 to 669.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsPointInsideDesigner(int screenX, int screenY)
        {
            if (hostWindowHandle == IntPtr.Zero || !IsWindow(hostWindowHandle) || !GetClientRect(hostWindowHandle, out RECT panelRect))
                return false;

            POINT topLeft = new POINT { X = panelRect.Left, Y = panelRect.Top };
            if (!ClientToScreen(hostWindowHandle, ref topLeft))
                return false;

            return screenX >= topLeft.X && screenY >= topLeft.Y &&
                   screenX < topLeft.X + (panelRect.Right - panelRect.Left) &&
                   screenY < topLeft.Y + (panelRect.Bottom - panelRect.Top);
        }

        /// <summary>
        /// Unlike the inside test, this one uses the whole window rectangle including the frame. It
        /// extends each edge by 6 logical pixels, 9 at scale 1.5, and includes the edges
        /// themselves.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool IsPointNearDesigner(int screenX, int screenY)
        {
            if (hostWindowHandle == IntPtr.Zero || !GetWindowRect(hostWindowHandle, out RECT windowRect))
                return false;

            int tolerance = ScaleToDevice(6);
            bool horizontalMatch = screenX >= windowRect.Left - tolerance && screenX <= windowRect.Right + tolerance;
            bool verticalMatch = screenY >= windowRect.Top - tolerance && screenY <= windowRect.Bottom + tolerance;
            return horizontalMatch && verticalMatch;
        }

        /// <summary>
        /// 在屏幕坐标处创建子控件，位置按8像素网格对齐
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void CreateControlAtPoint(string 控件类型, int screenX, int screenY, float? width = null, float? height = null)
        {
            // A drop outside the client area does nothing.
            if (!IsPointInsideDesigner(screenX, screenY))
                return;

            WindowDesignerManager.CreatedDesignerControl hitControl = HitTestControl(screenX, screenY);
            // A pending drop target set elsewhere takes precedence over the hit test, and the hit
            // control is then only used to work out the parent when no pending name exists.
            int pageIndex = pendingDropIndex;
            string parentName = pendingDropTargetName;
            if (string.IsNullOrEmpty(parentName))
            {
                parentName = ResolveParentName(hitControl, out pageIndex);
            }

            // The parent's client origin is converted to screen coordinates. If the parent window
            // cannot be resolved, no control is created.
            POINT parentOrigin = new POINT { X = 0, Y = 0 };
            if (!TryGetParentPoint(parentName, pageIndex, ref parentOrigin))
                return;

            double dpiScale = GetDesignerRenderDpiScale();
            // A drop into a page parent starts at 0,0 and is moved afterwards. Otherwise the
            // offset is converted to logical pixels, clamped at 0 and snapped to a multiple of 8,
            // with halves rounded up. At scale 1.5, an offset of 57 gives 38, then 4.75, and the
            // control lands at 40.
            float relativeX = pageIndex >= 0 ? 0f : (float)Math.Max(0d, (screenX - parentOrigin.X) / dpiScale);
            float relativeY = pageIndex >= 0 ? 0f : (float)Math.Max(0d, (screenY - parentOrigin.Y) / dpiScale);
            relativeX = (float)(Math.Round(relativeX / 8d, MidpointRounding.AwayFromZero) * 8d);
            relativeY = (float)(Math.Round(relativeY / 8d, MidpointRounding.AwayFromZero) * 8d);

            var control = WindowDesignerManager.Instance.CreateChildControl(
                designedWindowName,
                控件类型,
                relativeX,
                relativeY,
                width,
                height,
                parentName,
                pageIndex,
                true);

            if (control == null)
                return;

            // For a page parent, a zero-size rectangle at the drop point moves the control to the
            // snapped drop position and keeps the size it was created with.
            if (pageIndex >= 0)
            {
                ApplyChildBounds(control, new RECT { Left = screenX, Top = screenY, Right = screenX, Bottom = screenY }, false);
            }

            // The new control is registered by handle before its attributes are ensured, the view
            // is refreshed and the control is selected.
            controlsByHandle[control.WindowHandle] = control;
            EnsureControlAttributes(control.Name);
            RefreshOpenWindowFromManager(false, false);
            SelectControl(control, true);
        }

        /// <summary>
        /// Converts the given point from the parent's client coordinates to screen coordinates. The
        /// embedded window is used unless the parent is a non-page, named control other than the
        /// designed window itself and a live match exists in the handle map. It returns false only
        /// when no handle is available or the conversion fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetParentPoint(string parentName, int pageIndex, ref POINT point)
        {
            ParentLookupState lookup = new ParentLookupState();
            lookup.parentName = parentName;
            IntPtr targetHandle = hostWindowHandle;
            if (pageIndex < 0 && !string.IsNullOrEmpty(lookup.parentName) && !string.Equals(lookup.parentName, designedWindowName, StringComparison.Ordinal))
            {
                WindowDesignerManager.CreatedDesignerControl parent = controlsByHandle.Values.FirstOrDefault(lookup.Matches);
                if (parent != null && parent.WindowHandle != IntPtr.Zero && IsWindow(parent.WindowHandle))
                {
                    targetHandle = parent.WindowHandle;
                }
            }
            return targetHandle != IntPtr.Zero && ClientToScreen(targetHandle, ref point);
        }

        /// <summary>
        /// Chooses which container a new control goes into, based on the component type of the
        /// control under the point. Type 2 returns the control's name with its last selected page,
        /// or page 0. Types 1 and 4 return the name with page -1. No hit, no metadata or any other
        /// type gives the designed window with page -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ResolveParentName(WindowDesignerManager.CreatedDesignerControl hitControl, out int pageIndex)
        {
            ComponentTypeFilter filter = new ComponentTypeFilter();
            filter.hit = hitControl;
            pageIndex = -1;
            if (filter.hit == null)
                return designedWindowName;

            WindowDesignerManager.DynamicComponentInfo componentInfo = WindowDesignerManager.Instance.GetAllComponentsMetadata().FirstOrDefault(filter.MatchesComponentType);
            if (componentInfo == null)
                return designedWindowName;

            if (componentInfo.组件类型 == 2)
            {
                if (!controlPageIndexes.TryGetValue(filter.hit.Name, out pageIndex))
                    pageIndex = 0;
                return filter.hit.Name;
            }
            if (componentInfo.组件类型 == 1 || componentInfo.组件类型 == 4)
            {
                return filter.hit.Name;
            }
            return designedWindowName;
        }

        /// <summary>
        /// Moves a child inside its parent and records the result in logical pixels. Position comes
        /// from the bounds, clamped at 0 and snapped to 8 with Math.Round's default
        /// round-half-to-even. A logical 12 or 20 both become 16. Size comes from the bounds only
        /// when useBoundsSize is set and the extent is positive; otherwise the current window size
        /// is kept. The method returns without changes when the parent or rectangles cannot be
        /// read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyChildBounds(WindowDesignerManager.CreatedDesignerControl control, RECT bounds, bool useBoundsSize)
        {
            IntPtr parentHandle = GetParent(control.WindowHandle);
            POINT parentOrigin = new POINT { X = 0, Y = 0 };
            RECT currentRect;
            if (parentHandle == IntPtr.Zero || !ClientToScreen(parentHandle, ref parentOrigin) || !GetWindowRect(control.WindowHandle, out currentRect))
                return;

            double dpiScale = GetDesignerRenderDpiScale();
            int left = Math.Max(0, (int)Math.Round((bounds.Left - parentOrigin.X) / dpiScale));
            int top = Math.Max(0, (int)Math.Round((bounds.Top - parentOrigin.Y) / dpiScale));
            left = (int)(Math.Round(left / 8d) * 8d);
            top = (int)(Math.Round(top / 8d) * 8d);
            int width = useBoundsSize && bounds.Right > bounds.Left
                ? Math.Max(1, (int)Math.Round((bounds.Right - bounds.Left) / dpiScale))
                : Math.Max(1, (int)Math.Round((currentRect.Right - currentRect.Left) / dpiScale));
            int height = useBoundsSize && bounds.Bottom > bounds.Top
                ? Math.Max(1, (int)Math.Round((bounds.Bottom - bounds.Top) / dpiScale))
                : Math.Max(1, (int)Math.Round((currentRect.Bottom - currentRect.Top) / dpiScale));

            // The window is moved in device pixels, while the manager stores the logical values,
            // so both stay in step through ScaleToDevice.
            MoveWindow(control.WindowHandle, ScaleToDevice(left), ScaleToDevice(top), ScaleToDevice(width), ScaleToDevice(height), true);
            WindowDesignerManager.Instance.UpdateChildControlRect(designedWindowName, control.Name, left, top, width, height);
        }

        /// <summary>
        /// Stores the page index for the named control, selects the first registered control with
        /// that name if there is one, and always restacks the windows. A later drop onto that
        /// control uses the stored page.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SetSelectedPage(string controlName, int pageIndex)
        {
            ControlNameFilter2 filter = new ControlNameFilter2();
            filter.controlName = controlName;
            // Empty names and negative page indexes are ignored.
            if (string.IsNullOrEmpty(filter.controlName) || pageIndex < 0) return;
            controlPageIndexes[filter.controlName] = pageIndex;
            WindowDesignerManager.CreatedDesignerControl control = controlsByHandle.Values.FirstOrDefault(filter.Matches);
            if (control != null)
            {
                SelectControl(control, true);
            }
            RestackWindows();
        }
    }
}
