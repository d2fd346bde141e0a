/*
 * Implements mouse-driven editing for a window designer that shows native child windows on a
 * WinForms design surface inside a WPF control. While a control or the root window is dragged,
 * SnapResizeRect pulls the dragged screen rectangle onto edge and centre lines of other windows
 * and shows guide panels. CommitDragChanges then turns dragRect into a grid-cell move, a reparent,
 * a root resize, a group move or a single move, and writes it to WindowDesignerManager. Hit
 * testing maps native windows back to designer controls through controlsByHandle, which must stay
 * keyed by each control's current handle. Selection state (currentDesigner, selectedControls,
 * isWindowSelected) drives the resize-handle panels and the property panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Forms; // WinFormsのPanelを使用
using System.Windows.Forms.Integration; // ElementHostのために必要
using System.ComponentModel.Design;
using System.Linq.Expressions;
using System.Windows.Forms.Design;
namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : System.Windows.Controls.UserControl
{
        /// <summary>
        /// Adjusts rect, in screen pixels, so it lines up with nearby windows, then shows guides at
        /// the lines it snapped to. Snap targets are the root window's client area and every
        /// unselected valid control. Each target gives three vertical lines (left, centre, right)
        /// and three horizontal lines (top, centre, bottom). A move shifts the whole rect and keeps
        /// its size. A resize moves only the edges named by dragState, so a corner state such as
        /// LeftTop runs both the Left and the Top block below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SnapResizeRect(ref RECT rect, double scale)
        {
            // The client rect is converted to screen coordinates so it shares a coordinate space
            // with the GetWindowRect results. If conversion fails, the root is simply not a
            // target.
            List<RECT> targets = new List<RECT>(); RECT clientRect; if (GetClientRect(rootWindowHandle, out clientRect)) { POINT topLeft = new POINT { X = clientRect.Left, Y = clientRect.Top }; POINT bottomRight = new POINT { X = clientRect.Right, Y = clientRect.Bottom }; if (ClientToScreen(rootWindowHandle, ref topLeft) && ClientToScreen(rootWindowHandle, ref bottomRight)) { targets.Add(new RECT { Left = topLeft.X, Top = topLeft.Y, Right = bottomRight.X, Bottom = bottomRight.Y }); } }
            // Selected controls are excluded so a dragged control never snaps to its own edges.
            foreach ( var control in controlsByHandle.Values) { RECT controlRect; if (!selectedControls.Contains (control) && IsHierarchyValid(control)
&& GetWindowRect(control.WindowHandle, out controlRect))
                { targets.Add(controlRect);
                }
            }
            // With nothing to align to, rect is left untouched and any guides from the previous
            // mouse move are removed.
            if (targets.Count == 0) { HideAlignmentGuides();
 return; }
            // The base distance of 4 pixels is scaled by DPI and kept at least 1. For example,
            // scale 1.25 gives Round(5.0) = 5, and scale 0.1 gives Round(0.4) = 0, raised to 1.
            int threshold = Math.Max(1, (int)Math.Round(4 * scale, MidpointRounding.AwayFromZero));
            // Centres use integer division, so Left 10 and Right 21 give 15.
            int[] xLines = targets.SelectMany(target => new[] { target.Left, (target.Left + target.Right) / 2, target.Right }).ToArray();
            // For a move, x and y snap independently: one axis can snap while the other does not.
            // An unsnapped axis has offset 0 and snap line int.MinValue.
            int[] yLines = targets.SelectMany(target => new[] { target.Top, (target.Top + target.Bottom) / 2, target.Bottom }).ToArray(); int? guideX = null; int? guideY = null; if(dragState== ComponentFlags.Move) { int offsetX = FindNearestSnapOffset(new int[] { rect.Left, (rect.Left + rect.Right) / 2, rect.Right }, xLines, threshold, out int snapX); int offsetY = FindNearestSnapOffset(new int[] { rect.Top, (rect.Top + rect.Bottom) / 2, rect.Bottom }, yLines, threshold, out int snapY);
                rect.Left += offsetX; rect.Right += offsetX; rect.Top += offsetY; rect.Bottom += offsetY;
                if (snapX != int.MinValue) { guideX = snapX; }
                if (snapY != int.MinValue) { guideY = snapY; }
                // Returning here keeps the edge-resize blocks below from running for a move.
                UpdateAlignmentGuides(guideX, guideY); return;
            }
            else if (dragState == ComponentFlags.Left || dragState == ComponentFlags.LeftTop || dragState == ComponentFlags.LeftBottom) { rect.Left += FindNearestSnapOffset(new int[] { rect.Left }, xLines, threshold, out int snapX); if (snapX != int.MinValue) { guideX = snapX; } }
            // Only one of the x blocks and one of the y blocks can match a given state, so guideX
            // and guideY are set at most once each.
            if (dragState == ComponentFlags.Right || dragState == ComponentFlags.RightTop || dragState == ComponentFlags.RightBottom) { rect.Right += FindNearestSnapOffset(new int[] { rect.Right }, xLines, threshold, out int snapX); if (snapX != int.MinValue) { guideX = snapX; } }
            if (dragState == ComponentFlags.Top || dragState == ComponentFlags.LeftTop || dragState == ComponentFlags.RightTop) { rect.Top += FindNearestSnapOffset(new int[] { rect.Top }, yLines, threshold, out int snapY); if (snapY != int.MinValue) { guideY = snapY; } }
            if (dragState == ComponentFlags.Bottom || dragState == ComponentFlags.RightBottom || dragState == ComponentFlags.LeftBottom) { rect.Bottom += FindNearestSnapOffset(new int[] { rect.Bottom }, yLines, threshold, out int snapY); if (snapY != int.MinValue) { guideY = snapY; } }
            UpdateAlignmentGuides(guideX, guideY);
        }
        /// <summary>
        /// Tries every value against every line and keeps the smallest signed offset (line minus
        /// value) within threshold. Because the comparison is strict, the first pair found wins a
        /// tie. Example with values {100,150,200}, lines {103,198} and threshold 5: 100 to 103
        /// gives +3 first, then 200 to 198 gives distance 2 and replaces it, so the result is -2
        /// with snapLine 198. If no pair is close enough, the result is 0 and snapLine stays
        /// int.MinValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindNearestSnapOffset(int[] values, int[] lines, int threshold, out int snapLine)
        {
            int bestOffset = 0; int bestDistance = threshold + 1; snapLine = int.MinValue; foreach (int value in values) { foreach (int line in lines) { int offset = line - value; int distance = Math.Abs(offset); if (distance < bestDistance && distance <= threshold ) { bestOffset = offset; bestDistance = distance; snapLine = line; } } }
            return bestOffset;
        }
        /// <summary>
        /// Ends a drag and applies dragRect. The outcome is checked in this order: no change;
        /// grid-cell move; reparent or insert through TryMoveControl; root-window resize; group
        /// move; single control move or resize. Sizes are converted from device pixels to logical
        /// units by dividing by the DPI scale. The native window is then set to the rounded logical
        /// value times the scale, so the window and the stored rect agree.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommitDragChanges()
        {
            HideAlignmentGuides();
            // Drop targets are resolved from the final dragRect and copied into locals before
            // dragState is reset. Only a pending move of exactly one control can be a grid move or
            // a reparent.
            if (dragState == ComponentFlags.None || (currentDesigner == null && !isWindowSelected)) { return; } ComponentFlags state = dragState; string targetParentName = null; int targetIndex = -1; AnchorSide insertMode = AnchorSide.None; int gridColumn = -1; int gridRow = -1; bool isGridMove = (state == ComponentFlags.Move && isDragPending && selectedControls.Count == 1
&& IsGridCellChild(selectedControls[0].Name)); if (isGridMove) { UpdateGridDropTarget(dragRect, selectedControls[0].Name); gridColumn = gridDropColumn; gridRow = gridDropRow; } else if (state == ComponentFlags.Move && isDragPending && selectedControls.Count == 1) { UpdateDropTarget(dragRect, selectedControls[0].Name); targetParentName = pendingParentName; targetIndex = pendingChildIndex; insertMode = pendingInsertMode; }
            // dragState is cleared before the no-change check so every later path leaves the
            // designer idle. A rect equal to its start, such as a click without movement, only
            // releases capture and clears visuals; nothing is written to the model.
            dragState = ComponentFlags.None; if (dragRect.Left == dragStartRect.Left && dragRect.Top == dragStartRect.Top && dragRect.Right == dragStartRect.Right && dragRect.Bottom == dragStartRect.Bottom) { ReleaseDragCapture(); HideDropIndicator(); ClearOutline(); return; }
            ClearOutline(); ReleaseDragCapture(); HideDropIndicator();
            // A grid move whose target cell could not be resolved (-1) only restores the selection
            // visuals. It never falls through to free positioning.
            if (isGridMove) { if (gridColumn >= 0 && gridRow >= 0) { MoveControlToGridCell(selectedControls[0].Name, gridColumn, gridRow); return; } RefreshSelection(); return; }
            // If TryMoveControl declines, the drop is treated as an ordinary move within the
            // current parent.
            if (insertMode != AnchorSide.None && !string.IsNullOrEmpty(targetParentName)
               && selectedControls.Count == 1 && TryMoveControl(selectedControls[0], targetParentName, targetIndex, insertMode))
            {
                return;
            }
            double scale = GetDpiScale();
            // For the root window, only the size changes. The position is the start corner mapped
            // into designSurface client coordinates. Example at scale 1.5 with a 301-pixel width:
            // 301 / 1.5 = 200.67, which rounds to 201 logical units, and 201 × 1.5 = 301.5 gives a
            // native width of Round(301.5) = 302.
            if (isWindowSelected) { int rootWidth = Math.Max(1, (int)Math.Round((dragRect.Right - dragRect.Left) / scale, MidpointRounding.AwayFromZero)); int rootHeight = Math.Max(1, (int)Math.Round((dragRect.Bottom - dragRect.Top) / scale, MidpointRounding.AwayFromZero)); System.Drawing.Point location = designSurface.PointToClient(new System.Drawing.Point(dragStartRect.Left, dragStartRect.Top)); MoveWindow(rootWindowHandle, location.X, location.Y, (int)Math.Round(rootWidth * scale), (int)Math.Round(rootHeight * scale), true); ApplyRemoteResize(rootWidth, rootHeight);
                if (GetWindowRect(rootWindowHandle, out RECT rootRect)) { LayoutResizeHandles(rootRect); } UpdateDesignSurface(); return; }
            // A group move applies the same delta to each control's start bounds from
            // boundsByName. Controls in lockedControlNames are skipped. All writes go inside one
            // history group.
            if (state == ComponentFlags.Move && boundsByName.Count > 1) { double groupScale = GetDpiScale(); int deltaX = dragRect.Left - dragStartRect.Left; int deltaY = dragRect.Top - dragStartRect.Top; WindowDesignerManager manager = WindowDesignerManager.Instance; long historyGroup = manager.BeginHistoryGroup(); try { foreach (WindowDesignerManager.CreatedDesignerControl control in selectedControls) { if (lockedControlNames.Contains(control.Name) || !boundsByName.TryGetValue(control.Name, out RECT startBounds)) continue;
                        // A control whose parent handle cannot be found or converted is skipped,
                        // and nothing is written for it.
                        IntPtr controlParent = FindControlHandle(control.Name); POINT origin = new POINT { X = 0, Y = 0 }; if (controlParent != IntPtr.Zero && ClientToScreen(controlParent, ref origin)) { int newLeft = Math.Max(0, (int)Math.Round((startBounds.Left + deltaX - origin.X) / groupScale)); int newTop = Math.Max(0, (int)Math.Round((startBounds.Top + deltaY - origin.Y) / groupScale)); int newWidth = Math.Max(1, (int)Math.Round((startBounds.Right - startBounds.Left) / groupScale)); int newHeight = Math.Max(1, (int)Math.Round((startBounds.Bottom - startBounds.Top) / groupScale)); MoveWindow(control.WindowHandle, (int)Math.Round(newLeft * groupScale), (int)Math.Round(newTop * groupScale), (int)Math.Round(newWidth * groupScale), (int)Math.Round(newHeight * groupScale), true); manager.UpdateChildControlRect(designedWindowName, control.Name, newLeft, newTop, newWidth, newHeight); }
                    }
                }
                finally
                {
                    // Closing the history group in finally keeps the group balanced even if a
                    // write throws.
                    manager.EndHistoryGroup(historyGroup);
                }
                // boundsByName is cleared so the next drag captures fresh start bounds.
                boundsByName.Clear(); RefreshDesignerControls(false, false); RefreshSelection(); UpdatePropertyPanelSelection(); NotifyLayoutChanged(); return; }
            // currentDesigner is non-null here: the guard at the top returns when it is null and
            // the window is not selected, and the window case has already returned. Coordinates
            // are made relative to the parent window's client origin. If that parent cannot be
            // resolved, the method returns without updating the model.
            POINT parentOrigin = new POINT { X = 0, Y = 0 }; IntPtr parentHandle = FindControlHandle(currentDesigner.Name); if (parentHandle == IntPtr.Zero || !ClientToScreen(parentHandle, ref parentOrigin)) return;
            // Example: dragRect.Left 250, parent origin X 100 and scale 1.5 give Left = Round(150
            // / 1.5) = 100. A position left of the parent clamps to 0.
            int left = Math.Max(0, (int)Math.Round((dragRect.Left - parentOrigin.X) / scale, MidpointRounding.AwayFromZero));
            int top = Math.Max(0, (int)Math.Round((dragRect.Top - parentOrigin.Y) / scale, MidpointRounding.AwayFromZero));
            int width = Math.Max(1, (int)Math.Round((dragRect.Right - dragRect.Left) / scale, MidpointRounding.AwayFromZero));
            // Both the moved control and the root are invalidated so the old and new areas
            // repaint.
            int height = Math.Max(1, (int)Math.Round((dragRect.Bottom - dragRect.Top) / scale, MidpointRounding.AwayFromZero)); MoveWindow(currentDesigner.WindowHandle, (int)Math.Round(left * scale), (int)Math.Round(top * scale), (int)Math.Round(width * scale), (int)Math.Round(height * scale), true); InvalidateRect(currentDesigner.WindowHandle, IntPtr.Zero, true); InvalidateRect(rootWindowHandle, IntPtr.Zero, false);
            if (GetWindowRect(currentDesigner.WindowHandle, out RECT windowRect)) { LayoutResizeHandles(windowRect); }
            // The model is updated only after the native window has moved, and then the designer
            // controls and selection are rebuilt from it.
            WindowDesignerManager.Instance.UpdateChildControlRect(designedWindowName, currentDesigner.Name, left, top, width, height); RefreshDesignerControls(false, false); RefreshSelection();
            ScheduleDelayedRefresh(currentDesigner.Name); UpdateDesignSurface();
        }
        /// <summary>
        /// Places a guide at the rectangle's right edge, using the larger of Left and Right. The y
        /// value is one pixel above Bottom but no higher than Top + 1; for example, Top 10 and
        /// Bottom 11 give y = 11.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowCornerGuide(RECT rect)
        {
            int x = Math.Max(rect.Left, rect.Right);
            int y = Math.Max(rect.Top + 1, rect.Bottom - 1);
            ShowGuideAt(x, y); }
        /// <summary>
        /// Returns the native window that a control's stored coordinates are relative to. An empty
        /// name maps to the root. A control with ParentTabIndex &gt;= 0 uses its actual native
        /// parent. Otherwise the control's element is found by its Name attribute in the loaded
        /// window's XML, and the parent element's registered control is used. In every unresolved
        /// case the root window handle is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IntPtr FindControlHandle(string controlName)
        {
            if (string.IsNullOrEmpty(controlName)) { return rootWindowHandle; } WindowDesignerManager.CreatedDesignerControl control = controlsByHandle.Values.FirstOrDefault(item => item != null && string.Equals(item.Name, controlName, StringComparison.Ordinal)); if (control != null && control.ParentTabIndex >= 0)
            {
                IntPtr parent = GetParent(control.WindowHandle);
                if (parent != IntPtr.Zero)
                {
                    return parent;
                }
            }
            // If the loaded window or the element is missing, parentElement is null. The method
            // then returns the root before GetLoadedWindow's result is used a second time.
            XElement element = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement?.Descendants().FirstOrDefault(node => string.Equals(node.Attribute(nameof(Name))?.Value, controlName, StringComparison.Ordinal)); XElement parentElement = element?.Parent; if (parentElement == null || parentElement == WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName).RootElement) { return rootWindowHandle; } string parentName = parentElement.Attribute(nameof(Name))?.Value;
            if (!string.IsNullOrEmpty(parentName))
            {
                var parentControl = controlsByHandle.Values.FirstOrDefault(item => item != null && string.Equals(item.Name, parentName, StringComparison.Ordinal));
                if (parentControl != null && parentControl.WindowHandle != IntPtr.Zero)
                {
                    return parentControl.WindowHandle;
                }
            }
            return rootWindowHandle;
        }
        /// <summary>
        /// Finds the designer control under a screen point. First it descends from the root through
        /// at most 32 levels of child windows, converting the point into each window's client
        /// coordinates and stopping when no deeper child exists. The deepest window found is mapped
        /// to the nearest registered ancestor. If none is found, visible windows reached through
        /// GetWindow from the root are tried instead, with right and bottom edges exclusive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WindowDesignerManager.CreatedDesignerControl FindDesignerControlAt(int x, int y)
        {
            if (!IsPointInsideWindow(x, y)) { return null; }
            POINT point = new POINT { X = x, Y = y }; IntPtr hwnd = rootWindowHandle; for (int depth = 0; depth < 32; depth++)
            {
                POINT clientPoint = point; if (!ScreenToClient(hwnd, ref clientPoint)) { break; }
                IntPtr child = ChildWindowFromPointEx(hwnd, clientPoint, 1u); if (child == IntPtr.Zero || child == hwnd) { break; }
                hwnd = child;
            }
            WindowDesignerManager.CreatedDesignerControl control = FindControlForWindow(hwnd); if (control != null) { return control; }
            for (IntPtr sibling = GetWindow(rootWindowHandle, 5u); sibling != IntPtr.Zero; sibling = GetWindow(sibling, 2u)) { if (!IsWindowVisible(sibling)) { continue; } if (!GetWindowRect(sibling, out RECT siblingRect) || x < siblingRect.Left || x >= siblingRect.Right || y < siblingRect.Top || y >= siblingRect.Bottom) { continue; } control = FindControlForWindow(sibling); if (control != null) { return control; } }
            return null;
        }
        /// <summary>
        /// Walks up the parent chain to the first window registered in controlsByHandle. The root
        /// window itself is never matched, and null is returned if the chain reaches the root or
        /// ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WindowDesignerManager.CreatedDesignerControl FindControlForWindow(IntPtr hwnd) { for (IntPtr current = hwnd; current != IntPtr.Zero && current != rootWindowHandle; current = GetParent(current)) { if (controlsByHandle.TryGetValue(current, out WindowDesignerManager.CreatedDesignerControl control)) { return control; } } return null; }
        /// <summary>
        /// Replaces the selection with a single control, or with none if control is null; either
        /// way the window selection is cleared. The property panel is refreshed only when
        /// refreshPanel is true and something differs: the selection changed, no panel exists, or
        /// the panel shows another window or object. With no control, the panel target is the
        /// designed window.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSelectedControl(WindowDesignerManager.CreatedDesignerControl control, bool refreshPanel = true)
        {
            bool changed = currentDesigner != control; selectedControls.Clear(); if (control != null) { selectedControls.Add(control); } currentDesigner = control; isWindowSelected = false; RefreshSelection(); string objectName = control?.Name ?? designedWindowName; PropertyPanelControl panel = GetPropertyPanel(); if (refreshPanel && (changed || panel == null || !string.Equals(panel.GetCurrentWindowName(), designedWindowName, StringComparison.Ordinal)
               || !string.Equals(panel.GetCurrentObjectName(), objectName, StringComparison.Ordinal)))
            {
                RefreshPropertyPanel(objectName);
            }
        }
        /// <summary>
        /// Hit-tests the eight resize handles, which are panels 4 to 11 in the same order as the
        /// handles array (that order matches the cursors set in CreateResizeHandles). Each handle's
        /// bounds are enlarged by 3 logical units converted to device pixels, and the first match
        /// in order wins. When the root window is selected, only the right, bottom and right-bottom
        /// handles resize it; the others return None.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ComponentFlags GetResizeHandleAt(POINT screenPoint)
        {
            if (currentDesigner == null && !isWindowSelected
               || handlePanels.Count != 12) { return ComponentFlags.None; }
            ComponentFlags[] handles = new ComponentFlags[] { ComponentFlags.LeftTop, ComponentFlags.Top, ComponentFlags.RightTop, ComponentFlags.Right, ComponentFlags.RightBottom, ComponentFlags.Bottom, ComponentFlags.LeftBottom, ComponentFlags.Left };
            for (int index = 0; index < 8; index++) { System.Drawing.Rectangle bounds = handlePanels[index + 4].RectangleToScreen(handlePanels[index + 4].ClientRectangle); int tolerance = ToDeviceUnits(3d); bounds.Inflate(tolerance, tolerance); if (bounds.Contains(screenPoint.X, screenPoint.Y)) { if (isWindowSelected  && !IsEastOrSouthHandle(handles[index]) ) { return ComponentFlags.None; } return handles[index]; } } return ComponentFlags.None;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsEastOrSouthHandle(ComponentFlags handle) { switch (handle) { case ComponentFlags.Right: case ComponentFlags.Bottom: return true; } return handle == ComponentFlags.RightBottom; }
        /// <summary>
        /// changed is true only when the window was not already selected. Handles are laid out
        /// around the root window's screen rect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectRootWindow(bool refreshPanel = true) { bool changed = !isWindowSelected; isWindowSelected = true; currentDesigner = null; selectedControls.Clear(); HideAllHandles(); if (rootWindowHandle != IntPtr.Zero && GetWindowRect(rootWindowHandle, out RECT rootRect)) { LayoutResizeHandles(rootRect); } PropertyPanelControl panel = GetPropertyPanel(); if (refreshPanel && (changed || panel == null || !string.Equals(panel.GetCurrentWindowName(), designedWindowName, StringComparison.Ordinal)
               || !string.Equals(panel.GetCurrentObjectName(), designedWindowName, StringComparison.Ordinal)))
        {
            RefreshPropertyPanel(designedWindowName);
    }
        }
        /// <summary>
        /// Selects by name without refreshing the property panel. The designed window's own name
        /// selects the root, and an unknown name is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SelectObjectByName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName) || rootWindowHandle == IntPtr.Zero) { return; } if (string.Equals(objectName, designedWindowName, StringComparison.Ordinal)) { isWindowSelected = true; currentDesigner = null; selectedControls.Clear(); HideAllHandles(); if (GetWindowRect(rootWindowHandle, out RECT rootRect)) { LayoutResizeHandles(rootRect); } UpdateSelectionVisuals(); return; } var control = controlsByHandle.Values.FirstOrDefault(item => item != null && string.Equals(item.Name, objectName, StringComparison.Ordinal)); if (control == null) { return; } isWindowSelected = false; currentDesigner = control; selectedControls.Clear(); selectedControls.Add(control); RefreshSelection(); UpdateSelectionVisuals(); }
        /// <summary>
        /// Re-keys controlsByHandle when a control's native handle is recreated. Calls from other
        /// threads are re-posted to the dispatcher. The entry under the old key is removed before
        /// the new one is added, and a call with an unchanged handle does nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateControlHandle(string controlName, IntPtr currentHandle)
        {
            if (string.IsNullOrEmpty(controlName) || currentHandle == IntPtr.Zero) { return; }
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => UpdateControlHandle(controlName, currentHandle))); return; }
            var control = controlsByHandle.Values.FirstOrDefault(item => item != null && string.Equals(item.Name, controlName, StringComparison.Ordinal));
            if (control == null || control.WindowHandle == currentHandle) { return; }
            controlsByHandle.Remove(control.WindowHandle);
            control.WindowHandle = currentHandle;
            controlsByHandle[currentHandle] = control;
            RefreshHandleMap();
            if (currentDesigner == control
               && GetWindowRect(currentHandle, out RECT windowRect))
            {
                    LayoutResizeHandles(windowRect);
            }
            UpdateDesignSurface();
        }
        /// <summary>
        /// Creates the 12 handle panels once, each a white frame around a filled inner panel. Mouse
        /// handlers go on both panels so that clicks on either one reach the drag logic. Only
        /// panels 4 to 11 get resize cursors; these are the panels GetResizeHandleAt tests.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateResizeHandles()
        {
            if (handlePanels.Count != 0 || designSurface == null) { return; }
            for (int index = 0; index < 12; index++)
            {
                Panel handle = new Panel { BackColor = System.Drawing.Color.White, Padding = new Padding(1), TabStop = false, Visible = false };
                Panel inner = new Panel { Dock = DockStyle.Fill, BackColor = System.Drawing.Color.FromArgb(0, 0, 128), TabStop = false };
                handle.Controls.Add(inner);
                handle.MouseDown += OnHandleMouseDown;
                handle.MouseMove += OnHandleMouseMove;
                handle.MouseUp += OnHandleMouseUp;
                inner.MouseDown += OnHandleMouseDown;
                inner.MouseMove += OnHandleMouseMove;
                inner.MouseUp += OnHandleMouseUp;
                designSurface.Controls.Add(handle);
                handlePanels.Add(handle);
            }
            handlePanels[4].Cursor = Cursors.SizeNWSE;
            handlePanels[5].Cursor = Cursors.SizeNS;
            handlePanels[6].Cursor = Cursors.SizeNESW;
            handlePanels[7].Cursor = Cursors.SizeWE;
            handlePanels[8].Cursor = Cursors.SizeNWSE;
            handlePanels[9].Cursor = Cursors.SizeNS;
            handlePanels[10].Cursor = Cursors.SizeNESW;
            handlePanels[11].Cursor = Cursors.SizeWE;
        }
        /// <summary>
        /// Creates the two guide panels once, hidden. The non-null check on horizontalGuide
        /// prevents creating them twice.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateGuideLines()
        {
            if (designSurface == null || horizontalGuide != null) { return; }
            horizontalGuide = new Panel { BackColor = System.Drawing.Color.Magenta, TabStop = false, Visible = false };
            verticalGuide = new Panel { BackColor = System.Drawing.Color.Blue, TabStop = false, Visible = false };
            designSurface.Controls.Add(horizontalGuide);
            designSurface.Controls.Add(verticalGuide);
        }
        /// <summary>
        /// Vertical guides span the root window's client height and horizontal guides span its
        /// width, both in designSurface coordinates. Each guide is one logical unit thick and
        /// centred on its line. A null value hides that guide. Everything is hidden when guides are
        /// switched off or the root's client rect cannot be read. BringToFront keeps a visible
        /// guide above the other surface controls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateAlignmentGuides(int? guideX, int? guideY)
        {
            CreateGuideLines(); if (!ShowAlignmentGuides || horizontalGuide == null || !GetClientRect(rootWindowHandle, out RECT clientRect)) { HideAlignmentGuides(); return; } POINT topLeft = new POINT { X = clientRect.Left, Y = clientRect.Top };
            POINT bottomRight = new POINT { X = clientRect.Right, Y = clientRect.Bottom }; if (!ClientToScreen(rootWindowHandle, ref topLeft) || !ClientToScreen(rootWindowHandle, ref bottomRight)) { HideAlignmentGuides(); return; }
            System.Drawing.Point clientTopLeft = designSurface.PointToClient(new System.Drawing.Point(topLeft.X, topLeft.Y));
            System.Drawing.Point clientBottomRight = designSurface.PointToClient(new System.Drawing.Point(bottomRight.X, bottomRight.Y)); int thickness = ToDeviceUnits(1d);
            if (guideX.HasValue) { System.Drawing.Point guidePoint = designSurface.PointToClient(new System.Drawing.Point(guideX.Value, topLeft.Y)); verticalGuide.SetBounds(guidePoint.X - thickness / 2, clientTopLeft.Y, thickness, Math.Max(1, clientBottomRight.Y - clientTopLeft.Y)); verticalGuide.Visible = true; verticalGuide.BringToFront(); }
            else { verticalGuide.Visible = false; } if (guideY.HasValue) { System.Drawing.Point guidePoint = designSurface.PointToClient(new System.Drawing.Point(topLeft.X, guideY.Value)); horizontalGuide.SetBounds(clientTopLeft.X, guidePoint.Y - thickness / 2, Math.Max(1, clientBottomRight.X - clientTopLeft.X), thickness); horizontalGuide.Visible = true; horizontalGuide.BringToFront(); }
            else { horizontalGuide.Visible = false; }
        }
        /// <summary>
        /// Checks each panel for null so it can run before CreateGuideLines has created them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideAlignmentGuides() { if (horizontalGuide != null) { horizontalGuide.Visible = false; } if (verticalGuide != null) { verticalGuide.Visible = false; } }
        /// <summary>
        /// Creates the selection border panel once, hidden and disabled. It is skipped while the
        /// design surface is missing or disposed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateSelectionBorder()
        {
            if (designSurface == null || designSurface.IsDisposed || selectionBorder != null) { return; }
            selectionBorder = new Panel { BackColor = System.Drawing.Color.FromArgb(0, 120, 215), TabStop = false, Visible = false, Enabled = false };
            designSurface.Controls.Add(selectionBorder);
        }
    }
}
