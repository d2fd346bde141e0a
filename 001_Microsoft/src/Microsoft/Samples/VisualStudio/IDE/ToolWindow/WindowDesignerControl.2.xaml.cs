/*
 * Edits the XML layout of the window being designed and draws the selection chrome over a WinForms
 * design surface. Docking finds a target by WDName, adds a "1*" row or column to its designer
 * grid, shifts the other layout children and stretches the docked child across the new track;
 * moving first reparents an element, then docks it, restores its old position if docking fails,
 * and records before and after snapshots. Outline and resize-handle methods map screen RECTs into
 * design-surface or overlay coordinates and scale sizes by GetDpiScale. The main handle set lives
 * in handlePanels (twelve entries, the first four kept hidden), and extra selected controls get
 * their own cached eight-panel sets in handlesByControl. Handle mouse events run BeginDrag,
 * UpdateDrag and CommitDragChanges in that order, with dragPanel marking a drag in progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using WinFormsPanel = System.Windows.Forms.Panel;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Docks the child named b into the target named a on side c, and returns false for Center,
        /// empty names, an unknown target, a grid with no rows or columns, or a child that is not
        /// one of the target's layout children. Every false return happens before any attribute is
        /// written, so a failed call leaves the XML untouched, which TryMoveControl relies on.
        /// WDDesignerGridIndexes is read and written as "row,column,rowSpan,columnSpan". For
        /// example, on a 2-row, 3-column grid, Top shifts each other child down one row, prepends a
        /// row and gives the child "0,0,1,3", while Right gives "0,3,2,1".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryDockControl(string a, string b, AnchorSide c)
        {
            string targetName = a;
            string childName = b;
            // Center has no edge to add a track on, so it is rejected together with empty names.
            if (c == AnchorSide.Center || string.IsNullOrEmpty(targetName) || string.IsNullOrEmpty(childName))
            {
                return false;
            }

            WindowDesignerManager wm = WindowDesignerManager.Instance;
            // A window that is not loaded gives a null root, which makes target null and ends the
            // call below.
            XElement rootWindow = wm.GetLoadedWindow(designedWindowName)?.RootElement;
            // The window itself is addressed by designedWindowName, and other targets by WDName.
            XElement target = string.Equals(targetName, designedWindowName, StringComparison.Ordinal)
                ? rootWindow
                : rootWindow?.Descendants().FirstOrDefault(e => string.Equals(e.Attribute("WDName")?.Value, targetName, StringComparison.Ordinal));
            if (target == null)
            {
                return false;
            }
            // Both definition strings must parse and hold at least one entry, because the counts
            // become the spans of the new child.
            if (!TryParseGrid(target.Attribute("WDDesignerRowDefinitions")?.Value, out List<GridCell> rows) ||
                !TryParseGrid(target.Attribute("WDDesignerColumnDefinitions")?.Value, out List<GridCell> columns) ||
                rows.Count == 0 || columns.Count == 0)
            {
                return false;
            }

            // Only children returned by GetLayoutChildren for this target can be docked; a deeper
            // descendant with the same WDName is not found here.
            XElement newChild = GetLayoutChildren(target).FirstOrDefault(e => string.Equals(e.Attribute("WDName")?.Value, childName, StringComparison.Ordinal));
            if (newChild == null)
            {
                return false;
            }
            bool top = c == AnchorSide.Top;
            bool bottom = c == AnchorSide.Bottom;
            bool left = c == AnchorSide.Left;
            bool right = c == AnchorSide.Right;
            // Each other child is shifted so that it keeps its cell after a track is inserted in
            // front; Bottom and Right append after the last track, so no index changes for them.
            foreach (XElement existingChild in GetLayoutChildren(target))
            {
                if (existingChild == newChild)
                {
                    continue;
                }
                EnsureLayoutAttributes(existingChild);
                // A missing or unparsable index string falls back to cell 0,0 with span 1,1 before
                // the shift is applied.
                if (!TryParseInts(existingChild.Attribute("WDDesignerGridIndexes")?.Value, 4, new[] { 0, 0, 1, 1 }, out int[] existingIndexes))
                {
                    existingIndexes = new[] { 0, 0, 1, 1 };
                }
                if (top)
                {
                    existingIndexes[0]++;
                }
                if (left)
                {
                    existingIndexes[1]++;
                }
                existingChild.SetAttributeValue("WDDesignerGridIndexes", string.Join(",", existingIndexes));
            }
            // Only one of the four side flags can be true, so exactly one definition string grows
            // by one "1*" entry.
            if (top)
            {
                target.SetAttributeValue("WDDesignerRowDefinitions", "1*;" + target.Attribute("WDDesignerRowDefinitions").Value);
            }
            else if (bottom)
            {
                target.SetAttributeValue("WDDesignerRowDefinitions", target.Attribute("WDDesignerRowDefinitions").Value + ";1*");
            }
            else if (left)
            {
                target.SetAttributeValue("WDDesignerColumnDefinitions", "1*;" + target.Attribute("WDDesignerColumnDefinitions").Value);
            }
            else if (right)
            {
                target.SetAttributeValue("WDDesignerColumnDefinitions", target.Attribute("WDDesignerColumnDefinitions").Value + ";1*");
            }
            EnsureLayoutAttributes(newChild);
            // rows and columns were counted before the append, so rows.Count is the index of the
            // row just added; with 2 old rows, Bottom puts the child in row 2.
            int row = top ? 0 : bottom ? rows.Count : 0;
            int column = left ? 0 : right ? columns.Count : 0;
            // A side dock spans every old row, and a top or bottom dock spans every old column, so
            // the new track holds the child alone.
            int rowSpan = left || right ? rows.Count : 1;
            int columnSpan = top || bottom ? columns.Count : 1;
            newChild.SetAttributeValue("WDDesignerGridIndexes", string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", row, column, rowSpan, columnSpan));
            // Stretch alignment with a zero margin makes the docked child fill its whole cell.
            newChild.SetAttributeValue("HorizontalAlignment", "Stretch");
            newChild.SetAttributeValue("VerticalAlignment", "Stretch");
            newChild.SetAttributeValue("Margin", "0,0,0,0");
            // The window is marked dirty only after every attribute change has been made.
            wm.MarkDirty(designedWindowName);
            return true;
        }

        /// <summary>
        /// Re-docks an existing created control on a side of the container named targetName and
        /// returns false without changes for a null control, a built-in name, a missing element or
        /// target, an unsupported target, or a target that is the element itself or lies inside it.
        /// The element's nearest supported ancestor must already be the target, so the control is
        /// only re-docked within its current container. childIndex must equal the element's current
        /// Grid.ColumnDefinitions position, or -1 when its XML parent is not such an element.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryMoveControl(WindowDesignerManager.CreatedDesignerControl control, string targetName, int childIndex, AnchorSide direction)
        {
            if (control == null || IsBuiltInName(control.Name))
            {
                return false;
            }

            WindowDesignerManager wm = WindowDesignerManager.Instance;
            XElement root = wm.GetLoadedWindow(designedWindowName)?.RootElement;
            XElement element = root?.Descendants().FirstOrDefault(e => string.Equals(e.Attribute("WDName")?.Value, control.Name, StringComparison.Ordinal));
            XElement target = string.Equals(targetName, designedWindowName, StringComparison.Ordinal)
                ? root
                : root?.Descendants().FirstOrDefault(e => string.Equals(e.Attribute("WDName")?.Value, targetName, StringComparison.Ordinal));
            // Rejecting targets that have the element as an ancestor keeps the move from putting
            // an element inside its own subtree.
            if (element == null || target == null || !IsSupportedMoveTarget(target) || element == target || target.Ancestors().Any(a => a == element))
            {
                return false;
            }

            if (FindSupportedAncestor(root, element) != target)
            {
                return false;
            }

            XElement originalXmlParent = element.Parent;
            int originalXmlChildIndex = -1;
            // The position is the number of Grid.ColumnDefinitions siblings before the current
            // parent; for any other parent it stays -1.
            if (string.Equals(originalXmlParent?.Name.LocalName, "Grid.ColumnDefinitions", StringComparison.Ordinal))
            {
                XElement grid = originalXmlParent.Parent;
                originalXmlChildIndex = grid?.Elements("Grid.ColumnDefinitions")
                                             .TakeWhile(e => !ReferenceEquals(e, originalXmlParent))
                                             .Count() ?? -1;
            }
            if (originalXmlChildIndex != childIndex)
            {
                return false;
            }

            XElement parent = target;
            // A non-negative index selects that Grid.ColumnDefinitions element of the target as
            // the new XML parent; -1 uses the target itself.
            if (childIndex >= 0)
            {
                parent = target.Elements("Grid.ColumnDefinitions").ElementAtOrDefault(childIndex);
                if (parent == null)
                {
                    return false;
                }
            }

            // The element's index among its siblings is saved before removal so that a failed dock
            // can put it back in the same place.
            int originalXmlIndex = element.Parent?.Elements().TakeWhile(e => !ReferenceEquals(e, element)).Count() ?? -1;

            // The before snapshot has to be captured before the element is removed, or the
            // recorded change would start from the moved state.
            WindowDesignerManager.WindowStateSnapshot beforeSnapshot = wm.CaptureWindowStateSnapshot(designedWindowName);
            element.Remove();
            parent.Add(element);
            // The control's name is taken out of excludedIds for the dock and put back if docking
            // fails.
            excludedIds.Remove(control.Name);
            if (!TryDockControl(targetName, control.Name, direction))
            {
                // Roll back parent and position
                excludedIds.Add(control.Name);
                // After removal, the sibling now at originalXmlIndex is the one that used to
                // follow the element; for example, an element at index 2 of 4 is reinserted before
                // the new index-2 sibling, and appended when no sibling is there.
                element.Remove();
                XElement restoreRef = originalXmlIndex >= 0 ? originalXmlParent?.Elements().ElementAtOrDefault(originalXmlIndex) : null;
                if (restoreRef != null) restoreRef.AddBeforeSelf(element);
                else originalXmlParent?.Add(element);
                return false;
            }
            WindowDesignerManager.WindowStateSnapshot afterSnapshot = wm.CaptureWindowStateSnapshot(designedWindowName);
            // The move is recorded as "DockExisting" with index -1 from the two snapshots, and the
            // result then depends on selecting the control.
            wm.RecordWindowSnapshotChange(designedWindowName, control.Name, "DockExisting", -1, beforeSnapshot, afterSnapshot);
            return SelectControl(control.Name, false);
        }

        /// <summary>
        /// Shows the plain outline overlay over a screen RECT at the current DPI scale; nothing
        /// happens while outlineOverlay is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawOutline(RECT rect, bool shadow)
        {
            outlineOverlay?.Show(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), shadow, (float)GetDpiScale(), null, false, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClearOutline()
        {
            outlineOverlay?.Hide();
        }

        /// <summary>
        /// Draws a 3-pixel magenta outline around the created control with the given name and hides
        /// the outline when the control is unknown, its hierarchy check fails or its window
        /// rectangle cannot be read. Calls from another thread are queued to the dispatcher and
        /// return before the outline is drawn. The overlay is created on first use, and only when
        /// the design surface exists, is not disposed and has a handle.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void ShowControlOutline(string controlName)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowControlOutline(controlName)));
                return;
            }

            WindowDesignerManager.CreatedDesignerControl control = createdControls.Values.FirstOrDefault(c => string.Equals(c.Name, controlName, StringComparison.Ordinal));

            if (control == null || !IsHierarchyValid(control) || !TryGetWindowRect(control.WindowHandle, out RECT rect))
            {
                HideControlOutline();
                return;
            }

            if (activeOverlay == null && designSurface != null && !designSurface.IsDisposed && designSurface.IsHandleCreated)
            {
                activeOverlay = new OverlayWindow(GetAncestor(designSurface.Handle, 2u));
            }
            activeOverlay?.Show(Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), false, (float)GetDpiScale(), Color.Magenta, true, 3f);
        }

        /// <summary>
        /// Hides the magenta outline, queueing the call to the dispatcher when it is made from
        /// another thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HideControlOutline()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(HideControlOutline));
                return;
            }

            activeOverlay?.Hide();
        }

        /// <summary>
        /// Positions the eight visible resize handles, handlePanels 4 to 11, around a screen RECT
        /// after converting it to design-surface client coordinates. Positions run clockwise from
        /// the top-left corner, the same order UpdateHandleCursors uses for cursors. With the
        /// window selected, handles move outward by handleEdgeMargin, and otherwise by
        /// handleSinkOffset. At scale 1.5, for example, the handle is 9 pixels wide with offset 4,
        /// the edge margin is 6, the sink offset is 5 (4.5 rounded away from zero) and the border
        /// is 1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LayoutResizeHandles(RECT rect)
        {
            CreateResizeHandles();
            // Every index below assumes exactly twelve panels, so any other count leaves the
            // handles where they are.
            if (handlePanels.Count != 12)
            {
                return;
            }

            // The screen rectangles of the visible handles are captured before they move, so
            // InvalidateMovedPanels can repaint the spots they leave.
            List<KeyValuePair<WinFormsPanel, Rectangle>> transparentPanels = handlePanels
                .Skip(4)
                .Where(panel => panel.Visible)
                .Select(panel => new KeyValuePair<WinFormsPanel, Rectangle>(panel, panel.RectangleToScreen(panel.ClientRectangle)))
                .ToList();

            System.Drawing.Point topLeft = designSurface.PointToClient(new System.Drawing.Point(rect.Left, rect.Top));
            System.Drawing.Point bottomRight = designSurface.PointToClient(new System.Drawing.Point(rect.Right, rect.Bottom));

            int left = topLeft.X;
            int top = topLeft.Y;
            int right = bottomRight.X;
            int bottom = bottomRight.Y;
            // Width and height are at least 1, so midpoint handles stay on the rectangle's edges
            // even when it is empty.
            int width = Math.Max(1, right - left);
            int height = Math.Max(1, bottom - top);

            double scale = GetDpiScale();
            int handleSize = Math.Max(3, (int)Math.Round(6 * scale, MidpointRounding.AwayFromZero));
            int handleOffset = handleSize / 2;
            int handleEdgeMargin = Math.Max(1, (int)Math.Round(4 * scale, MidpointRounding.AwayFromZero));
            int handleSinkOffset = Math.Max(1, (int)Math.Round(3 * scale, MidpointRounding.AwayFromZero));
            int handleBorderWidth = Math.Max(1, (int)Math.Round(0.75 * scale, MidpointRounding.AwayFromZero));

            // The first four panels are never shown by this method.
            for (int i = 0; i < 4; i++)
            {
                handlePanels[i].Visible = false;
            }

            System.Drawing.Point[] positions =
            [
            new System.Drawing.Point(left, top),
            new System.Drawing.Point(left + width / 2, top),
            new System.Drawing.Point(right, top),
            new System.Drawing.Point(right, top + height / 2),
            new System.Drawing.Point(right, bottom),
            new System.Drawing.Point(left + width / 2, bottom),
            new System.Drawing.Point(left, bottom),
            new System.Drawing.Point(left, top + height / 2),
            ];

            for (int i = 0; i < positions.Length; i++)
            {
                handlePanels[i + 4].Padding = new System.Windows.Forms.Padding(handleBorderWidth);
                int handleInsetX = 0;
                int handleInsetY = 0;
                if (isWindowSelected)
                {
                    // Indexes 0, 6 and 7 lie on the left edge and 2, 3 and 4 on the right; 0, 1
                    // and 2 lie on the top and 4, 5 and 6 on the bottom, so the midpoint handles
                    // move on one axis only.
                    if (i is 0 or 6 or 7)
                    {
                        handleInsetX = -handleEdgeMargin;
                    }
                    if (i is 2 or 3 or 4)
                    {
                        handleInsetX = handleEdgeMargin;
                    }
                    if (i is 0 or 1 or 2)
                    {
                        handleInsetY = -handleEdgeMargin;
                    }
                    if (i is 4 or 5 or 6)
                    {
                        handleInsetY = handleEdgeMargin;
                    }
                }
                else
                {
                    if (i is 0 or 6 or 7)
                    {
                        handleInsetX = -handleSinkOffset;
                    }
                    if (i is 2 or 3 or 4)
                    {
                        handleInsetX = handleSinkOffset;
                    }
                    if (i is 0 or 1 or 2)
                    {
                        handleInsetY = -handleSinkOffset;
                    }
                    if (i is 4 or 5 or 6)
                    {
                        handleInsetY = handleSinkOffset;
                    }
                }

                // Subtracting handleOffset centres each square on its inset point.
                handlePanels[i + 4].SetBounds(
                    positions[i].X + handleInsetX - handleOffset,
                    positions[i].Y + handleInsetY - handleOffset,
                    handleSize,
                    handleSize);
            }

            // Repainting and cursor updates run after the bounds change and before the handles are
            // shown and brought to the front.
            InvalidateMovedPanels(transparentPanels);
            UpdateHandleCursors();
            for (int i = 4; i < handlePanels.Count; i++)
            {
                WinFormsPanel panel = handlePanels[i];
                panel.Visible = true;
                panel.BringToFront();
            }
        }

        /// <summary>
        /// Repaints the areas that handles have left: any panel whose screen rectangle differs from
        /// the captured one adds its old rectangle, inflated by 2 pixels, to the design-surface
        /// invalidation. Panels without a created handle are skipped. When a live resize overlay
        /// window exists, each old rectangle is also mapped into that window's client coordinates
        /// and redrawn there, and a final redraw of the whole overlay runs only when at least one
        /// rectangle was mapped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InvalidateMovedPanels(IEnumerable<KeyValuePair<WinFormsPanel, Rectangle>> transparentPanels)
        {
            if (designSurface == null || designSurface.IsDisposed)
            {
                return;
            }

            List<Rectangle> dirtyRectangles = [];
            foreach (KeyValuePair<WinFormsPanel, Rectangle> item in transparentPanels)
            {
                if (item.Key == null || !item.Key.IsHandleCreated)
                {
                    continue;
                }

                Rectangle currentScreenRect = item.Key.RectangleToScreen(item.Key.ClientRectangle);
                if (currentScreenRect != item.Value)
                {
                    dirtyRectangles.Add(item.Value);
                }
            }

            if (dirtyRectangles.Count == 0)
            {
                return;
            }

            foreach (Rectangle dirtyRectangle in dirtyRectangles)
            {
                System.Drawing.Point clientTopLeft = designSurface.PointToClient(dirtyRectangle.Location);
                Rectangle inflated = new Rectangle(clientTopLeft, dirtyRectangle.Size);
                inflated.Inflate(2, 2);
                // Each rectangle is converted to client coordinates before inflating, and child
                // controls are included in the invalidation.
                designSurface.Invalidate(inflated, true);
            }
            // Update paints the invalidated area at once, before the overlay window is redrawn.
            designSurface.Update();

            if (resizeOverlayHandle == IntPtr.Zero || !IsWindow(resizeOverlayHandle))
            {
                return;
            }

            bool updated = false;
            foreach (Rectangle dirtyRectangle in dirtyRectangles)
            {
                POINT topLeftMapped = new POINT { X = dirtyRectangle.Left - 2, Y = dirtyRectangle.Top - 2 };
                POINT bottomRightMapped = new POINT { X = dirtyRectangle.Right + 2, Y = dirtyRectangle.Bottom + 2 };
                // A rectangle whose corners cannot be mapped is skipped, and it does not count
                // toward the final redraw.
                if (!ScreenToClient(resizeOverlayHandle, ref topLeftMapped) ||
                    !ScreenToClient(resizeOverlayHandle, ref bottomRightMapped))
                {
                    continue;
                }

                RECT invalidRect = new RECT
                {
                    Left = topLeftMapped.X,
                    Top = topLeftMapped.Y,
                    Right = bottomRightMapped.X,
                    Bottom = bottomRightMapped.Y
                };
                RedrawWindow(resizeOverlayHandle, ref invalidRect, IntPtr.Zero, 0x0005u | 0x0080u);
                updated = true;
            }

            if (updated)
            {
                RedrawWindow(resizeOverlayHandle, IntPtr.Zero, IntPtr.Zero, 0x0080u | 0x0100u);
            }
        }

        /// <summary>
        /// Sets the cursor and inner colour of the eight visible handles, using the same clockwise
        /// order as LayoutResizeHandles, so handles[i] and cursors[i] belong to handlePanels[i +
        /// 4]. Opposite corners share a diagonal cursor, and the top and bottom or left and right
        /// midpoints share a straight one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateHandleCursors()
        {
            if (handlePanels.Count != 12)
            {
                return;
            }

            ComponentFlags[] handles =
            [
            ComponentFlags.TopLeft,
            ComponentFlags.Top,
            ComponentFlags.TopRight,
            ComponentFlags.Right,
            ComponentFlags.BottomRight,
            ComponentFlags.Bottom,
            ComponentFlags.BottomLeft,
            ComponentFlags.Left,
            ];
            Cursor[] cursors =
            [
            System.Windows.Forms.Cursors.SizeNWSE,
            System.Windows.Forms.Cursors.SizeNS,
            System.Windows.Forms.Cursors.SizeNESW,
            System.Windows.Forms.Cursors.SizeWE,
            System.Windows.Forms.Cursors.SizeNWSE,
            System.Windows.Forms.Cursors.SizeNS,
            System.Windows.Forms.Cursors.SizeNESW,
            System.Windows.Forms.Cursors.SizeWE,
            ];

            for (int i = 0; i < handles.Length; i++)
            {
                // A handle is locked, grey with the default cursor, in normal mode when the
                // current designer's name is in lockedControlNames, and with the window selected when
                // IsEastOrSouthHandle is false for it.
                bool lockedWindowHandle = (!isWindowSelected && currentDesigner != null && lockedControlNames.Contains(currentDesigner.Name)) ||
                                          (isWindowSelected && !IsEastOrSouthHandle(handles[i]));
                // A locked handle shows the default cursor and a grey inner panel, and any other
                // handle shows its sizing cursor with a navy inner panel.
                handlePanels[i + 4].Cursor = lockedWindowHandle ? System.Windows.Forms.Cursors.Default : cursors[i];
                Color borderColor = lockedWindowHandle
                    ? Color.FromArgb(160, 160, 160)
                    : Color.FromArgb(0, 0, 128);
                // The colour is set on the inner child panel, and the outer panel's padding leaves
                // a border of its own colour around it.
                if (handlePanels[i + 4].Controls.Count > 0)
                {
                    handlePanels[i + 4].Controls[0].BackColor = borderColor;
                }
            }
        }

        /// <summary>
        /// Hides all twelve main handle panels and then every cached per-control handle set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideResizeHandles()
        {
            foreach (WinFormsPanel panel in handlePanels)
            {
                panel.Visible = false;
            }

            HideAllHandles();
        }

        /// <summary>
        /// Returns true when the control's window exists and is visible and its chain of parents,
        /// followed by ParentName through createdControls, has no repeated name and matching tab
        /// indexes. The walk stops at an empty parent name, at the designed window's name, or when
        /// no created control has the parent's name, and each of these ends in true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsHierarchyValid(WindowDesignerManager.CreatedDesignerControl control)
        {
            if (control == null || control.WindowHandle == IntPtr.Zero || !IsWindow(control.WindowHandle) || !IsWindowVisible(control.WindowHandle))
            {
                return false;
            }

            HashSet<string> namesInPath = new(StringComparer.Ordinal);
            WindowDesignerManager.CreatedDesignerControl current = control;
            while (current != null)
            {
                // A name already seen on the path means the parent chain loops back on itself.
                if (!string.IsNullOrEmpty(current.Name) && !namesInPath.Add(current.Name))
                {
                    return false;
                }

                // A non-negative ParentTabIndex must equal the parent's entry in indexByName,
                // which counts as 0 when missing; for example, ParentTabIndex 1 with no entry for
                // the parent fails.
                if (current.ParentTabIndex >= 0 &&
                    (!indexByName.TryGetValue(current.ParentName ?? string.Empty, out int expectedParentTabIndex)
                        ? 0
                        : expectedParentTabIndex) != current.ParentTabIndex)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(current.ParentName) || string.Equals(current.ParentName, designedWindowName, StringComparison.Ordinal))
                {
                    break;
                }

                string parentName = current.ParentName;
                current = createdControls.Values.FirstOrDefault(e => string.Equals(e.Name, parentName, StringComparison.Ordinal));
            }

            return true;
        }

        /// <summary>
        /// Rebuilds the selection chrome: per-control handle sets are hidden first, the main
        /// handles are laid out for currentDesigner, and each other selected control with a
        /// readable window rectangle gets its own set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshSelection()
        {
            HideAllHandles();
            if (currentDesigner != null && TryGetWindowRect(currentDesigner.WindowHandle, out RECT selectedRect))
            {
                LayoutResizeHandles(selectedRect);
            }

            foreach (WindowDesignerManager.CreatedDesignerControl createdControl in selectedControls)
            {
                if (!ReferenceEquals(createdControl, currentDesigner) && TryGetWindowRect(createdControl.WindowHandle, out RECT lockedRect))
                {
                    ShowHandlesFor(createdControl.Name, lockedRect);
                }
            }
        }

        /// <summary>
        /// Shows the eight handles for one selected control other than the current one, creating
        /// and caching them in handlesByControl under the control's name on first use. Each handle
        /// is a white panel holding a fill-docked inner panel, so the padding shows as a white
        /// border. Unlike LayoutResizeHandles, sizes here use the default Math.Round, which rounds
        /// halves to even: at scale 1.75, 6 × 1.75 = 10.5 gives a 10-pixel handle here but 11
        /// there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowHandlesFor(string controlName, RECT rect)
        {
            if (!handlesByControl.TryGetValue(controlName, out List<WinFormsPanel> panels))
            {
                panels = new List<WinFormsPanel>();
                for (int index = 0; index < 8; index++)
                {
                    WinFormsPanel panel = new()
                    {
                        BackColor = Color.White,
                        TabStop = false,
                        Visible = false
                    };
                    panel.Controls.Add(new WinFormsPanel
                    {
                        Dock = System.Windows.Forms.DockStyle.Fill,
                        BackColor = Color.FromArgb(0, 0, 128),
                        TabStop = false
                    });
                    // The panels are added to the design surface once and are only hidden
                    // afterwards, never removed here.
                    designSurface.Controls.Add(panel);
                    panels.Add(panel);
                }

                handlesByControl[controlName] = panels;
            }

            double scale = GetDpiScale();
            int handleSize = Math.Max(3, (int)Math.Round(6 * scale));
            int handleOffset = handleSize / 2;
            int handleEdgeMargin = Math.Max(1, (int)Math.Round(3 * scale));
            int handleBorderWidth = Math.Max(1, (int)Math.Round(0.75 * scale));
            System.Drawing.Point topLeft = designSurface.PointToClient(new System.Drawing.Point(rect.Left, rect.Top));
            System.Drawing.Point bottomRight = designSurface.PointToClient(new System.Drawing.Point(rect.Right, rect.Bottom));
            // The points follow the same clockwise order as the main handles, each pushed outward
            // by handleEdgeMargin, and midpoints use integer division.
            System.Drawing.Point[] positions =
            [
            new System.Drawing.Point(topLeft.X - handleEdgeMargin, topLeft.Y - handleEdgeMargin),
            new System.Drawing.Point((topLeft.X + bottomRight.X) / 2, topLeft.Y - handleEdgeMargin),
            new System.Drawing.Point(bottomRight.X + handleEdgeMargin, topLeft.Y - handleEdgeMargin),
            new System.Drawing.Point(bottomRight.X + handleEdgeMargin, (topLeft.Y + bottomRight.Y) / 2),
            new System.Drawing.Point(bottomRight.X + handleEdgeMargin, bottomRight.Y + handleEdgeMargin),
            new System.Drawing.Point((topLeft.X + bottomRight.X) / 2, bottomRight.Y + handleEdgeMargin),
            new System.Drawing.Point(topLeft.X - handleEdgeMargin, bottomRight.Y + handleEdgeMargin),
            new System.Drawing.Point(topLeft.X - handleEdgeMargin, (topLeft.Y + bottomRight.Y) / 2),
            ];
            // A control in lockedControlNames gets a grey inner panel, and any other control gets
            // a navy one.
            bool lockedWindowHandle = lockedControlNames.Contains(controlName);
            Color borderColor = lockedWindowHandle
                ? Color.FromArgb(160, 160, 160)
                : Color.FromArgb(0, 0, 128);

            for (int index = 0; index < 8; index++)
            {
                panels[index].Padding = new System.Windows.Forms.Padding(handleBorderWidth);
                if (panels[index].Controls.Count > 0)
                {
                    panels[index].Controls[0].BackColor = borderColor;
                }
                panels[index].SetBounds(positions[index].X - handleOffset, positions[index].Y - handleOffset, handleSize, handleSize);
                panels[index].Visible = true;
                panels[index].BringToFront();
            }
        }

        /// <summary>
        /// Hides only the cached per-control handle sets; the twelve main panels in handlePanels
        /// are left as they are.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideAllHandles()
        {
            foreach (List<WinFormsPanel> panels in handlesByControl.Values)
            {
                foreach (WinFormsPanel panel in panels)
                {
                    panel.Visible = false;
                }
            }
        }

        /// <summary>
        /// Starts a resize drag on a left-button press, whether the press lands on a main handle
        /// panel or on its inner child, in which case the parent is used. Mouse capture goes to the
        /// outer panel so that moves keep arriving after the pointer leaves it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            WinFormsPanel panel = sender as WinFormsPanel;
            WinFormsPanel handlePanel = handlePanels.Contains(panel) ? panel : panel?.Parent as WinFormsPanel;
            if (handlePanel == null)
            {
                return;
            }

            dragPanel = handlePanel;
            handlePanel.Capture = true;
            // e.Location is relative to the control that raised the event, so it is converted
            // through the sender rather than the outer panel.
            System.Drawing.Point screenPoint = panel.PointToScreen(e.Location);
            BeginDrag(new POINT { X = screenPoint.X, Y = screenPoint.Y }, null, false);
        }

        /// <summary>
        /// Moves are ignored unless a press has set dragPanel and dragState is not its default
        /// value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMouseMove(object sender, MouseEventArgs e)
        {
            if (dragPanel == null || dragState == default)
            {
                return;
            }

            System.Drawing.Point screenPoint = (sender as WinFormsPanel).PointToScreen(e.Location);
            UpdateDrag(new POINT { X = screenPoint.X, Y = screenPoint.Y });
        }

        /// <summary>
        /// Capture is released and dragPanel cleared before the changes are committed, so a later
        /// move event does not update the finished drag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMouseUp(object sender, MouseEventArgs e)
        {
            if (dragPanel == null)
            {
                return;
            }

            dragPanel.Capture = false;
            dragPanel = null;
            CommitDragChanges();
        }
    }
}
