using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl
    {
        // Brings the control map and the selection in line with the window's XML in the manager:
        // controls whose element or window is gone are dropped.
        internal void RefreshOpenWindowFromManager(bool restoreUnmanagedControls, bool refreshVisuals)
        {
            if (!Dispatcher.CheckAccess())
            {
                DesignerRefreshContext context = new DesignerRefreshContext { Owner = this, restoreUnmanagedControls = restoreUnmanagedControls, refreshVisuals = refreshVisuals };
                Dispatcher.BeginInvoke(new Action(context.InvokeRefresh));
                return;
            }
            XElement root = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement;
            if (root == null)
                return;
            HashSet<string> names = new HashSet<string>(root.Descendants().Select(GetElementName).Where(name => name != null), StringComparer.Ordinal);
            foreach (var pair in controlsByHandle.Where(pair => !IsWindow(pair.Key) || !names.Contains(pair.Value.Name)).ToList())
                controlsByHandle.Remove(pair.Key);
            selectedControls.RemoveAll(control => !controlsByHandle.ContainsKey(control.WindowHandle));
            if (selectedDesigner != null && !selectedControls.Contains(selectedDesigner))
                selectedDesigner = selectedControls.LastOrDefault();
            if (restoreUnmanagedControls)
                ApplyLoadedWindow();
            UpdateCanvasSize();
            if (refreshVisuals)
            {
                RaiseAllWindows();
                RefreshAllHandles();
            }
        }

        // After an undo or redo of created or deleted controls the window is rebuilt from the
        // restored XML; the control that exists afterwards (or its parent) is selected.
        internal void ApplyStructureHistory(List<WindowDesignerManager.StructureHistoryChange> changes, bool isUndo)
        {
            if (!Dispatcher.CheckAccess())
            {
                StructureHistoryApplier applier = new StructureHistoryApplier { snapshot = changes, UndoContext = new UndoFlagHolder { Designer = this, isUndo = isUndo } };
                Dispatcher.BeginInvoke(new Action(applier.ApplySnapshot));
                return;
            }
            WindowDesignerManager.StructureHistoryChange last = changes?.LastOrDefault(change => change != null);
            SelectNamedObject(last == null ? null : last.IsCreation == isUndo ? last.ParentControlName : last.ControlName);
        }

        private void ReloadDesigner() => SelectNamedObject(selectedDesigner?.Name);

        // Removes the selected controls from the window's XML as one undo step, then rebuilds the
        // window from it.
        private void DeleteSelectedControls()
        {
            if (isWindowSelected || selectedControls.Count == 0)
                return;
            WindowDesignerManager manager = WindowDesignerManager.Instance;
            long group = manager.BeginHistoryGroup();
            try
            {
                foreach (WindowDesignerManager.CreatedDesignerControl control in selectedControls.ToList())
                    manager.DeleteChildControl(designedWindowName, control.Name);
            }
            finally
            {
                manager.EndHistoryGroup(group);
            }
            SelectNamedObject(null);
        }

        private void ClearSelection()
        {
            selectedControls.Clear();
            selectedDesigner = null;
            isWindowSelected = false;
            HideResizeHandles();
        }

        private void ResetEmbeddedPick()
        {
            isPlacementPending = false;
            ResetInsertionMarker();
        }

        private bool SelectControlByName(string controlName, bool showPropertyPanel)
        {
            WindowDesignerManager.CreatedDesignerControl control = controlsByHandle.Values.FirstOrDefault(candidate => string.Equals(candidate.Name, controlName, StringComparison.Ordinal));
            if (control == null)
                return false;
            SelectControl(control, showPropertyPanel);
            return true;
        }

        // A double click shows the control's properties; a layout change redraws the window.
        private void UpdateDesignerState(bool showPropertyPanel)
        {
            RaiseAllWindows();
            if (showPropertyPanel)
                SelectMainTab();
        }

        private void SetGridVisible(bool visible)
        {
            gridDotsHidden = !visible;
            RaiseAllWindows();
        }

        // Until the embedded window has the stored logical size, each tick applies it.
        private void OnSyncTimerTick(object sender, EventArgs e)
        {
            if (!isSizeSynced && remoteWidth > 0 && remoteHeight > 0)
                isSizeSynced = TrySetLogicalSize(remoteWidth, remoteHeight);
        }

        private void EndDragCapture()
        {
            isDraggingControl = false;
            ReleaseCapture();
        }

        private void ClearDragFeedback()
        {
            ResetDropTarget();
            ResetInsertionMarker();
        }

        // Marks the new control's lower-right corner, where its size grip sits, until the next
        // drag or drop hides the outline.
        private void ShowMarkerAt(int x, int y)
        {
            int half = ScaleToDevice(3);
            dragBorderLayer?.ShowBorder(System.Drawing.Rectangle.FromLTRB(x - half, y - half, x + half, y + half), false, (float)GetDesignerRenderDpiScale(), null, true, 1f);
        }

        private RECT GetDropRect(POINT dropPoint) => new RECT
        {
            Left = Math.Min(lastDropPoint.X, dropPoint.X),
            Top = Math.Min(lastDropPoint.Y, dropPoint.Y),
            Right = Math.Max(lastDropPoint.X, dropPoint.X),
            Bottom = Math.Max(lastDropPoint.Y, dropPoint.Y),
        };

        // Client area of the window or of a shown control, in screen coordinates.
        private bool TryGetClientScreenRect(string objectName, out RECT bounds)
        {
            bounds = default(RECT);
            IntPtr handle = string.Equals(objectName, designedWindowName, StringComparison.Ordinal) ? hostWindowHandle
                : controlsByHandle.Values.FirstOrDefault(control => string.Equals(control.Name, objectName, StringComparison.Ordinal))?.WindowHandle ?? IntPtr.Zero;
            POINT origin = new POINT();
            if (handle == IntPtr.Zero || !IsWindow(handle) || !GetClientRect(handle, out RECT client) || !ClientToScreen(handle, ref origin))
                return false;
            bounds = new RECT { Left = origin.X, Top = origin.Y, Right = origin.X + client.Right, Bottom = origin.Y + client.Bottom };
            return true;
        }

        private void ResolveCreateTargetParent(POINT point, string movingName) =>
            ResolveInsertionTarget(point, new RECT { Left = point.X, Top = point.Y, Right = point.X, Bottom = point.Y }, movingName);

        private void ResolveDropTarget(RECT rect, string controlName) =>
            ResolveInsertionTarget(new POINT { X = (rect.Left + rect.Right) / 2, Y = (rect.Top + rect.Bottom) / 2 }, rect, controlName);

        // When the item lies within 8 logical pixels of an edge of the grid container under the
        // point, that container, its page and the edge become the pending insertion target (a new
        // track on that edge); otherwise there is none.
        private void ResolveInsertionTarget(POINT point, RECT item, string movingName)
        {
            pendingParentName = null;
            pendingInsertPageIndex = -1;
            pendingInsertEdge = PlacementEdge.None;
            WindowDesignerManager.CreatedDesignerControl hit = HitTestControl(point.X, point.Y);
            // A moving control is never its own target: its parent is.
            while (hit != null && string.Equals(hit.Name, movingName, StringComparison.Ordinal))
            {
                string parentName = hit.ParentName;
                hit = controlsByHandle.Values.FirstOrDefault(control => string.Equals(control.Name, parentName, StringComparison.Ordinal));
            }
            string containerName = ResolveParentName(hit, out int pageIndex);
            if (!IsGridContainer(FindElementByName(containerName)) || !TryGetClientScreenRect(containerName, out RECT bounds))
                return;
            PlacementEdge edge = FindNearestEdge(bounds, item, ScaleToDevice(8));
            if (edge == PlacementEdge.None)
                return;
            pendingParentName = containerName;
            pendingInsertPageIndex = pageIndex;
            pendingInsertEdge = edge;
        }

        private static PlacementEdge FindNearestEdge(RECT bounds, RECT item, int band)
        {
            int[] distances = { Math.Abs(item.Top - bounds.Top), Math.Abs(bounds.Right - item.Right), Math.Abs(bounds.Bottom - item.Bottom), Math.Abs(item.Left - bounds.Left) };
            int nearest = Array.IndexOf(distances, distances.Min());
            return distances[nearest] <= band ? (PlacementEdge)(nearest + 1) : PlacementEdge.None;
        }

        private void ResetInsertionMarker()
        {
            pendingParentName = null;
            pendingInsertPageIndex = -1;
            pendingInsertEdge = PlacementEdge.None;
            highlightBorderLayer?.HideBorder();
        }

        // A bar along the container edge where the dragged control would get a new track.
        private void UpdateInsertionMarker(RECT rect, string controlName)
        {
            ResolveDropTarget(rect, controlName);
            if (pendingInsertEdge == PlacementEdge.None || !TryGetClientScreenRect(pendingParentName, out RECT bar))
                return;
            int thickness = ScaleToDevice(3);
            switch (pendingInsertEdge)
            {
                case PlacementEdge.Top: bar.Bottom = bar.Top + thickness; break;
                case PlacementEdge.Right: bar.Left = bar.Right - thickness; break;
                case PlacementEdge.Bottom: bar.Top = bar.Bottom - thickness; break;
                case PlacementEdge.Left: bar.Right = bar.Left + thickness; break;
            }
            highlightBorderLayer?.ShowBorder(System.Drawing.Rectangle.FromLTRB(bar.Left, bar.Top, bar.Right, bar.Bottom), false, (float)GetDesignerRenderDpiScale(), System.Drawing.Color.DodgerBlue, true, 1f);
        }

        private void ResetDropTarget()
        {
            dropCellColumn = -1;
            dropCellRow = -1;
            highlightBorderLayer?.HideBorder();
        }

        // Outlines the grid cell that a grid child dragged to rect would move to.
        private void UpdateDropTarget(RECT rect, string controlName)
        {
            RECT? cell = FindDropCell(rect, controlName);
            if (cell.HasValue)
                highlightBorderLayer?.ShowBorder(System.Drawing.Rectangle.FromLTRB(cell.Value.Left, cell.Value.Top, cell.Value.Right, cell.Value.Bottom), false, (float)GetDesignerRenderDpiScale(), System.Drawing.Color.DodgerBlue, false, 2f);
        }

        // The cell of the control's grid container under the centre of rect: its column and row
        // go to dropCellColumn and dropCellRow (-1 outside the grid), and its screen
        // bounds are returned.
        private RECT? FindDropCell(RECT rect, string controlName)
        {
            dropCellColumn = -1;
            dropCellRow = -1;
            XElement root = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement;
            if (!FindControlElement(controlName, out XElement _, out XElement container)
                || !TryGetClientScreenRect(ReferenceEquals(container, root) ? designedWindowName : GetElementName(container), out RECT bounds)
                || !TryParseGridTracks(container.Attribute(StringTable.StringTable.Lookup(134384))?.Value, out List<GridTrack> rows)
                || !TryParseGridTracks(container.Attribute(StringTable.StringTable.Lookup(134422))?.Value, out List<GridTrack> columns))
                return null;
            int row = FindTrack(rows.Select(track => track.Value).ToArray(), (rect.Top + rect.Bottom) / 2 - bounds.Top, bounds.Bottom - bounds.Top, out int top, out int bottom);
            int column = FindTrack(columns.Select(track => track.Value).ToArray(), (rect.Left + rect.Right) / 2 - bounds.Left, bounds.Right - bounds.Left, out int left, out int right);
            if (row < 0 || column < 0)
                return null;
            dropCellColumn = column;
            dropCellRow = row;
            return new RECT { Left = bounds.Left + left, Top = bounds.Top + top, Right = bounds.Left + right, Bottom = bounds.Top + bottom };
        }

        // The extent is shared among the tracks in proportion to their sizes (equally when a size
        // is not positive); gives the track holding offset and its span, or -1 outside.
        private static int FindTrack(double[] sizes, int offset, int extent, out int start, out int end)
        {
            start = end = 0;
            bool proportional = sizes.All(size => size > 0);
            double total = proportional ? sizes.Sum() : sizes.Length;
            double position = 0;
            for (int i = 0; i < sizes.Length && offset >= 0; i++)
            {
                start = (int)Math.Round(position * extent / total);
                position += proportional ? sizes[i] : 1;
                end = (int)Math.Round(position * extent / total);
                if (offset < end)
                    return i;
            }
            return -1;
        }

        // Moves a grid child to another cell, keeping its spans, as one undo step.
        private void MoveToGridCell(string controlName, int column, int row)
        {
            if (!FindControlElement(controlName, out XElement element, out XElement _))
                return;
            TryParseIntList(element.Attribute(StringTable.StringTable.Lookup(134356))?.Value, 4, new[] { 0, 0, 1, 1 }, out int[] cell);
            if (cell[0] != row || cell[1] != column)
            {
                WindowDesignerManager manager = WindowDesignerManager.Instance;
                WindowDesignerManager.WindowStateSnapshot before = manager.CaptureWindowStateSnapshot(designedWindowName);
                cell[0] = row;
                cell[1] = column;
                element.SetAttributeValue(StringTable.StringTable.Lookup(134356), string.Join(StringTable.StringTable.Lookup(99150), cell));
                manager.RecordWindowSnapshotChange(designedWindowName, controlName, StringTable.StringTable.Lookup(133828), -1, before, manager.CaptureWindowStateSnapshot(designedWindowName));
                manager.MarkDirty(designedWindowName);
                RefreshOpenWindowFromManager(false, false);
                ShowSelectionInPanel();
            }
            RefreshAllHandles();
        }

        // Aligns, spaces or sizes the selected controls that are free to move (not locked, not in
        // a grid) against the primary selection, as one undo step.
        private void AlignSelection(BorderSide side)
        {
            if (isWindowSelected || selectedDesigner == null || !TryGetWindowRect(selectedDesigner.WindowHandle, out RECT anchor))
                return;
            var controls = new List<WindowDesignerManager.CreatedDesignerControl>();
            var rects = new List<RECT>();
            foreach (WindowDesignerManager.CreatedDesignerControl control in selectedControls)
            {
                if (!lockedControlNames.Contains(control.Name) && !HasControlElement(control.Name) && TryGetWindowRect(control.WindowHandle, out RECT rect))
                {
                    controls.Add(control);
                    rects.Add(rect);
                }
            }
            if (controls.Count < 2)
                return;
            RECT[] arranged = ArrangeRects(rects.ToArray(), anchor, side);
            double scale = GetDesignerRenderDpiScale();
            WindowDesignerManager manager = WindowDesignerManager.Instance;
            long group = manager.BeginHistoryGroup();
            try
            {
                for (int i = 0; i < controls.Count; i++)
                {
                    if (!arranged[i].Equals(rects[i]))
                        MoveControlToScreenRect(manager, controls[i], arranged[i], scale);
                }
            }
            finally
            {
                manager.EndHistoryGroup(group);
            }
            RefreshOpenWindowFromManager(false, false);
            RefreshAllHandles();
            ShowSelectionInPanel();
            RaiseAllWindows();
        }

        // Moves a control to a screen rectangle and stores its new rect, inside the caller's
        // history group.
        private void MoveControlToScreenRect(WindowDesignerManager manager, WindowDesignerManager.CreatedDesignerControl control, RECT target, double zoomScale)
        {
            IntPtr parentHandle = FindControlHandle(control.Name);
            POINT parentOrigin = new POINT { X = 0, Y = 0 };
            if (parentHandle == IntPtr.Zero || !ClientToScreen(parentHandle, ref parentOrigin))
            {
                return;
            }

            // Positions are relative to the client origin of each control's own parent
            // and are converted to unzoomed units. They are clamped at 0, so a control
            // dragged past the parent's left or top edge stays inside it.
            int x = Math.Max(0, (int)Math.Round((target.Left - parentOrigin.X) / zoomScale));
            int y = Math.Max(0, (int)Math.Round((target.Top - parentOrigin.Y) / zoomScale));
            int width = Math.Max(1, (int)Math.Round((target.Right - target.Left) / zoomScale));
            int height = Math.Max(1, (int)Math.Round((target.Bottom - target.Top) / zoomScale));
            MoveWindow(control.WindowHandle, (int)Math.Round(x * zoomScale), (int)Math.Round(y * zoomScale), (int)Math.Round(width * zoomScale), (int)Math.Round(height * zoomScale), true);
            manager.UpdateChildControlRect(designedWindowName, control.Name, x, y, width, height);
        }

        // Edges and centres go to the anchor's; distributing keeps the outermost two and spaces the
        // rest evenly in their order along the axis; matching takes the anchor's size.
        private static RECT[] ArrangeRects(RECT[] rects, RECT anchor, BorderSide side)
        {
            RECT[] result = (RECT[])rects.Clone();
            if (side == BorderSide.DistributeHorizontal || side == BorderSide.DistributeVertical)
            {
                bool horizontal = side == BorderSide.DistributeHorizontal;
                int[] order = Enumerable.Range(0, rects.Length).OrderBy(i => horizontal ? rects[i].Left : rects[i].Top).ToArray();
                int first = horizontal ? rects[order[0]].Left : rects[order[0]].Top;
                int last = horizontal ? rects[order[order.Length - 1]].Right : rects[order[order.Length - 1]].Bottom;
                int used = order.Sum(i => horizontal ? rects[i].Right - rects[i].Left : rects[i].Bottom - rects[i].Top);
                double gap = (double)(last - first - used) / (rects.Length - 1);
                double position = first;
                foreach (int i in order)
                {
                    int offset = (int)Math.Round(position) - (horizontal ? rects[i].Left : rects[i].Top);
                    result[i] = Shift(rects[i], horizontal ? offset : 0, horizontal ? 0 : offset);
                    position += (horizontal ? rects[i].Right - rects[i].Left : rects[i].Bottom - rects[i].Top) + gap;
                }
                return result;
            }
            for (int i = 0; i < rects.Length; i++)
            {
                RECT r = rects[i];
                switch (side)
                {
                    case BorderSide.Left: result[i] = Shift(r, anchor.Left - r.Left, 0); break;
                    case BorderSide.Right: result[i] = Shift(r, anchor.Right - r.Right, 0); break;
                    case BorderSide.Top: result[i] = Shift(r, 0, anchor.Top - r.Top); break;
                    case BorderSide.Bottom: result[i] = Shift(r, 0, anchor.Bottom - r.Bottom); break;
                    case BorderSide.CenterHorizontal: result[i] = Shift(r, (anchor.Left + anchor.Right - r.Left - r.Right) / 2, 0); break;
                    case BorderSide.CenterVertical: result[i] = Shift(r, 0, (anchor.Top + anchor.Bottom - r.Top - r.Bottom) / 2); break;
                    case BorderSide.MatchSize: result[i] = new RECT { Left = r.Left, Top = r.Top, Right = r.Left + anchor.Right - anchor.Left, Bottom = r.Top + anchor.Bottom - anchor.Top }; break;
                }
            }
            return result;
        }

        private static RECT Shift(RECT rect, int dx, int dy) => new RECT { Left = rect.Left + dx, Top = rect.Top + dy, Right = rect.Right + dx, Bottom = rect.Bottom + dy };
    }
}
