/*
 * Moves a control into a new edge row or column of a grid container in the loaded XML layout, and
 * draws the overlays and grip panels around selected controls. TryReparentControl finds the
 * control and target elements, moves the element, and calls InsertEdgeTrack to add a track and
 * shift the siblings. If that call fails, it puts the element back; otherwise it records before
 * and after snapshots with WindowDesignerManager. On the display side, RefreshAllHandles lays out
 * eight grips for the primary selection through LayoutResizeHandles and reuses cached panel sets
 * for the other selected controls through PositionHandlesAround. The grip mouse handlers turn a
 * left-button press, the moves and the release into BeginDrag, ContinueDrag and CommitMove, and
 * activeHandlePanel holds the pressed panel between those calls.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using System.Windows.Documents;
using System.Text.RegularExpressions;
using Cursors = System.Windows.Forms.Cursors;
using DockStyle = System.Windows.Forms.DockStyle;
using Padding = System.Windows.Forms.Padding;
using Panel = System.Windows.Forms.Panel;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl
    {
        /// <summary>
        /// Adds one grid track on the given edge of the target container, moves every other named
        /// child out of its way, and makes the child span the new track. Every early false return
        /// comes before any attribute is written, so a false result leaves the XML unchanged.
        /// TryReparentControl relies on this when it rolls back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool InsertEdgeTrack(string targetName, string childName, PlacementEdge side)
        {
            if (side == PlacementEdge.None || string.IsNullOrEmpty(targetName)
                || string.IsNullOrEmpty(childName)) return false;
            var mgr = WindowDesignerManager.Instance;
            var root = mgr.GetLoadedWindow(designedWindowName)?.RootElement;
            // A target name equal to the designed window's name selects the root. Otherwise the
            // first descendant whose designer attribute equals the name is used.
            var targetElement = string.Equals(targetName, designedWindowName,
                StringComparison.Ordinal) ? root
                : root?.Descendants().FirstOrDefault(n => string.Equals(
                    GetDesignerAttribute(n, StringTable.StringTable.Lookup(134806)),
                    targetName, StringComparison.Ordinal));
            if (targetElement == null) return false;
            // Both track lists must parse and be non-empty, because the child's span below is
            // taken from their counts.
            if (!TryParseGridTracks(targetElement.Attribute(StringTable.StringTable.Lookup(134384))
                    ?.Value, out var rows)
                || !TryParseGridTracks(targetElement.Attribute(StringTable.StringTable.Lookup(134422))
                    ?.Value, out var columns) || rows.Count == 0 || columns.Count == 0) return false;
            var childElement = GetNamedElements(targetElement).FirstOrDefault(n => string.Equals(GetElementName(n),
                childName, StringComparison.Ordinal));
            if (childElement == null) return false;
            var isTop = side == PlacementEdge.Top; var isBottom = side == PlacementEdge.Bottom;
            var isLeft = side == PlacementEdge.Left; var isRight = side == PlacementEdge.Right;
            // A new track at the top or left comes before the existing ones, so each sibling's
            // first or second cell value goes up by one. For example, a sibling at 1,2 becomes 2,2
            // for Top or 1,3 for Left. Bottom and Right append after the existing tracks, so the
            // siblings keep their cells.
            foreach (var sibling in GetNamedElements(targetElement))
            {
                if (sibling == childElement) continue; ResetDesignerAttachments(sibling);
                // A missing or unparsable cell attribute is treated as the default 0,0,1,1 and
                // then shifted like any other.
                if (!TryParseIntList(sibling.Attribute(StringTable.StringTable.Lookup(134356))?.Value, 4, new[] { 0, 0, 1, 1 }, out var cell))
                    cell = new[] { 0, 0, 1, 1 };
                if (isTop) cell[0]++;
                if (isLeft) cell[1]++;
                sibling.SetAttributeValue(StringTable.StringTable.Lookup(134356), string.Join(StringTable.StringTable.Lookup(99150), cell));
            }
            // Top and Left prepend a track string from the string table to the list, and Bottom
            // and Right append one.
            if (isTop) targetElement.SetAttributeValue(StringTable.StringTable.Lookup(134384), StringTable.StringTable.Lookup(138646) + targetElement.Attribute(StringTable.StringTable.Lookup(134384)).Value);
            else if (isBottom) targetElement.SetAttributeValue(StringTable.StringTable.Lookup(134384), targetElement.Attribute(StringTable.StringTable.Lookup(134384)).Value + StringTable.StringTable.Lookup(138654));
            else if (isLeft) targetElement.SetAttributeValue(StringTable.StringTable.Lookup(134422), StringTable.StringTable.Lookup(138646) + targetElement.Attribute(StringTable.StringTable.Lookup(134422)).Value);
            else if (isRight) targetElement.SetAttributeValue(StringTable.StringTable.Lookup(134422), targetElement.Attribute(StringTable.StringTable.Lookup(134422)).Value + StringTable.StringTable.Lookup(138654));
            ResetDesignerAttachments(childElement);
            // With 2 rows and 3 columns, Bottom gives row 2, column 0, row span 1, column span 3.
            // Left gives row 0, column 0, row span 2, column span 1, so the child covers the whole
            // new column. The counts are the ones from before the insert, so they already index
            // the appended track.
            var row = isTop ? 0 : isBottom ? rows.Count : 0; var column = isLeft ? 0 : isRight ? columns.Count : 0;
            var rowSpan = (isLeft || isRight) ? rows.Count : 1; var columnSpan = (isTop || isBottom) ? columns.Count : 1;
            childElement.SetAttributeValue(StringTable.StringTable.Lookup(134356), string.Format(System.Globalization.CultureInfo.InvariantCulture, StringTable.StringTable.Lookup(138662), row, column, rowSpan, columnSpan));
            childElement.SetAttributeValue(StringTable.StringTable.Lookup(134604), StringTable.StringTable.Lookup(1184));
            childElement.SetAttributeValue(StringTable.StringTable.Lookup(134702), StringTable.StringTable.Lookup(1184));
            childElement.SetAttributeValue(StringTable.StringTable.Lookup(134766), StringTable.StringTable.Lookup(134788));
            mgr.MarkDirty(designedWindowName); return true;
        }

        /// <summary>
        /// Moves the control's element to the end of the target, or of the target's page, and then
        /// inserts the edge track. The control must already have the target as its layout parent
        /// and sit on the same page index, so the move only reorders the element and places it on a
        /// new edge track.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryReparentControl(WindowDesignerManager.CreatedDesignerControl control, string targetName,
            int pageIndex, PlacementEdge side)
        {
            if (control == null || HasControlElement(control.Name)) return false;
            var mgr = WindowDesignerManager.Instance;
            var root = mgr.GetLoadedWindow(designedWindowName)?.RootElement;
            var element = root?.Descendants().FirstOrDefault(n => string.Equals(
                GetDesignerAttribute(n, StringTable.StringTable.Lookup(134806)),
                control.Name, StringComparison.Ordinal));
            var target = string.Equals(targetName, designedWindowName, StringComparison.Ordinal) ? root
                : root?.Descendants().FirstOrDefault(n => string.Equals(
                    GetDesignerAttribute(n, StringTable.StringTable.Lookup(134806)),
                    targetName, StringComparison.Ordinal));
            // Rejects a target that is not a grid container, that is the element itself, or that
            // lies inside the element. The last case would make the element its own ancestor.
            if (element == null || target == null || !IsGridContainer(target) || ReferenceEquals(element, target)
                || target.Ancestors().Any(n => ReferenceEquals(n, element))) return false;
            if (!ReferenceEquals(GetLayoutParent(root, element), target)) return false;
            var originalXmlParent = element.Parent;
            // The page index counts the earlier sibling elements that share the parent's element
            // name. It is -1 when the element's parent does not have that name, so a page-less
            // control only matches pageIndex -1.
            var originalPageIndex = string.Equals(originalXmlParent?.Name.LocalName, StringTable.StringTable.Lookup(138638), StringComparison.Ordinal)
                ? originalXmlParent.Parent?.Elements(StringTable.StringTable.Lookup(138638)).TakeWhile(
                    n => !ReferenceEquals(n, originalXmlParent)).Count() ?? -1 : -1;
            if (originalPageIndex != pageIndex) return false;
            XElement destination = target; if (pageIndex >= 0) { destination = target.Elements(StringTable.StringTable.Lookup(138638)).ElementAtOrDefault(pageIndex); if (destination == null) return false; }
            var originalParent = element.Parent;
            // Records the element's position among its parent's children so that a failed insert
            // can put it back in the same place.
            var originalParentIndex = originalParent?.Elements().TakeWhile(n => !ReferenceEquals(n, element)).Count() ?? -1;
            var beforeSnapshot = mgr.CaptureWindowStateSnapshot(designedWindowName);
            // Removing the name from excludedNames before the insert lets the control take part
            // again. The rollback below adds the name back.
            element.Remove(); destination.Add(element); excludedNames.Remove(control.Name);
            if (!InsertEdgeTrack(targetName, control.Name, side))
            {
                excludedNames.Add(control.Name); element.Remove();
                // With the element removed, the child now at the old index is the one that used to
                // follow it. When no such child exists, the element was last and is appended.
                var followingSibling = originalParentIndex >= 0 ? originalParent?.Elements().ElementAtOrDefault(originalParentIndex) : null;
                if (followingSibling != null) followingSibling.AddBeforeSelf(element); else originalParent?.Add(element);
                return false;
            }
            // Snapshots are taken on both sides of the change, and the pair is recorded against
            // the control's name.
            var afterSnapshot = mgr.CaptureWindowStateSnapshot(designedWindowName);
            mgr.RecordWindowSnapshotChange(designedWindowName, control.Name, StringTable.StringTable.Lookup(133852), -1, beforeSnapshot, afterSnapshot);
            return SelectControlByName(control.Name, false);
        }

        /// <summary>
        /// Converts the native rectangle to a drawing rectangle and shows the drag border at the
        /// current DPI scale. It does nothing while no drag border layer exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DrawOverlayRectangle(RECT rect, bool shadow)
        {
            dragBorderLayer?.ShowBorder(System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), shadow, (float)GetDesignerRenderDpiScale(), null, false, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideOverlay() => dragBorderLayer?.HideBorder();

        /// <summary>
        /// Puts a 3-pixel magenta border on the named control. Calls from other threads are queued
        /// asynchronously onto the dispatcher thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HighlightControl(string controlName)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(() => HighlightControl(controlName))); return; }
            var control = controlsByHandle.Values.FirstOrDefault(n => string.Equals(n.Name, controlName, StringComparison.Ordinal));
            // The border is hidden rather than left stale when the control is missing, when an
            // ancestor is on a tab page that is not shown, or when its window rectangle cannot be
            // read.
            if (control == null || !IsValidControlChain(control) || !TryGetWindowRect(control.WindowHandle, out var rect)) { HideHighlight(); return; }
            // The highlight layer is created lazily, only once the host panel has a live window
            // handle, and it is tied to an ancestor of that handle.
            if (highlightBorderLayer == null && hostPanel != null && !hostPanel.IsDisposed && hostPanel.IsHandleCreated) highlightBorderLayer = new BorderOverlay.LayeredBorderWindow(GetAncestor(hostPanel.Handle, 2u));
            highlightBorderLayer?.ShowBorder(System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom), false, (float)GetDesignerRenderDpiScale(), System.Drawing.Color.Magenta, true, 3f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HideHighlight()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)(HideHighlight)); return; }
            highlightBorderLayer?.HideBorder();
        }

        /// <summary>
        /// Places the eight primary grips around a screen rectangle. It needs exactly 12 handle
        /// panels: the first four are hidden here, and panels 4 to 11 are the grips, in the order
        /// top-left, top, top-right, right, bottom-right, bottom, bottom-left, left.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LayoutResizeHandles(RECT rect)
        {
            CreateResizeHandles();
            if (resizeHandles.Count != 12) return;
            // The screen bounds of the grips are captured before they move, so the areas they
            // leave can be repainted afterwards.
            var previousGripBounds = resizeHandles.Skip(4).Where(panel => panel != null && !panel.IsDisposed && panel.IsHandleCreated)
                .Select(panel => new KeyValuePair<Panel, System.Drawing.Rectangle>(panel, panel.RectangleToScreen(panel.ClientRectangle))).ToList();
            var topLeft = hostPanel.PointToClient(new System.Drawing.Point(rect.Left, rect.Top));
            var bottomRight = hostPanel.PointToClient(new System.Drawing.Point(rect.Right, rect.Bottom));
            var l = topLeft.X; var t = topLeft.Y; var r = bottomRight.X; var b = bottomRight.Y;
            // Width and height are at least 1, so the midpoint grips stay on the rectangle even
            // when it is collapsed or inverted.
            var width = Math.Max(1, r - l); var height = Math.Max(1, b - t);
            // All sizes scale with DPI and round away from zero. At scale 1.5 the handle is 9,
            // half is 4, the window-mode offset is 6, the design offset is 5 (4.5 rounded up) and
            // the border is 1.
            var scale = GetDesignerRenderDpiScale(); var handleSize = Math.Max(3, (int)Math.Round(6 * scale, MidpointRounding.AwayFromZero));
            var half = handleSize / 2;
            var visualOffset = Math.Max(1, (int)Math.Round(4 * scale, MidpointRounding.AwayFromZero));
            var designOffset = Math.Max(1, (int)Math.Round(3 * scale, MidpointRounding.AwayFromZero));
            var borderWidth = Math.Max(1, (int)Math.Round(0.75 * scale, MidpointRounding.AwayFromZero));

            for (var i = 0; i < 4; i++) resizeHandles[i].Visible = false;
            var points = new[]
            {
                new System.Drawing.Point(l,t), new System.Drawing.Point(l+width/2,t), new System.Drawing.Point(r,t), new System.Drawing.Point(r,t+height/2),
                new System.Drawing.Point(r,b), new System.Drawing.Point(l+width/2,b), new System.Drawing.Point(l,b), new System.Drawing.Point(l,t+height/2)
            };
            for (var i = 0; i < points.Length; i++)
            {
                resizeHandles[i+4].Padding = new Padding(borderWidth);
                var dx=0; var dy=0;
                if (isWindowSelected)
                {
                    // Each grip is pushed outward from its point: indices 0, 6 and 7 to the left,
                    // 2, 3 and 4 to the right, 0, 1 and 2 up, and 4, 5 and 6 down. The
                    // window-selected state uses the larger offset.
                    if (i==0 || i==6 || i==7) dx=-visualOffset; if (i==2 || i==3 || i==4) dx=visualOffset;
                    if (i==0 || i==1 || i==2) dy=-visualOffset; if (i==4 || i==5 || i==6) dy=visualOffset;
                }
                else
                {
                    if (i==0 || i==6 || i==7) dx=-designOffset; if (i==2 || i==3 || i==4) dx=designOffset;
                    if (i==0 || i==1 || i==2) dy=-designOffset; if (i==4 || i==5 || i==6) dy=designOffset;
                }
                resizeHandles[i+4].SetBounds(points[i].X+dx-half,points[i].Y+dy-half,handleSize,handleSize);
            }

            // Repaint and cursor updates run after every grip has its new bounds. The grips are
            // shown and raised only after that, so none appears at its old place.
            InvalidateStaleHandles(previousGripBounds);
            UpdateHandleCursors();
            for (var i = 4; i < resizeHandles.Count; i++)
            {
                var panel = resizeHandles[i];
                panel.Visible = true;
                panel.BringToFront();
            }
        }

        /// <summary>
        /// Repaints the old area of each grip whose screen bounds have changed since they were
        /// captured. Each area is grown by 2 pixels on every side.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void InvalidateStaleHandles(IEnumerable<KeyValuePair<Panel, System.Drawing.Rectangle>> panels)
        {
            if (hostPanel == null || hostPanel.IsDisposed) return;
            var changed = new List<System.Drawing.Rectangle>();
            // Only panels that still have a handle and have actually moved are counted, so a
            // layout that leaves the grips in place triggers no repaint.
            foreach (var entry in panels) if (entry.Key != null && entry.Key.IsHandleCreated && entry.Key.RectangleToScreen(entry.Key.ClientRectangle) != entry.Value) changed.Add(entry.Value);
            if (changed.Count == 0) return;
            foreach (var rect in changed)
            {
                var clientLocation = hostPanel.PointToClient(rect.Location);
                var clientRect = new System.Drawing.Rectangle(clientLocation, rect.Size);
                clientRect.Inflate(2, 2);
                hostPanel.Invalidate(clientRect, true);
            }
            // The host panel is painted at once, and then the same areas are redrawn in the host
            // window's client coordinates when that window still exists.
            hostPanel.Update();
            if (hostWindowHandle == IntPtr.Zero || !IsWindow(hostWindowHandle)) return;
            foreach (var rect in changed)
            {
                var topLeft = new POINT { X = rect.Left - 2, Y = rect.Top - 2 };
                var bottomRight = new POINT { X = rect.Right + 2, Y = rect.Bottom + 2 };
                if (ScreenToClient(hostWindowHandle, ref topLeft) && ScreenToClient(hostWindowHandle, ref bottomRight))
                {
                    var invalidRect = new RECT { Left=topLeft.X, Top=topLeft.Y, Right=bottomRight.X, Bottom=bottomRight.Y };
                    RedrawWindow(hostWindowHandle, ref invalidRect, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100);
                }
            }
        }

        /// <summary>
        /// Sets the cursor and fill of each primary grip. The grips array matches the point order
        /// in LayoutResizeHandles, so each grip gets its diagonal or straight sizing cursor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateHandleCursors()
        {
            if (resizeHandles.Count != 12) return;
            var grips = new[] { ResizeHandle.TopLeft, ResizeHandle.Top, ResizeHandle.TopRight, ResizeHandle.Right,
                                ResizeHandle.BottomRight, ResizeHandle.Bottom, ResizeHandle.BottomLeft, ResizeHandle.Left };
            var cursors = new[] { Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE, Cursors.SizeNWSE, Cursors.SizeNS, Cursors.SizeNESW, Cursors.SizeWE };
            for (var i = 0; i < grips.Length; i++)
            {
                // In design mode, a locked control locks all grips. In window mode, each grip
                // is checked on its own. A locked grip shows the default cursor and a gray fill.
                var gripLocked = (!isWindowSelected && selectedDesigner != null && lockedControlNames.Contains(selectedDesigner.Name))
                    || (isWindowSelected && !IsHandleAllowedInWindowMode(grips[i]));
                resizeHandles[i + 4].Cursor = gripLocked ? Cursors.Default : cursors[i];
                var color = gripLocked ? System.Drawing.Color.FromArgb(160, 160, 160) : System.Drawing.Color.FromArgb(0, 0, 128);
                // The fill colour goes on the grip's first child panel. The grip's padding leaves
                // the outer panel's colour visible as a border.
                if (resizeHandles[i + 4].Controls.Count > 0) resizeHandles[i + 4].Controls[0].BackColor = color;
            }
        }

        /// <summary>
        /// Hides all 12 primary panels, including the four that LayoutResizeHandles never shows,
        /// and every cached secondary panel.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideResizeHandles()
        {
            foreach (var panel in resizeHandles) panel.Visible = false;
            HideAllHandles();
        }

        /// <summary>
        /// Returns true only when the control's window exists and is visible, and each ancestor on
        /// a tab page has that page selected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsValidControlChain(WindowDesignerManager.CreatedDesignerControl control)
        {
            if (control == null || control.WindowHandle == IntPtr.Zero || !IsWindow(control.WindowHandle) || !IsWindowVisible(control.WindowHandle)) return false;
            var seen = new HashSet<string>(StringComparer.Ordinal); var current = control;
            while (current != null)
            {
                // A name seen twice means the parent links form a loop, and the chain is rejected
                // instead of walked forever.
                if (!string.IsNullOrEmpty(current.Name) && !seen.Add(current.Name)) return false;
                if (current.ParentTabIndex >= 0)
                {
                    // A parent with no recorded page index counts as showing page 0.
                    if (!controlPageIndexes.TryGetValue(current.ParentName ?? string.Empty, out var selected)) selected = 0;
                    if (selected != current.ParentTabIndex) return false;
                }
                if (string.IsNullOrEmpty(current.ParentName) || string.Equals(current.ParentName, designedWindowName, StringComparison.Ordinal)) break;
                // When the parent name matches no known control, current becomes null and the walk
                // ends with true.
                var parentName = current.ParentName; current = controlsByHandle.Values.FirstOrDefault(n => string.Equals(n.Name, parentName, StringComparison.Ordinal));
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshAllHandles()
        {
            // Secondary panels are hidden first, so controls that are no longer selected lose
            // their handles.
            HideAllHandles();
            // The primary selection gets the full grip layout, and the other selected controls get
            // handle panels.
            if (selectedDesigner != null && TryGetWindowRect(selectedDesigner.WindowHandle, out var selectedRect)) LayoutResizeHandles(selectedRect);
            foreach (var control in selectedControls)
            {
                if (ReferenceEquals(control, selectedDesigner)) continue;
                if (TryGetWindowRect(control.WindowHandle, out var rect)) PositionHandlesAround(control.Name, rect);
            }
        }

        /// <summary>
        /// Draws handles around a secondary selected control. They are placed 3 DPI-scaled pixels
        /// outside each corner and edge midpoint, in the same order as the primary grips.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PositionHandlesAround(string controlName, RECT rect)
        {
            // Eight handle panels are created per control name and cached, so later calls only
            // reposition them.
            if (!secondaryHandlePanels.TryGetValue(controlName, out var panels))
            {
                panels = new List<Panel>();
                for (var i=0;i<8;i++)
                {
                    var panel=new Panel{BackColor=System.Drawing.Color.White,TabStop=false,Visible=false};
                    panel.Controls.Add(new Panel{Dock=DockStyle.Fill,BackColor=System.Drawing.Color.FromArgb(0, 0, 128),TabStop=false});
                    hostPanel.Controls.Add(panel); panels.Add(panel);
                }
                secondaryHandlePanels[controlName]=panels;
            }
            // Default rounding goes to even here. At scale 1.25 the handle is 8 (7.5 rounds to 8),
            // half is 4, the offset is 4 and the border is 1.
            var scale = GetDesignerRenderDpiScale();
            var handleSize = Math.Max(3, (int)Math.Round(6 * scale));
            var half = handleSize / 2; var offset = Math.Max(1, (int)Math.Round(3 * scale));
            var borderWidth = Math.Max(1, (int)Math.Round(0.75 * scale));
            var topLeft = hostPanel.PointToClient(new System.Drawing.Point(rect.Left,rect.Top));
            var bottomRight = hostPanel.PointToClient(new System.Drawing.Point(rect.Right,rect.Bottom));
            var points = new[]{new System.Drawing.Point(topLeft.X-offset,topLeft.Y-offset),new System.Drawing.Point((topLeft.X+bottomRight.X)/2,topLeft.Y-offset),new System.Drawing.Point(bottomRight.X+offset,topLeft.Y-offset),new System.Drawing.Point(bottomRight.X+offset,(topLeft.Y+bottomRight.Y)/2),new System.Drawing.Point(bottomRight.X+offset,bottomRight.Y+offset),new System.Drawing.Point((topLeft.X+bottomRight.X)/2,bottomRight.Y+offset),new System.Drawing.Point(topLeft.X-offset,bottomRight.Y+offset),new System.Drawing.Point(topLeft.X-offset,(topLeft.Y+bottomRight.Y)/2)};
            // Locked controls get a gray fill instead of navy, and their handles are still shown.
            var locked = lockedControlNames.Contains(controlName);
            for (var i=0;i<8;i++) { panels[i].Padding=new Padding(borderWidth); if (panels[i].Controls.Count > 0) panels[i].Controls[0].BackColor = locked ? System.Drawing.Color.FromArgb(160, 160, 160) : System.Drawing.Color.FromArgb(0, 0, 128); panels[i].SetBounds(points[i].X-half,points[i].Y-half,handleSize,handleSize); panels[i].Visible=true; panels[i].BringToFront(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideAllHandles()
        {
            foreach (var panels in secondaryHandlePanels.Values) foreach (var panel in panels) panel.Visible = false;
        }

        /// <summary>
        /// Starts a drag on a left-button press. The sender may be a grip or its inner fill panel,
        /// and a fill panel is mapped to its parent grip.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button!=System.Windows.Forms.MouseButtons.Left) return; var panel=sender as Panel;
            var target = resizeHandles.Contains(panel) ? panel : panel?.Parent as Panel; if (target == null) return; activeHandlePanel=target;
            // Capturing the mouse on the grip keeps move and release events coming while the
            // pointer is outside it. The press point is converted to screen coordinates through
            // the sender, because e.Location is relative to the sender.
            target.Capture=true; var screen=panel.PointToScreen(e.Location); BeginDrag(new POINT{X=screen.X,Y=screen.Y}, null, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // An interactionState other than None is required, so moves without an active drag are ignored.
            if (activeHandlePanel == null || interactionState == ResizeHandle.None) return; var panel=sender as Panel;
            // The point is converted through the sender, which may be the fill panel rather than
            // the grip.
            var screen=panel.PointToScreen(e.Location); ContinueDrag(new POINT{X=screen.X,Y=screen.Y});
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnHandleMouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Capture is released and the active panel is cleared before CommitMove runs, so a
            // later release without a press does nothing. Any button release ends the drag.
            if (activeHandlePanel==null) return; activeHandlePanel.Capture=false; activeHandlePanel=null; CommitMove();
        }
    }
}
