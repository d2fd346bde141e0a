/*
 * Snaps a dragged or resized rectangle to the host window and to unselected sibling controls,
 * draws alignment guides, and commits a finished drag to the live windows and to
 * WindowDesignerManager. It also maps screen points to designer controls, tracks whether a control
 * or the designed window is selected, and creates the resize-handle and guide panels on hostPanel.
 * The methods share state through fields such as interactionState, selectedDesigner,
 * selectedControls, isWindowSelected, controlsByHandle, currentDragRect and dragStartRect.
 * SnapRectToGuides adjusts the rectangle while the pointer moves, and CommitMove reads the same
 * fields when the drag ends and resets interactionState. Coordinates are screen pixels during a
 * drag and are divided by the designer DPI scale before they are stored.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.PlatformUI;
using System.Windows.Forms.Integration;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;
using Rectangle = System.Drawing.Rectangle;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Keys = System.Windows.Forms.Keys;
using Panel = System.Windows.Forms.Panel;
using DockStyle = System.Windows.Forms.DockStyle;
using Cursors = System.Windows.Forms.Cursors;
using TextBox = System.Windows.Controls.TextBox;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using Window = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using Image = System.Windows.Controls.Image;
using System.Xml.Linq;
using Encoding = System.Text.Encoding;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl
    {
        /// <summary>
        /// 親ウィンドウと未選択のコントロールの端と中心へ矩形を吸着させ、配置線を表示する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SnapRectToGuides(ref RECT rect, double zoomScale)
        {
            // All snap targets are in screen coordinates, so they can be compared directly with
            // the dragged rectangle.
            List<RECT> targetRects = new List<RECT>();
            RECT parentRect;
            // The host client rectangle is converted corner by corner to screen coordinates. If
            // either conversion fails, the host is left out as a target.
            if (GetClientRect(hostWindowHandle, out parentRect))
            {
                POINT parentTopLeft = new POINT { X = parentRect.Left, Y = parentRect.Top };
                POINT parentBottomRight = new POINT { X = parentRect.Right, Y = parentRect.Bottom };
                if (ClientToScreen(hostWindowHandle, ref parentTopLeft) && ClientToScreen(hostWindowHandle, ref parentBottomRight))
                {
                    targetRects.Add(new RECT
                    {
                        Left = parentTopLeft.X,
                        Top = parentTopLeft.Y,
                        Right = parentBottomRight.X,
                        Bottom = parentBottomRight.Y
                    });
                }
            }

            foreach (WindowDesignerManager.CreatedDesignerControl sibling in controlsByHandle.Values)
            {
                // Selected controls are skipped so a moving group never snaps to itself. Controls
                // that fail IsValidControlChain, and controls whose GetWindowRect fails, are also
                // skipped.
                if (selectedControls.Contains(sibling) || !IsValidControlChain(sibling))
                {
                    continue;
                }

                RECT siblingRect;
                if (GetWindowRect(sibling.WindowHandle, out siblingRect))
                {
                    targetRects.Add(siblingRect);
                }
            }

            // With nothing to snap to, the rectangle is left unchanged and any visible guides are
            // removed.
            if (targetRects.Count == 0)
            {
                HideAlignmentGuides();
                return;
            }

            // The snap distance grows with zoom: 4 px at scale 1.0, 6 px at 1.5, and 0.5 rounds
            // away from zero to 1 at 0.125. Math.Max keeps it at least 1 for even smaller scales.
            int snapThreshold = Math.Max(1, (int)Math.Round(4.0 * zoomScale, MidpointRounding.AwayFromZero));
            // Each target gives three anchors: left, centre and right. The centre uses integer
            // division, so Left 10 and Right 25 give 17.
            int[] targetXs = targetRects.SelectMany(targetRect => new[] { targetRect.Left, (targetRect.Left + targetRect.Right) / 2, targetRect.Right }).ToArray();
            int[] targetYs = targetRects.SelectMany(targetRect => new[] { targetRect.Top, (targetRect.Top + targetRect.Bottom) / 2, targetRect.Bottom }).ToArray();
            int? alignedCenterX = null;
            int? alignedCenterY = null;

            // A move keeps the rectangle's size. Its left, centre and right are tested against
            // every target anchor, and the single closest match shifts the whole rectangle. For
            // example, Left 100 and Right 200 give a centre of 150. A target at 152 with threshold
            // 4 gives dx 2, so the rectangle moves to 102..202 and the guide is drawn at 152.
            if (interactionState == ResizeHandle.Move)
            {
                int dx = FindNearestSnapOffset(new int[] { rect.Left, (rect.Left + rect.Right) / 2, rect.Right }, targetXs, snapThreshold, out int alignedMoveX);
                int dy = FindNearestSnapOffset(new int[] { rect.Top, (rect.Top + rect.Bottom) / 2, rect.Bottom }, targetYs, snapThreshold, out int alignedMoveY);

                rect.Left += dx;
                rect.Right += dx;
                rect.Top += dy;
                rect.Bottom += dy;
                // int.MinValue is the no-match sentinel from FindNearestSnapOffset, so a guide is
                // drawn only on an axis that snapped.
                if (alignedMoveX != int.MinValue)
                {
                    alignedCenterX = alignedMoveX;
                }

                if (alignedMoveY != int.MinValue)
                {
                    alignedCenterY = alignedMoveY;
                }

                UpdateAlignmentGuides(alignedCenterX, alignedCenterY);
                return;
            }

            // A resize moves only the edges that belong to the active handle, so the opposite edge
            // stays fixed and the size changes. A corner handle passes through one X branch and
            // one Y branch.
            if (interactionState == ResizeHandle.Left || interactionState == ResizeHandle.TopLeft || interactionState == ResizeHandle.BottomLeft)
            {
                rect.Left += FindNearestSnapOffset(new int[] { rect.Left }, targetXs, snapThreshold, out int alignedLeft);
                if (alignedLeft != int.MinValue)
                {
                    alignedCenterX = alignedLeft;
                }
            }

            if (interactionState == ResizeHandle.Right || interactionState == ResizeHandle.TopRight || interactionState == ResizeHandle.BottomRight)
            {
                rect.Right += FindNearestSnapOffset(new int[] { rect.Right }, targetXs, snapThreshold, out int alignedRight);
                if (alignedRight != int.MinValue)
                {
                    alignedCenterX = alignedRight;
                }
            }

            if (interactionState == ResizeHandle.Top || interactionState == ResizeHandle.TopLeft || interactionState == ResizeHandle.TopRight)
            {
                rect.Top += FindNearestSnapOffset(new int[] { rect.Top }, targetYs, snapThreshold, out int alignedTop);
                if (alignedTop != int.MinValue)
                {
                    alignedCenterY = alignedTop;
                }
            }

            if (interactionState == ResizeHandle.Bottom || interactionState == ResizeHandle.BottomLeft || interactionState == ResizeHandle.BottomRight)
            {
                rect.Bottom += FindNearestSnapOffset(new int[] { rect.Bottom }, targetYs, snapThreshold, out int alignedBottom);
                if (alignedBottom != int.MinValue)
                {
                    alignedCenterY = alignedBottom;
                }
            }

            // An axis left null hides its guide, so a resize that snaps nothing clears both lines.
            UpdateAlignmentGuides(alignedCenterX, alignedCenterY);
        }

        /// <summary>
        /// しきい値以内で最も近い対象値までの差分を返し、一致した対象値を alignedValue に設定する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int FindNearestSnapOffset(int[] sourceValues, int[] targetValues, int threshold, out int alignedValue)
        {
            // bestDistance starts one past the threshold, so only distances within the threshold
            // can win. The strict less-than keeps the first pair found, in source order and then
            // target order, when distances tie.
            int bestDelta = 0;
            int bestDistance = threshold + 1;
            alignedValue = int.MinValue;

            // Every source value is compared with every target value. For sources {100,150,200}
            // and targets {152,203} with threshold 4, 150→152 (distance 2) beats 200→203 (distance
            // 3), and the method returns 2 with alignedValue 152.
            foreach (int sourceValue in sourceValues)
            {
                foreach (int targetValue in targetValues)
                {
                    int delta = targetValue - sourceValue;
                    int distance = Math.Abs(delta);
                    if (distance < bestDistance && distance <= threshold)
                    {
                        bestDelta = delta;
                        bestDistance = distance;
                        alignedValue = targetValue;
                    }
                }
            }

            // With no match, or with an empty array, the result is 0 and alignedValue stays
            // int.MinValue.
            return bestDelta;
        }

        /// <summary>
        /// ドラッグ操作の結果を確定し、実ウィンドウとデザイナーデータへ反映する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CommitMove()
        {
            // Guides are hidden first, so every exit path, including the early return, removes
            // them.
            HideAlignmentGuides();
            // There is nothing to commit when no drag is active or nothing is selected.
            if (interactionState == ResizeHandle.None || (selectedDesigner == null && !isWindowSelected))
            {
                return;
            }

            // The mode is captured here because interactionState is reset before the branches
            // below read it.
            ResizeHandle finishedResizeMode = interactionState;
            string insertParentName = null;
            int insertPageIndex = -1;
            PlacementEdge insertEdge = PlacementEdge.None;
            int cellColumn = -1;
            int cellRow = -1;
            // A grid-cell move applies only to one dragged control for which HasControlElement is
            // true. Any other single-control move goes through drop-target resolution instead.
            bool isGridCellMove = finishedResizeMode == ResizeHandle.Move
                && isDraggingControl
                && selectedControls.Count == 1
                && HasControlElement(selectedControls[0].Name);
            if (isGridCellMove)
            {
                // FindDropCell reports through the dropCellColumn and dropCellRow fields, which
                // are copied at once, before drag feedback is cleared.
                FindDropCell(currentDragRect, selectedControls[0].Name);
                cellColumn = dropCellColumn;
                cellRow = dropCellRow;
            }
            else if (finishedResizeMode == ResizeHandle.Move && isDraggingControl && selectedControls.Count == 1)
            {
                // ResolveDropTarget fills the pending fields, which are copied into locals for the
                // reparent attempt below.
                ResolveDropTarget(currentDragRect, selectedControls[0].Name);
                insertParentName = pendingParentName;
                insertPageIndex = pendingInsertPageIndex;
                insertEdge = pendingInsertEdge;
            }

            // The state is reset before the unchanged-rectangle exit, so later mouse moves are not
            // treated as part of this drag.
            interactionState = ResizeHandle.None;
            // A click with no movement only releases capture and clears feedback and the overlay.
            // No window or stored data changes, and any resolved drop target is discarded.
            if (currentDragRect.Left == dragStartRect.Left &&
                currentDragRect.Top == dragStartRect.Top &&
                currentDragRect.Right == dragStartRect.Right &&
                currentDragRect.Bottom == dragStartRect.Bottom)
            {
                EndDragCapture();
                ClearDragFeedback();
                HideOverlay();
                return;
            }

            HideOverlay();
            EndDragCapture();
            ClearDragFeedback();
            if (isGridCellMove)
            {
                // A negative column or row means no cell was found. The handles are then redrawn
                // at the control's existing position.
                if (cellColumn >= 0 && cellRow >= 0)
                {
                    MoveToGridCell(selectedControls[0].Name, cellColumn, cellRow);
                }
                else
                {
                    RefreshAllHandles();
                }

                return;
            }

            // If TryReparentControl returns false, execution falls through to a plain move or
            // resize at the new rectangle.
            if (insertEdge != PlacementEdge.None
                && !string.IsNullOrEmpty(insertParentName)
                && selectedControls.Count == 1
                && TryReparentControl(selectedControls[0], insertParentName, insertPageIndex, insertEdge))
            {
                return;
            }

            // zoomScale is device pixels per designer unit and is used below to convert the drag
            // rectangle into stored sizes.
            double zoomScale = GetDesignerRenderDpiScale();
            if (isWindowSelected)
            {
                // The size is converted to designer units with a minimum of 1. For example, 300 px
                // at scale 1.5 gives 200. MoveWindow then receives 200 × 1.5 again, so the host is
                // sized to a whole number of units.
                int width = Math.Max(1, (int)Math.Round((currentDragRect.Right - currentDragRect.Left) / zoomScale, MidpointRounding.AwayFromZero));
                int height = Math.Max(1, (int)Math.Round((currentDragRect.Bottom - currentDragRect.Top) / zoomScale, MidpointRounding.AwayFromZero));
                // The host position comes from the drag's starting corner, so the window keeps its
                // origin and only its size changes.
                Point localPosition = hostPanel.PointToClient(new Point(dragStartRect.Left, dragStartRect.Top));
                MoveWindow(hostWindowHandle, localPosition.X, localPosition.Y, (int)Math.Round(width * zoomScale), (int)Math.Round(height * zoomScale), true);
                // ApplyRemoteResize receives the size in designer units, not device pixels.
                ApplyRemoteResize(width, height);
                if (GetWindowRect(hostWindowHandle, out RECT parentRect))
                {
                    LayoutResizeHandles(parentRect);
                }

                ScheduleRefresh();
                return;
            }

            // For a multi-control move, the single drag delta is added to each control's saved
            // starting rectangle. All the moves go into one history group, which the finally block
            // closes even if a move throws.
            if (finishedResizeMode == ResizeHandle.Move && savedRectangles.Count > 1)
            {
                double resizedZoomScale = GetDesignerRenderDpiScale();
                int leftDelta = currentDragRect.Left - dragStartRect.Left;
                int topDelta = currentDragRect.Top - dragStartRect.Top;
                WindowDesignerManager manager = WindowDesignerManager.Instance;
                long historyGroup = manager.BeginHistoryGroup();
                try
                {
                    foreach (WindowDesignerManager.CreatedDesignerControl selectedControl in selectedControls)
                    {
                        // Controls named in lockedControlNames, and controls without a saved
                        // starting rectangle, are left in place.
                        if (lockedControlNames.Contains(selectedControl.Name) || !savedRectangles.TryGetValue(selectedControl.Name, out RECT initialRect))
                        {
                            continue;
                        }

                        MoveControlToScreenRect(manager, selectedControl, new RECT { Left = initialRect.Left + leftDelta, Top = initialRect.Top + topDelta, Right = initialRect.Right + leftDelta, Bottom = initialRect.Bottom + topDelta }, resizedZoomScale);
                    }
                }
                finally
                {
                    manager.EndHistoryGroup(historyGroup);
                }

                // Saved rectangles belong to this one drag and are cleared once it is committed.
                savedRectangles.Clear();
                RefreshOpenWindowFromManager(false, false);
                RefreshAllHandles();
                ShowSelectionInPanel();
                RaiseAllWindows();
                return;
            }

            // At this point selectedDesigner is non-null: the early return requires it or
            // isWindowSelected, and the isWindowSelected branch has already returned.
            POINT clientOrigin = new POINT { X = 0, Y = 0 };
            // The new position is stored relative to the client origin of the control's parent
            // window. If that parent cannot be found or converted, the method returns after the
            // overlay and capture have already been cleared.
            IntPtr parentWindowHandle = FindControlHandle(selectedDesigner.Name);
            if (parentWindowHandle == IntPtr.Zero || !ClientToScreen(parentWindowHandle, ref clientOrigin))
            {
                return;
            }

            // The position is in designer units relative to the parent and clamped at 0. For
            // example, a left edge at 530 with the origin at 500 and scale 1.5 gives 20, and
            // MoveWindow receives 30.
            int actualX = Math.Max(0, (int)Math.Round((currentDragRect.Left - clientOrigin.X) / zoomScale, MidpointRounding.AwayFromZero));
            int actualY = Math.Max(0, (int)Math.Round((currentDragRect.Top - clientOrigin.Y) / zoomScale, MidpointRounding.AwayFromZero));
            int actualWidth = Math.Max(1, (int)Math.Round((currentDragRect.Right - currentDragRect.Left) / zoomScale, MidpointRounding.AwayFromZero));
            int actualHeight = Math.Max(1, (int)Math.Round((currentDragRect.Bottom - currentDragRect.Top) / zoomScale, MidpointRounding.AwayFromZero));
            MoveWindow(selectedDesigner.WindowHandle, (int)Math.Round(actualX * zoomScale), (int)Math.Round(actualY * zoomScale), (int)Math.Round(actualWidth * zoomScale), (int)Math.Round(actualHeight * zoomScale), true);

            // The moved control is repainted with its background erased. The host is invalidated
            // without erasing.
            InvalidateRect(selectedDesigner.WindowHandle, IntPtr.Zero, true);
            InvalidateRect(hostWindowHandle, IntPtr.Zero, false);
            if (GetWindowRect(selectedDesigner.WindowHandle, out RECT updatedRect))
            {
                LayoutResizeHandles(updatedRect);
            }

            // The manager stores the rectangle in designer units, the same values used above to
            // place the live window.
            WindowDesignerManager.Instance.UpdateChildControlRect(
                    designedWindowName,
                    selectedDesigner.Name,
                    actualX,
                    actualY,
                    actualWidth,
                    actualHeight);

            RefreshOpenWindowFromManager(false, false);
            RefreshAllHandles();
            // Both the moved control and the whole view are scheduled for refresh.
            ScheduleRefresh(selectedDesigner.Name);
            ScheduleRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowCornerMarker(RECT targetRect)
        {
            // The larger X and the bottom edge less one pixel place the marker at the bottom-right
            // corner. markerY is kept at or below Top + 1, so Top 10 and Bottom 50 give 49, while
            // Top 10 and Bottom 10 give 11.
            int markerX = Math.Max(targetRect.Left, targetRect.Right);
            int markerY = Math.Max(targetRect.Top + 1, targetRect.Bottom - 1);
            ShowMarkerAt(markerX, markerY);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IntPtr FindControlHandle(string objectName)
        {
            // Returns the window whose client area is the coordinate parent for the named object.
            // An empty name means the host window.
            if (string.IsNullOrEmpty(objectName))
            {
                return hostWindowHandle;
            }

            WindowDesignerManager.CreatedDesignerControl displayedControl = controlsByHandle.Values
                .FirstOrDefault(control => string.Equals(control.Name, objectName, StringComparison.Ordinal));
            // For a displayed control with ParentTabIndex of 0 or more, the live Win32 parent is
            // used whenever GetParent returns one.
            if (displayedControl != null && displayedControl.ParentTabIndex >= 0)
            {
                IntPtr displayedParent = GetParent(displayedControl.WindowHandle);
                if (displayedParent != IntPtr.Zero)
                {
                    return displayedParent;
                }
            }

            // Otherwise the loaded XML is searched for the first element whose attribute, named
            // through the StringTable lookup, equals objectName. The same attribute on that
            // element's XML parent names the parent control.
            WindowDesignerManager.WindowXmlData windowData = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            XElement controlElement = windowData?.RootElement?
                .Descendants()
                .FirstOrDefault(e => string.Equals(
                    e.Attribute(StringTable.StringTable.Lookup(134806))?.Value,
                    objectName,
                    StringComparison.Ordinal));
            XElement parentElement = controlElement?.Parent;
            // An object that is not found, or that sits directly under the root element, is placed
            // on the host window.
            if (parentElement == null || ReferenceEquals(parentElement, windowData.RootElement))
            {
                return hostWindowHandle;
            }

            string parentName = parentElement.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
            if (!string.IsNullOrEmpty(parentName))
            {
                // The parent control is used only if it is currently displayed and has a handle.
                // Otherwise the host window is returned.
                WindowDesignerManager.CreatedDesignerControl parentControl = controlsByHandle.Values
                    .FirstOrDefault(control => string.Equals(control.Name, parentName, StringComparison.Ordinal));
                if (parentControl != null && parentControl.WindowHandle != IntPtr.Zero)
                {
                    return parentControl.WindowHandle;
                }
            }

            return hostWindowHandle;
        }

        /// <summary>
        /// 画面座標にあるデザイナー上のコントロールを、子ウィンドウの階層をたどって求める。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WindowDesignerManager.CreatedDesignerControl HitTestControl(int x, int y)
        {
            // Points outside the designer hit no control.
            if (!IsPointInsideDesigner(x, y))
            {
                return null;
            }

            POINT hitPoint = new POINT { X = x, Y = y };
            IntPtr windowHandle = hostWindowHandle;
            // ヒットした子が親ウィンドウと同じ RECT を持つ場合でも、下層感覚を保つため階層を一段ずつ降りる。
            for (int depth = 0; depth < 32; depth++)
            {
                POINT clientPoint = hitPoint;
                if (!ScreenToClient(windowHandle, ref clientPoint))
                {
                    break;
                }

                // Flag 1 (CWP_SKIPINVISIBLE) makes hidden children unhittable. The call returns
                // the window itself when no child contains the point, which ends the descent, and
                // the loop stops after 32 levels.
                IntPtr childHandle = ChildWindowFromPointEx(windowHandle, clientPoint, 1u);
                if (childHandle == IntPtr.Zero || childHandle == windowHandle)
                {
                    break;
                }

                windowHandle = childHandle;
            }

            // The deepest window found may belong to a designer control, so the walk goes up to
            // the nearest window registered in controlsByHandle.
            WindowDesignerManager.CreatedDesignerControl target = FindOwningControl(windowHandle);
            if (target != null)
            {
                return target;
            }

            // Fallback: the host's children are scanned from GW_CHILD through GW_HWNDNEXT, in
            // z-order. The first visible child whose rectangle contains the point, with right and
            // bottom edges excluded, and that has an owning control wins.
            for (IntPtr childWindow = GetWindow(hostWindowHandle, 5u); childWindow != IntPtr.Zero; childWindow = GetWindow(childWindow, 2u))
            {
                if (IsWindowVisible(childWindow) &&
                    GetWindowRect(childWindow, out RECT childRect) &&
                    x >= childRect.Left &&
                    x < childRect.Right &&
                    y >= childRect.Top &&
                    y < childRect.Bottom)
                {
                    target = FindOwningControl(childWindow);
                    if (target != null)
                    {
                        return target;
                    }
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private WindowDesignerManager.CreatedDesignerControl FindOwningControl(IntPtr windowHandle)
        {
            // The walk stops at the host without looking the host up, so the designed window
            // itself is never returned as a control. A handle outside the host reaches zero and
            // gives null.
            for (IntPtr currentHandle = windowHandle; currentHandle != IntPtr.Zero && currentHandle != hostWindowHandle; currentHandle = GetParent(currentHandle))
            {
                if (controlsByHandle.TryGetValue(currentHandle, out WindowDesignerManager.CreatedDesignerControl createdControl))
                {
                    return createdControl;
                }
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectControl(WindowDesignerManager.CreatedDesignerControl control, bool showPropertyPanel = true)
        {
            // This is computed before selectedDesigner is replaced. Passing null clears the
            // selection without selecting the screen, and the panel then shows designedWindowName.
            bool controlSelectionChanged = !ReferenceEquals(selectedDesigner, control);
            // Any multi-selection is replaced by this one control, or by nothing when control is
            // null.
            selectedControls.Clear();
            if (control != null)
            {
                selectedControls.Add(control);
            }

            selectedDesigner = control;
            isWindowSelected = false;
            // Handles are refreshed before the panel is updated, so they match the new selection.
            RefreshAllHandles();
            string selectedObjectName = control?.Name ?? designedWindowName;
            PropertyPanelControl propertyPanel = FindPropertyPanel();
            // The panel is reloaded only when asked and when the selection changed or the panel
            // shows a different window or object. Reselecting the object already shown does not
            // reload it.
            if (showPropertyPanel && (controlSelectionChanged
                || propertyPanel == null
                || !string.Equals(
                    propertyPanel.GetCurrentWindowName(),
                    designedWindowName,
                    StringComparison.Ordinal)
                || !string.Equals(
                    propertyPanel.GetCurrentObjectName(),
                    selectedObjectName,
                    StringComparison.Ordinal)))
            {
                ShowSelectedObjectInPanel(selectedObjectName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ResizeHandle GetResizeHandleAt(POINT point)
        {
            // All twelve handle panels must exist. Only indices 4 to 11, the eight grips, are
            // hit-tested here.
            if ((selectedDesigner == null && !isWindowSelected) || resizeHandles.Count != 12)
            {
                return ResizeHandle.None;
            }

            // This order matches the cursors set in CreateResizeHandles: 4 is top-left and 5 is
            // top, running clockwise to 11, which is left.
            ResizeHandle[] resizeDirections = new[]
            {
                ResizeHandle.TopLeft,
                ResizeHandle.Top,
                ResizeHandle.TopRight,
                ResizeHandle.Right,
                ResizeHandle.BottomRight,
                ResizeHandle.Bottom,
                ResizeHandle.BottomLeft,
                ResizeHandle.Left
            };

            for (int i = 0; i < resizeDirections.Length; i++)
            {
                Rectangle handleRect = resizeHandles[i + 4].RectangleToScreen(resizeHandles[i + 4].ClientRectangle);
                // Each grip's hit area is grown by 3 scaled pixels on every side, so a near miss
                // still grabs it.
                int inflate = ScaleToDevice(3);
                handleRect.Inflate(inflate, inflate);

                if (!handleRect.Contains(point.X, point.Y))
                {
                    continue;
                }

                // In window mode, a hit on a disallowed grip returns None at once, and no later
                // grip is checked.
                if (isWindowSelected && !IsHandleAllowedInWindowMode(resizeDirections[i]))
                {
                    return ResizeHandle.None;
                }

                return resizeDirections[i];
            }

            return ResizeHandle.None;
        }

        /// <summary>
        /// 画面ウィンドウは原点を固定し、サイズハンドルだけで幅と高さを調整させる。
        /// 操作できるのは右、下、右下のハンドルだけに限定する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsHandleAllowedInWindowMode(ResizeHandle direction)
        {
            return direction == ResizeHandle.Right
                || direction == ResizeHandle.Bottom
                || direction == ResizeHandle.BottomRight;
        }

        /// <summary>
        /// 画面ウィンドウを選択状態にして、操作用のハンドルを表示する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectWindow(bool showPropertyPanel = true)
        {
            // This is computed before isWindowSelected is set, so it is true only when the screen
            // was not already selected.
            bool screenSelectionChanged = !isWindowSelected;
            // The window selection replaces any control selection before the handles are laid out.
            isWindowSelected = true;
            selectedDesigner = null;
            selectedControls.Clear();
            HideAllHandles();
            // With no host handle, or a failed GetWindowRect, the handles stay hidden.
            if (hostWindowHandle != IntPtr.Zero
                && GetWindowRect(hostWindowHandle, out RECT actualScreenRect))
            {
                LayoutResizeHandles(actualScreenRect);
            }
            PropertyPanelControl propertyPanel = FindPropertyPanel();
            // The panel reloads for the designed window only when the selection changed or the
            // panel shows something else.
            if (showPropertyPanel && (screenSelectionChanged
                || propertyPanel == null
                || !string.Equals(
                    propertyPanel.GetCurrentWindowName(),
                    designedWindowName,
                    StringComparison.Ordinal)
                || !string.Equals(
                    propertyPanel.GetCurrentObjectName(),
                    designedWindowName,
                    StringComparison.Ordinal)))
            {
                ShowSelectedObjectInPanel(designedWindowName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void SelectByObjectName(string objectName)
        {
            // Unlike SelectControl and SelectWindow, this method never updates the property panel.
            // It only changes the selection and the layout.
            if (string.IsNullOrEmpty(objectName)
                || hostWindowHandle == IntPtr.Zero)
            {
                return;
            }

            // A name equal to designedWindowName selects the window itself.
            if (string.Equals(
                    objectName,
                    designedWindowName,
                    StringComparison.Ordinal))
            {
                isWindowSelected = true;
                selectedDesigner = null;
                selectedControls.Clear();
                HideAllHandles();
                if (GetWindowRect(hostWindowHandle, out RECT sourceScreenRect))
                {
                    LayoutResizeHandles(sourceScreenRect);
                }

                RefreshLayout();
                return;
            }

            WindowDesignerManager.CreatedDesignerControl targetControl =
                controlsByHandle.Values.FirstOrDefault(
                    control => string.Equals(
                        control.Name,
                        objectName,
                        StringComparison.Ordinal));
            // A name that matches no displayed control leaves the current selection unchanged.
            if (targetControl == null)
            {
                return;
            }

            isWindowSelected = false;
            selectedDesigner = targetControl;
            selectedControls.Clear();
            selectedControls.Add(targetControl);
            RefreshAllHandles();
            RefreshLayout();
        }

        /// <summary>
        /// 再生成されたコントロールの実ハンドルを管理表へ反映する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateControlHandle(string controlName, IntPtr currentHandle)
        {
            if (string.IsNullOrEmpty(controlName) || currentHandle == IntPtr.Zero)
            {
                return;
            }

            // Calls from other threads are posted to the dispatcher and return at once. The posted
            // call runs every check again on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(new Action(() => UpdateControlHandle(controlName, currentHandle)));
                return;
            }
            WindowDesignerManager.CreatedDesignerControl control = controlsByHandle.Values
                .FirstOrDefault(candidate => string.Equals(candidate.Name, controlName, StringComparison.Ordinal));
            // An unknown name, or a handle that has not changed, needs no update.
            if (control == null || control.WindowHandle == currentHandle)
            {
                return;
            }
            // The dictionary is keyed by handle, so the entry is moved from the old handle to the
            // new one. Hit-testing and FindOwningControl can then resolve the new window.
            _ = controlsByHandle.Remove(control.WindowHandle);
            control.WindowHandle = currentHandle;
            controlsByHandle[currentHandle] = control;

            ApplyLoadedWindow();

            // Handles are repositioned only when this control is the primary selection.
            if (ReferenceEquals(selectedDesigner, control)
                && GetWindowRect(currentHandle, out RECT actualRect))
            {
                LayoutResizeHandles(actualRect);
            }

            ScheduleRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateResizeHandles()
        {
            // The handles are created at most once and need hostPanel to exist.
            if (resizeHandles.Count > 0 || hostPanel == null)
            {
                return;
            }

            for (int i = 0; i < 12; i++)
            {
                // Each handle is a white panel with 1 px padding around a navy panel that fills
                // it, which gives a bordered square. Both panels share the same mouse handlers, so
                // a press on the inner fill still starts a drag.
                Panel handle = new Panel
                {
                    BackColor = Color.White,
                    Padding = new System.Windows.Forms.Padding(1),
                    TabStop = false,
                    Visible = false
                };
                Panel handleBrush = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.FromArgb(0, 0, 128),
                    TabStop = false
                };
                handle.Controls.Add(handleBrush);
                handle.MouseDown += OnHandleMouseDown;
                handle.MouseMove += OnHandleMouseMove;
                handle.MouseUp += OnHandleMouseUp;
                handleBrush.MouseDown += OnHandleMouseDown;
                handleBrush.MouseMove += OnHandleMouseMove;
                handleBrush.MouseUp += OnHandleMouseUp;
                hostPanel.Controls.Add(handle);
                resizeHandles.Add(handle);
            }

            // Only the eight grips at 4 to 11 get resize cursors, in the order GetResizeHandleAt
            // expects. Indices 0 to 3 keep the default cursor.
            resizeHandles[4].Cursor = Cursors.SizeNWSE;
            resizeHandles[5].Cursor = Cursors.SizeNS;
            resizeHandles[6].Cursor = Cursors.SizeNESW;
            resizeHandles[7].Cursor = Cursors.SizeWE;
            resizeHandles[8].Cursor = Cursors.SizeNWSE;
            resizeHandles[9].Cursor = Cursors.SizeNS;
            resizeHandles[10].Cursor = Cursors.SizeNESW;
            resizeHandles[11].Cursor = Cursors.SizeWE;
        }

        /// <summary>
        /// 配置線用のパネルを最初に必要になった時点で生成する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateAlignmentGuides()
        {
            // Both guides are created together, so checking only horizontalGuidePanel is enough to
            // detect that they exist.
            if (hostPanel == null || horizontalGuidePanel != null)
            {
                return;
            }

            horizontalGuidePanel = new Panel
            {
                BackColor = Color.Magenta,
                TabStop = false,
                Visible = false
            };
            verticalGuidePanel = new Panel
            {
                BackColor = Color.Blue,
                TabStop = false,
                Visible = false
            };
            hostPanel.Controls.Add(horizontalGuidePanel);
            hostPanel.Controls.Add(verticalGuidePanel);
        }

        /// <summary>
        /// 吸着した座標に縦と横の配置線を表示する。
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateAlignmentGuides(int? alignedCenterX, int? alignedCenterY)
        {
            // The guides are created lazily on first use.
            CreateAlignmentGuides();

            // Guides are hidden when the ShowAlignmentGuides setting is off or the host rectangle
            // cannot be read.
            if (!ShowAlignmentGuides ||
                horizontalGuidePanel == null ||
                !GetClientRect(hostWindowHandle, out RECT currentRect))
            {
                HideAlignmentGuides();
                return;
            }

            POINT topLeft = new POINT { X = currentRect.Left, Y = currentRect.Top };
            POINT bottomRight = new POINT { X = currentRect.Right, Y = currentRect.Bottom };
            if (!ClientToScreen(hostWindowHandle, ref topLeft) || !ClientToScreen(hostWindowHandle, ref bottomRight))
            {
                HideAlignmentGuides();
                return;
            }

            // The host client corners are converted into hostPanel coordinates, so each guide
            // spans the full client area of the designed window.
            Point formTopLeft = hostPanel.PointToClient(new Point(topLeft.X, topLeft.Y));
            Point formBottomRight = hostPanel.PointToClient(new Point(bottomRight.X, bottomRight.Y));
            int lineThickness = ScaleToDevice(1);

            if (alignedCenterX.HasValue)
            {
                // The vertical line is centred on the snapped X. With a thickness of 2, X 100
                // gives a left edge of 99. BringToFront keeps it above the control windows.
                Point centerLineTop = hostPanel.PointToClient(new Point(alignedCenterX.Value, topLeft.Y));
                verticalGuidePanel.SetBounds(
                    centerLineTop.X - (lineThickness / 2),
                    formTopLeft.Y,
                    lineThickness,
                    Math.Max(1, formBottomRight.Y - formTopLeft.Y));
                verticalGuidePanel.Visible = true;
                verticalGuidePanel.BringToFront();
            }
            else
            {
                verticalGuidePanel.Visible = false;
            }

            if (alignedCenterY.HasValue)
            {
                Point centerLineLeft = hostPanel.PointToClient(new Point(topLeft.X, alignedCenterY.Value));
                horizontalGuidePanel.SetBounds(
                    formTopLeft.X,
                    centerLineLeft.Y - (lineThickness / 2),
                    Math.Max(1, formBottomRight.X - formTopLeft.X),
                    lineThickness);
                horizontalGuidePanel.Visible = true;
                horizontalGuidePanel.BringToFront();
            }
            else
            {
                horizontalGuidePanel.Visible = false;
            }
        }

        /// <summary>編集内容をパネルに通知せず、設計面の配置線だけを消す。</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HideAlignmentGuides()
        {
            // Null checks are needed because this method can run before CreateAlignmentGuides, for
            // example when SnapRectToGuides finds no targets.
            if (horizontalGuidePanel != null)
            {
                horizontalGuidePanel.Visible = false;
            }

            if (verticalGuidePanel != null)
            {
                verticalGuidePanel.Visible = false;
            }
        }
    }
}
