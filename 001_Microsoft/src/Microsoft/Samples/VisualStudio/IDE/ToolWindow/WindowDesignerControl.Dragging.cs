/*
 * Moves and resizes designer control windows from stored rectangle changes, repaints the host
 * window and its controls, paints a dot grid, keeps a screen snapshot in a picture box laid over
 * the host, and runs mouse drag and resize of controls or of the designed window. Rectangle
 * changes are applied on the dispatcher thread, move native windows by handle, then update
 * selection, resize handles and the property panel. Drag state is shared across calls: BeginDrag
 * fills interactionState, dragStartRect, currentDragRect, dragStartMouse and savedRectangles, and
 * ContinueDrag reads them on each mouse move. ContinueDrag builds a new rectangle from the start
 * rectangle, enforces a minimum size and passes it to SnapRectToGrid, which may also snap to
 * guides. The overlay follows a capture-then-show order: CaptureSnapshotOverlay fills
 * capturedImage, and ShowSnapshotOverlay and ShowOverlayThenRefresh display it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.IO;
using Microsoft.Win32;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Dynamic;
using Designer;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Interaction logic for WindowDesignerControl.xaml
    /// </summary>
    public partial class WindowDesignerControl : UserControl
    {
        /// <summary>
        /// Finds the first control whose Name equals change.ControlName and parses change.Rect into
        /// four integers in design units. It scales them by the render DPI, moves the native
        /// window, and makes that control the selected one. Example: x=10 and width=100 at dpiScale
        /// 1.5 reach MoveWindow as 15 and 150. A width that scales to 0 is raised to 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ApplyRectChange(WindowDesignerManager.ControlRectHistoryChange change)
        {
            // Nothing is applied while designedWindowName is empty.
            if (change == null || string.IsNullOrEmpty(designedWindowName))
            {
                return;
            }

            // A call from another thread is posted to the dispatcher and returns at once. The
            // queued call runs the same checks again on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ApplyRectChange(change)));
                return;
            }

            try
            {
                // Names are compared with ordinal equality. If two controls share a name, the
                // first one the dictionary yields is used.
                var control = controlsByHandle.Values.FirstOrDefault(candidate => candidate.Name == change.ControlName);
                if (control == null)
                {
                    return;
                }

                // With StringSplitOptions.None empty pieces are kept, and a null Rect becomes a
                // single empty piece. That fails the count check below, so the change is dropped.
                string[] parts = (change.Rect ?? string.Empty).Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                if (parts.Length != 4 ||
                    !int.TryParse(parts[0], out int x) ||
                    !int.TryParse(parts[1], out int y) ||
                    !int.TryParse(parts[2], out int width) ||
                    !int.TryParse(parts[3], out int height))
                {
                    return;
                }

                // The parsed values stay unscaled for the property panel below, and only the
                // values passed to MoveWindow are multiplied by the DPI scale.
                double dpiScale = GetDesignerRenderDpiScale();
                MoveWindow(
                    control.WindowHandle,
                    (int)Math.Round(x * dpiScale),
                    (int)Math.Round(y * dpiScale),
                    Math.Max(1, (int)Math.Round(width * dpiScale)),
                    Math.Max(1, (int)Math.Round(height * dpiScale)),
                    true);
                // The moved control is repainted with erase and the host without it, before the
                // open window is refreshed from the manager.
                InvalidateRect(control.WindowHandle, IntPtr.Zero, true);
                InvalidateRect(hostWindowHandle, IntPtr.Zero, false);
                RefreshOpenWindowFromManager(false, false);

                // The moved control becomes the primary selection and window selection is cleared,
                // so the resize handles are laid out around its new screen rectangle.
                selectedDesigner = control;
                isWindowSelected = false;
                if (GetWindowRect(control.WindowHandle, out RECT rect))
                {
                    LayoutResizeHandles(rect);
                }

                // If the panel already shows this control, its x, y, width and height entries get
                // the unscaled parsed values. Otherwise the panel is asked to select the control
                // by name.
                var panel = FindPropertyPanel();
                if (panel != null)
                {
                    string currentSelectionName = panel.GetCurrentObjectName();
                    if (string.Equals(currentSelectionName, control.Name, StringComparison.Ordinal))
                    {
                        panel.InvokeSetTableText("x", x.ToString());
                        panel.InvokeSetTableText("y", y.ToString());
                        panel.InvokeSetTableText("width", width.ToString());
                        panel.InvokeSetTableText("height", height.ToString());
                    }
                    else
                    {
                        panel.SelectObjectByName(control.Name);
                    }
                }

                // The grid is repainted last so its excluded areas use the controls' new
                // positions.
                DrawGridDots();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Batch form of ApplyRectChange. Null entries are removed, and an entry whose control is
        /// missing, whose window is gone or whose Rect does not parse is skipped instead of ending
        /// the call. The host is repainted once after all moves. The selection is then rebuilt from
        /// the controls that were actually moved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ApplyRectChanges(IEnumerable<WindowDesignerManager.ControlRectHistoryChange> changes)
        {
            if (changes == null || string.IsNullOrEmpty(designedWindowName))
            {
                return;
            }

            // ToList enumerates the caller's sequence exactly once. The posted lambda captures
            // this list, so the re-entered call on the UI thread sees the same items.
            var snapshot = changes.Where(change => change != null).ToList();
            if (snapshot.Count == 0)
            {
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ApplyRectChanges(snapshot)));
                return;
            }

            try
            {
                double dpiScale = GetDesignerRenderDpiScale();
                // The selection order and the primary control's name are read before any move,
                // because both are rebuilt below from this state.
                List<string> currentOrder = selectedControls.Select(control => control.Name).ToList();
                string previousPrimaryName = selectedDesigner?.Name;
                List<WindowDesignerManager.CreatedDesignerControl> appliedControls = new List<WindowDesignerManager.CreatedDesignerControl>();

                foreach (var change in snapshot)
                {
                    var control = controlsByHandle.Values.FirstOrDefault(candidate => candidate.Name == change.ControlName);
                    if (control == null || !IsWindow(control.WindowHandle))
                    {
                        continue;
                    }

                    string[] parts = (change.Rect ?? string.Empty).Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                    if (parts.Length != 4 ||
                        !int.TryParse(parts[0], out int x) ||
                        !int.TryParse(parts[1], out int y) ||
                        !int.TryParse(parts[2], out int width) ||
                        !int.TryParse(parts[3], out int height))
                    {
                        continue;
                    }

                    MoveWindow(
                        control.WindowHandle,
                        (int)Math.Round(x * dpiScale),
                        (int)Math.Round(y * dpiScale),
                        Math.Max(1, (int)Math.Round(width * dpiScale)),
                        Math.Max(1, (int)Math.Round(height * dpiScale)),
                        true);
                    InvalidateRect(control.WindowHandle, IntPtr.Zero, true);

                    // A control named by several changes is moved once per change, so its last
                    // valid rectangle wins, but it is added to the list only once.
                    if (!appliedControls.Any(candidate => candidate == control))
                    {
                        appliedControls.Add(control);
                    }
                }

                // If no change could be applied, the selection, handles and panel are left as they
                // were.
                if (appliedControls.Count == 0)
                {
                    return;
                }

                InvalidateRect(hostWindowHandle, IntPtr.Zero, false);
                RefreshOpenWindowFromManager(false, false);

                // Moved controls that were already selected keep their old order, and the
                // remaining moved controls follow in change order. Previously selected controls
                // that were not moved drop out of the selection. Example: selection [A,B] with
                // changes for C then B gives [B,C].
                List<WindowDesignerManager.CreatedDesignerControl> reordered = new List<WindowDesignerManager.CreatedDesignerControl>();
                foreach (string name in currentOrder)
                {
                    var control = appliedControls.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.Ordinal));
                    if (control != null && !reordered.Contains(control))
                    {
                        reordered.Add(control);
                    }
                }

                foreach (var control in appliedControls)
                {
                    if (!reordered.Contains(control))
                    {
                        reordered.Add(control);
                    }
                }

                selectedControls.Clear();
                selectedControls.AddRange(reordered);
                // The earlier primary control stays primary if it was moved, otherwise the last
                // control in the new order becomes primary. Example: primary A, new order [B,C],
                // so C becomes primary.
                selectedDesigner = reordered.FirstOrDefault(candidate => string.Equals(candidate.Name, previousPrimaryName, StringComparison.Ordinal))
                    ?? reordered.Last();
                isWindowSelected = false;
                RefreshAllHandles();
                ShowSelectionInPanel();
                DrawGridDots();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up the loaded definition for designedWindowName and does nothing if it has no root
        /// element. It walks the element tree to send reorder requests, then asks the host pipe
        /// client to restore the z-order for that window.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyLoadedWindow()
        {
            var loadedWindow = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            if (loadedWindow?.RootElement == null)
            {
                return;
            }

            MarkElementsRecursive(loadedWindow.RootElement);
            HostPipeClient.Instance().RestoreControlZOrder(designedWindowName);
        }

        /// <summary>
        /// Visits child elements depth first in document order. A parent's reorder request is sent
        /// before those of its descendants. Elements whose name matches no live control window are
        /// passed over, but their children are still visited.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MarkElementsRecursive(XElement parent)
        {
            foreach (var child in parent.Elements())
            {
                string name = GetElementName(child);
                var control = controlsByHandle.Values.FirstOrDefault(candidate => candidate.Name == name);
                if (control != null && IsWindow(control.WindowHandle))
                {
                    HostPipeClient.Instance().ReorderControl(designedWindowName, control.Name, true);
                }

                MarkElementsRecursive(child);
            }
        }

        /// <summary>
        /// Draws grey dots straight onto the host window's device context, skipping each control's
        /// area widened by ScaleToDevice(2) on every side. Example: at DPI scale 1.0 the spacing is
        /// 8 and the offset 4, so dots sit at 4, 12, 20 and so on. At scale 0.25 the spacing falls
        /// to the minimum of 4 and the offset to 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawGridDots()
        {
            if (gridDotsHidden || hostWindowHandle == IntPtr.Zero || !GetClientRect(hostWindowHandle, out RECT clientRect))
            {
                return;
            }

            List<System.Drawing.Rectangle> excludedAreas = new List<System.Drawing.Rectangle>();
            foreach (IntPtr controlHandle in controlsByHandle.Keys)
            {
                if (!IsWindow(controlHandle) || !GetWindowRect(controlHandle, out RECT controlRect))
                {
                    continue;
                }

                // GetWindowRect gives screen coordinates, so both corners are converted to host
                // client coordinates. If either conversion fails, that control's area is not
                // excluded.
                POINT topLeft = new POINT { X = controlRect.Left, Y = controlRect.Top };
                POINT bottomRight = new POINT { X = controlRect.Right, Y = controlRect.Bottom };
                if (ScreenToClient(hostWindowHandle, ref topLeft) && ScreenToClient(hostWindowHandle, ref bottomRight))
                {
                    var area = System.Drawing.Rectangle.FromLTRB(topLeft.X, topLeft.Y, bottomRight.X, bottomRight.Y);
                    int margin = ScaleToDevice(2);
                    area.Inflate(margin, margin);
                    excludedAreas.Add(area);
                }
            }

            // The device context is released in the finally block below, so it is returned even if
            // drawing throws.
            IntPtr deviceContext = GetDCEx(hostWindowHandle, IntPtr.Zero, 10u);
            if (deviceContext == IntPtr.Zero)
            {
                return;
            }

            try
            {
                int spacing = Math.Max(4, (int)Math.Round(8 * GetDesignerRenderDpiScale()));
                int offset = Math.Max(2, spacing / 2);
                int dotSize = ScaleToDevice(1);
                for (int y = offset; y < clientRect.Bottom; y += spacing)
                {
                    for (int x = offset; x < clientRect.Right; x += spacing)
                    {
                        // Only the dot's top-left point is tested against the excluded areas. A
                        // dot whose point lies just outside an area is drawn at full size even if
                        // its other pixels fall inside. Rectangle.Contains also treats the right
                        // and bottom edges as outside.
                        if (excludedAreas.Any(area => area.Contains(x, y)))
                        {
                            continue;
                        }

                        // Each dot is a dotSize by dotSize block of pixels, clipped at the client
                        // area's right and bottom edges. The colour has equal red, green and blue
                        // parts, so it is grey.
                        for (int dy = 0; dy < dotSize && y + dy < clientRect.Bottom; dy++)
                        {
                            for (int dx = 0; dx < dotSize && x + dx < clientRect.Right; dx++)
                            {
                                SetPixel(deviceContext, x + dx, y + dy, 0x808080u);
                            }
                        }
                    }
                }
            }
            finally
            {
                ReleaseDC(hostWindowHandle, deviceContext);
            }
        }

        /// <summary>
        /// Repaints the host and all control windows at once, with erase, and then repaints the
        /// grid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RaiseAllWindows()
        {
            UpdateWindowPositions(true, true);
        }

        /// <summary>
        /// Moves no window and only redraws. RedrawWindow is called on the host and on each control
        /// window that still exists, using a fixed flag set plus one extra flag when erase is true
        /// and another when updateNow is true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateWindowPositions(bool updateNow, bool erase)
        {
            if (hostWindowHandle == IntPtr.Zero || !IsWindow(hostWindowHandle))
            {
                return;
            }

            uint redrawFlags = 1153u;
            if (erase)
            {
                redrawFlags |= 4u;
            }

            if (updateNow)
            {
                redrawFlags |= 256u;
            }

            RedrawWindow(hostWindowHandle, IntPtr.Zero, IntPtr.Zero, redrawFlags);

            // The keys are copied with ToList, so the loop walks a snapshot of the handles that
            // exist at this point.
            foreach (IntPtr controlHandle in controlsByHandle.Keys.ToList())
            {
                if (IsWindow(controlHandle))
                {
                    RedrawWindow(controlHandle, IntPtr.Zero, IntPtr.Zero, redrawFlags);
                }
            }

            // The dot grid is repainted only for an immediate update. RestackWindows, which passes
            // false, leaves the grid as it is.
            if (updateNow)
            {
                DrawGridDots();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RestackWindows()
        {
            UpdateWindowPositions(false, false);
        }

        /// <summary>
        /// Creates the overlay picture box lazily and only once, hidden, stretching its image and
        /// matching the host panel's back colour. It does nothing when the box already exists or
        /// the host panel is missing or disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureSnapshotOverlay()
        {
            if (overlayPicture != null || hostPanel == null || hostPanel.IsDisposed)
            {
                return;
            }

            overlayPicture = new System.Windows.Forms.PictureBox
            {
                TabStop = false,
                BackColor = hostPanel.BackColor,
                SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage,
                Visible = false
            };

            hostPanel.Controls.Add(overlayPicture);
        }

        /// <summary>
        /// Copies the on-screen pixels under the host window's screen rectangle into a new 32-bit
        /// bitmap, including anything drawn over that area. It then sets the bitmap on the overlay
        /// and places the overlay over the host in host-panel client coordinates. It returns false
        /// when the host is missing, has zero size, or an exception occurs, and true after a new
        /// snapshot is in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CaptureSnapshotOverlay()
        {
            if (hostWindowHandle == IntPtr.Zero ||
                !IsWindow(hostWindowHandle) ||
                hostPanel == null ||
                hostPanel.IsDisposed ||
                !GetWindowRect(hostWindowHandle, out RECT rect))
            {
                return false;
            }

            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            try
            {
                System.Drawing.Bitmap snapshotImage = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(snapshotImage))
                {
                    graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);
                }

                EnsureSnapshotOverlay();
                // When no overlay can be created, the new bitmap is disposed and the earlier
                // snapshot stays in place.
                if (overlayPicture == null)
                {
                    snapshotImage.Dispose();
                    return false;
                }

                // The old bitmap is disposed only after the picture box points at the new one, so
                // the box never shows a disposed image. snapshotRefreshUtc records when this
                // snapshot was taken.
                System.Drawing.Bitmap previousSnapshotImage = capturedImage;
                capturedImage = snapshotImage;
                overlayPicture.Image = capturedImage;
                var overlayOrigin = hostPanel.PointToClient(new System.Drawing.Point(rect.Left, rect.Top));
                overlayPicture.SetBounds(
                    overlayOrigin.X,
                    overlayOrigin.Y,
                    width,
                    height);
                previousSnapshotImage?.Dispose();
                snapshotRefreshUtc = DateTime.UtcNow;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Captures a snapshot only if none exists yet, so an older image is reused as it is. It
        /// re-fits the overlay to the host window's current rectangle with a minimum size of 1,
        /// brings it to the top of both the WinForms and native z-order, and paints it at once with
        /// Update.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ShowSnapshotOverlay()
        {
            if (capturedImage == null)
            {
                CaptureSnapshotOverlay();
            }

            EnsureSnapshotOverlay();
            if (overlayPicture == null || capturedImage == null)
            {
                return;
            }

            if (hostWindowHandle != IntPtr.Zero &&
                GetWindowRect(hostWindowHandle, out RECT rect))
            {
                System.Drawing.Point clientTopLeft = hostPanel.PointToClient(new System.Drawing.Point(rect.Left, rect.Top));
                overlayPicture.SetBounds(
                    clientTopLeft.X,
                    clientTopLeft.Y,
                    Math.Max(1, rect.Right - rect.Left),
                    Math.Max(1, rect.Bottom - rect.Top));
            }

            overlayPicture.Visible = true;
            overlayPicture.BringToFront();
            SetWindowPos(overlayPicture.Handle, IntPtr.Zero, 0, 0, 0, 0, 83u);
            overlayPicture.Update();
        }

        /// <summary>
        /// Shows the overlay only if both the box and a snapshot already exist, and never captures
        /// one here. It then forces an immediate redraw and posts ScheduleRefresh at
        /// ApplicationIdle priority, so that call runs after higher-priority dispatcher work.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ShowOverlayThenRefresh()
        {
            if (overlayPicture != null && capturedImage != null)
            {
                overlayPicture.Visible = true;
                overlayPicture.BringToFront();
            }

            UpdateWindowPositions(true, true);
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(ScheduleRefresh));
        }

        /// <summary>
        /// Chooses interactionState in priority order: a handle that is allowed while the window is
        /// selected, then a control's resize handle, then a move of the pressed control, and
        /// otherwise a click on empty space. The start rectangle and mouse point are recorded, and
        /// the mouse is captured on the host panel for ContinueDrag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeginDrag(POINT screenPoint, WindowDesignerManager.CreatedDesignerControl hitControl = null, bool multiControlMode = false)
        {
            HideAlignmentGuides();

            var resizeHandle = GetResizeHandleAt(screenPoint);
            WindowDesignerManager.CreatedDesignerControl pressedControl = hitControl;
            // Hit testing runs only when no handle was hit and multi-control mode is off. In
            // multi-control mode the caller's hitControl is used as given.
            if (!multiControlMode && resizeHandle == ResizeHandle.None && IsPointInsideDesigner(screenPoint.X, screenPoint.Y))
            {
                pressedControl = HitTestControl(screenPoint.X, screenPoint.Y);
            }

            if (isWindowSelected && IsHandleAllowedInWindowMode(resizeHandle))
            {
                interactionState = resizeHandle;
            }
            else if (resizeHandle != ResizeHandle.None && selectedDesigner != null)
            {
                interactionState = resizeHandle;
            }
            else if (pressedControl != null)
            {
                // Pressing an unselected control selects it. Pressing one already in the selection
                // keeps the group and only makes it primary, so a group move starts from the
                // group.
                if (!selectedControls.Contains(pressedControl))
                {
                    SelectControl(pressedControl, true);
                }
                else
                {
                    selectedDesigner = pressedControl;
                }

                // If any selected control is locked, the click only selects and no
                // drag starts.
                if (selectedControls.Any(IsLockedControl))
                {
                    interactionState = ResizeHandle.None;
                    RefreshAllHandles();
                    return;
                }

                interactionState = ResizeHandle.Move;
            }
            else
            {
                // A click on empty designer space selects the window and captures the mouse, but
                // no start rectangle is recorded and interactionState stays None.
                if (IsPointInsideDesigner(screenPoint.X, screenPoint.Y))
                {
                    SelectWindow(true);
                    SetCapture(hostPanel.Handle);
                }

                interactionState = ResizeHandle.None;
                return;
            }

            // When any selected control passes IsSupportedDesigner, the drag goes on only as a
            // move of one control. Resizes and group moves end here with the handles refreshed.
            if (!isWindowSelected && selectedControls.Any(IsSupportedDesigner))
            {
                if (interactionState != ResizeHandle.Move || selectedControls.Count != 1)
                {
                    interactionState = ResizeHandle.None;
                    RefreshAllHandles();
                    return;
                }
            }

            IntPtr activeHandle = isWindowSelected
                ? hostWindowHandle
                : (selectedDesigner?.WindowHandle ?? IntPtr.Zero);
            // The start rectangle comes from the host window in window mode and from the primary
            // control otherwise. Without it there is no drag.
            if (activeHandle == IntPtr.Zero || !GetWindowRect(activeHandle, out dragStartRect))
            {
                interactionState = ResizeHandle.None;
                return;
            }

            currentDragRect = dragStartRect;
            dragStartMouse = screenPoint;
            isDraggingControl = false;
            savedRectangles.Clear();

            // For a group move the start rectangle is the union of the selected rectangles, and
            // each one is saved by name. Example: A (10,10,50,30) and B (40,20,90,60) give
            // (10,10,90,60). A control whose rectangle cannot be read is left out of both.
            if (interactionState == ResizeHandle.Move && selectedControls.Count > 1)
            {
                bool first = true;
                foreach (var controlView in selectedControls)
                {
                    if (GetWindowRect(controlView.WindowHandle, out RECT rect))
                    {
                        savedRectangles[controlView.Name] = rect;
                        if (first)
                        {
                            dragStartRect = rect;
                            first = false;
                        }
                        else
                        {
                            dragStartRect.Left = Math.Min(dragStartRect.Left, rect.Left);
                            dragStartRect.Top = Math.Min(dragStartRect.Top, rect.Top);
                            dragStartRect.Right = Math.Max(dragStartRect.Right, rect.Right);
                            dragStartRect.Bottom = Math.Max(dragStartRect.Bottom, rect.Bottom);
                        }
                    }
                }
                currentDragRect = dragStartRect;
            }

            if (selectedDesigner != null)
            {
                // SendMessageW is synchronous, so the primary control has handled this message
                // before the mouse is captured.
                SendMessageW(selectedDesigner.WindowHandle, 31u, IntPtr.Zero, IntPtr.Zero);
            }

            SetCapture(hostPanel.Handle);
        }

        /// <summary>
        /// Measures the mouse offset from the drag's starting point and ignores it until either
        /// axis reaches ScaleToDevice(3). Each rectangle is rebuilt from dragStartRect rather than
        /// the last one, so offsets never add up. Example with a threshold of 3: from (100,100),
        /// (102,101) is ignored, and (104,101) starts the drag and moves the rectangle by 4,1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ContinueDrag(POINT screenPoint)
        {
            if (selectedDesigner == null && !isWindowSelected)
            {
                return;
            }

            int deltaX = screenPoint.X - dragStartMouse.X;
            int deltaY = screenPoint.Y - dragStartMouse.Y;
            int minimumDragPixels = ScaleToDevice(3);
            if (!isDraggingControl)
            {
                if (Math.Abs(deltaX) < minimumDragPixels && Math.Abs(deltaY) < minimumDragPixels)
                {
                    return;
                }

                isDraggingControl = true;
            }

            RECT rect = dragStartRect;
            switch (interactionState)
            {
                case ResizeHandle.Move:
                    rect.Left += deltaX;
                    rect.Right += deltaX;
                    rect.Top += deltaY;
                    rect.Bottom += deltaY;
                    break;
                case ResizeHandle.TopLeft:
                    rect.Left += deltaX;
                    rect.Top += deltaY;
                    break;
                case ResizeHandle.Top:
                    rect.Top += deltaY;
                    break;
                case ResizeHandle.TopRight:
                    rect.Right += deltaX;
                    rect.Top += deltaY;
                    break;
                case ResizeHandle.Right:
                    rect.Right += deltaX;
                    break;
                case ResizeHandle.BottomRight:
                    rect.Right += deltaX;
                    rect.Bottom += deltaY;
                    break;
                case ResizeHandle.Bottom:
                    rect.Bottom += deltaY;
                    break;
                case ResizeHandle.BottomLeft:
                    rect.Left += deltaX;
                    rect.Bottom += deltaY;
                    break;
                case ResizeHandle.Left:
                    rect.Left += deltaX;
                    break;
            }

            // The minimum side is 12 device pixels at scale 1.0, and at scale 0.5 it is the floor
            // of 8. Left-side and top-side handles pull back that edge, other handles push the
            // right or bottom edge, so the edge across from the handle stays fixed. Example: a
            // Right drag to width 5 sets Right to Left+12.
            int minExtent = Math.Max(8, (int)Math.Round(12 * GetDesignerRenderDpiScale()));
            if (rect.Right - rect.Left < minExtent)
            {
                if (interactionState == ResizeHandle.Left || interactionState == ResizeHandle.TopLeft || interactionState == ResizeHandle.BottomLeft)
                {
                    rect.Left = rect.Right - minExtent;
                }
                else
                {
                    rect.Right = rect.Left + minExtent;
                }
            }

            if (rect.Bottom - rect.Top < minExtent)
            {
                if (interactionState == ResizeHandle.Top || interactionState == ResizeHandle.TopLeft || interactionState == ResizeHandle.TopRight)
                {
                    rect.Top = rect.Bottom - minExtent;
                }
                else
                {
                    rect.Bottom = rect.Top + minExtent;
                }
            }

            SnapRectToGrid(ref rect);

            // For a single-control move, a control that has its own element shows drop-target
            // feedback with guides hidden. Any other control shows an insertion marker, and guides
            // are hidden only while an insert edge is pending. All other drags clear the markers.
            if (interactionState == ResizeHandle.Move && selectedControls.Count == 1)
            {
                if (HasControlElement(selectedControls[0].Name))
                {
                    ResetDropTarget();
                    UpdateDropTarget(rect, selectedControls[0].Name);
                    HideAlignmentGuides();
                }
                else
                {
                    ResetInsertionMarker();
                    UpdateInsertionMarker(rect, selectedControls[0].Name);
                    if (pendingInsertEdge != PlacementEdge.None)
                    {
                        HideAlignmentGuides();
                    }
                }
            }
            else
            {
                if (pendingInsertEdge != PlacementEdge.None)
                {
                    ResetDropTarget();
                }
                ResetInsertionMarker();
            }

            // currentDragRect is the last rectangle drawn, which CommitMove commits, so an
            // unchanged result skips the overlay redraw. BeginDrag resets it to the start rectangle.
            if (rect.Left == currentDragRect.Left &&
                rect.Top == currentDragRect.Top &&
                rect.Right == currentDragRect.Right &&
                rect.Bottom == currentDragRect.Bottom)
            {
                return;
            }

            currentDragRect = rect;
            DrawOverlayRectangle(rect, interactionState == ResizeHandle.Move);
        }

        /// <summary>
        /// The grid step is 8 scaled by DPI, rounded away from zero and at least 1. In window mode
        /// only the width or height being dragged by a right or bottom handle is rounded to a
        /// multiple of the step, with at least one step. Example: step 8 and width 45 give 48.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SnapRectToGrid(ref RECT rect)
        {
            double dpiScale = GetDesignerRenderDpiScale();
            int grid = Math.Max(1, (int)Math.Round(8 * dpiScale, MidpointRounding.AwayFromZero));

            if (isWindowSelected)
            {
                int windowWidth = rect.Right - rect.Left;
                int windowHeight = rect.Bottom - rect.Top;
                if (interactionState == ResizeHandle.Right || interactionState == ResizeHandle.BottomRight)
                {
                    rect.Right = rect.Left + Math.Max(grid, (int)Math.Round((double)windowWidth / grid) * grid);
                }

                if (interactionState == ResizeHandle.Bottom || interactionState == ResizeHandle.BottomRight)
                {
                    rect.Bottom = rect.Top + Math.Max(grid, (int)Math.Round((double)windowHeight / grid) * grid);
                }

                return;
            }

            POINT origin = new POINT { X = 0, Y = 0 };
            // If the host origin cannot be converted, the rectangle is left unsnapped and the
            // guides are not touched.
            if (!ClientToScreen(hostWindowHandle, ref origin))
            {
                return;
            }

            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            // Snaps to a grid anchored at the host client origin in screen coordinates. Example:
            // origin 203, step 8, Left 230 gives 203 + round(3.375)*8 = 227. Math.Round uses
            // banker's rounding, so an offset of exactly 4.5 steps rounds to 4.
            Func<int, int, int> snap = (value, originValue) =>
                originValue + (int)Math.Round((double)(value - originValue) / grid) * grid;

            // A move snaps only the top-left corner and keeps the size, while a resize snaps only
            // the edges the handle drags.
            if (interactionState == ResizeHandle.Move)
            {
                rect.Left = snap(rect.Left, origin.X);
                rect.Top = snap(rect.Top, origin.Y);
                rect.Right = rect.Left + width;
                rect.Bottom = rect.Top + height;
            }
            else
            {
                if (interactionState == ResizeHandle.Left || interactionState == ResizeHandle.TopLeft || interactionState == ResizeHandle.BottomLeft)
                {
                    rect.Left = snap(rect.Left, origin.X);
                }

                if (interactionState == ResizeHandle.Right || interactionState == ResizeHandle.TopRight || interactionState == ResizeHandle.BottomRight)
                {
                    rect.Right = snap(rect.Right, origin.X);
                }

                if (interactionState == ResizeHandle.Top || interactionState == ResizeHandle.TopLeft || interactionState == ResizeHandle.TopRight)
                {
                    rect.Top = snap(rect.Top, origin.Y);
                }

                if (interactionState == ResizeHandle.Bottom || interactionState == ResizeHandle.BottomLeft || interactionState == ResizeHandle.BottomRight)
                {
                    rect.Bottom = snap(rect.Bottom, origin.Y);
                }
            }

            // Guide snapping runs after the grid snap when smart alignment is on by default, bit 2
            // of modifierFlags is set, or the high bit of GetKeyState(16) is set. Window mode
            // returns earlier, so there guides are neither applied nor hidden.
            if (EnableSmartAlignmentByDefault || (modifierFlags & 2) != 0 || (GetKeyState(16) & 0x8000) != 0)
            {
                SnapRectToGuides(ref rect, dpiScale);
                return;
            }

            HideAlignmentGuides();
        }
    }
}
