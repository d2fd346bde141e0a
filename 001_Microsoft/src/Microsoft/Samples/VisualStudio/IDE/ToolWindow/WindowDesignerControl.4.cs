/*
 * Part of the designer control that turns menu clicks and timer ticks into designer actions. Most
 * handlers forward to one shared routine with a fixed argument, such as AlignSelection with an
 * AlignEdge value or a setter with true or false. Predicates filter component info, XML elements
 * and created controls by name against currentDesigner, excludedIds, lockedControlNames or
 * HasControlElement. Both timer handlers stop their timer before working, and the selection
 * handler consumes pendingSelectionName. ScheduleDeferredUpdate and ApplyDeferredUpdate split a
 * snapshot capture across the dispatcher queue, checking at both ends that this control is still
 * the active designer.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Linq;
using WindowDesignerManager;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl
    {
        /// <summary>
        /// Refreshes the selection submenu, then pins the popup's child to exactly 160 by setting
        /// Width, MinWidth and MaxWidth together, so neither its content nor layout can resize it.
        /// If the menu item has no template, no PART_Popup part, or a child that is not a
        /// FrameworkElement, only the submenu refresh happens.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResizePopupContent(object sender, RoutedEventArgs e)
        {
            UpdateSelectionSubmenu();
            if (popupMenuItem.Template?.FindName("PART_Popup", popupMenuItem) is Popup popup)
            {
                if (popup.Child is FrameworkElement popupChild)
                {
                    popupChild.Width = 160;
                    popupChild.MinWidth = 160;
                    popupChild.MaxWidth = 160;
                }
            }
        }
        /// <summary>
        /// Each one-line handler below ignores sender and e and passes a fixed argument to a shared
        /// routine, so the routine alone decides what that argument does.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AlignLeftEdge(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.Left);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AlignRightEdge(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.Right);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AlignTopEdge(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.Top);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AlignBottomEdge(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.Bottom);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AlignToHorizontalCenter(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.CenterHorizontal);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void AlignToVerticalCenter(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.CenterVertical);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DistributeHorizontally(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.SameWidth);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DistributeVertically(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.SameHeight);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void MatchSize(object sender, RoutedEventArgs e) => AlignSelection(AlignEdge.SameSize);
        /// <summary>
        /// The paired handlers from here on differ only in the boolean they pass: true for the
        /// first of each pair and false for the second.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void EnableSnapping(object sender, RoutedEventArgs e) => ReorderControls(true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void DisableSnapping(object sender, RoutedEventArgs e) => ReorderControls(false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowGuides(object sender, RoutedEventArgs e) => SetGridVisible(true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void HideGuides(object sender, RoutedEventArgs e) => SetGridVisible(false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowRulers(object sender, RoutedEventArgs e) => SetSelectionLocked(true);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void HideRulers(object sender, RoutedEventArgs e) => SetSelectionLocked(false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResetLayout(object sender, RoutedEventArgs e) => SelectMainTab();
        [MethodImpl(MethodImplOptions.NoInlining)]
        void RefreshDesigner(object sender, RoutedEventArgs e) => UpdateMenuState();
        /// <summary>
        /// Ordinal comparison is an exact, case-sensitive match, so a 名称 of "Button" does not match
        /// a ComponentType of "button". currentDesigner must be set before this is called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool MatchesComponentType(DynamicComponentInfo component)
        {
            return string.Equals(component.名称, currentDesigner.ComponentType, StringComparison.Ordinal);
        }
        /// <summary>
        /// An element without a name attribute returns false and so counts as excluded. A named
        /// element passes unless its name is in excludedIds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsNotExcludedElement(XElement element)
        {
            if (element.Attribute("name") != null)
            {
                return !excludedIds.Contains(element.Attribute("name")?.Value ?? string.Empty);
            }
            return false;
        }
        /// <summary>
        /// Applies the same rule as IsNotExcludedElement.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsNotExcludedNode(XElement element)
        {
            if (element.Attribute("name") != null)
            {
                return !excludedIds.Contains(element.Attribute("name")?.Value ?? string.Empty);
            }
            return false;
        }
        /// <summary>
        /// Applies the same test as MatchesComponentType.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool MatchesComponentTypeName(DynamicComponentInfo component)
        {
            return string.Equals(component.名称, currentDesigner.ComponentType, StringComparison.Ordinal);
        }
        /// <summary>
        /// Passes when HasControlElement finds the control's Name. IsControlNameAllowed makes the
        /// same check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsControlNameValid(CreatedDesignerControl control)
        {
            return HasControlElement(control.Name);
        }
        /// <summary>
        /// Stopping the timer first means each Start yields a single tick. The property panel
        /// selection is updated before all windows are raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnRefreshTimerTick(object sender, EventArgs e)
        {
            refreshTimer.Stop();
            UpdatePropertyPanelSelection();
            RaiseAllWindows();
        }
        /// <summary>
        /// Does nothing unless this control is the active designer. The overlay is hidden
        /// immediately, and the capture is queued at Background priority, which the dispatcher runs
        /// after pending input, layout and render work.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ScheduleDeferredUpdate()
        {
            if (!DesignerEnvironment.DesignerEnvironmentHelper.IsActiveDesigner(this))
            {
                return;
            }
            if (overlayPictureBox != null)
            {
                overlayPictureBox.Visible = false;
            }
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyDeferredUpdate));
        }
        /// <summary>
        /// Checks the active designer again because a different designer may have become active
        /// between queueing and running. The snapshot is taken only after that check passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ApplyDeferredUpdate()
        {
            if (!DesignerEnvironment.DesignerEnvironmentHelper.IsActiveDesigner(this))
            {
                return;
            }
            CaptureSnapshotOverlay();
        }
        /// <summary>
        /// Tests membership of the control's Name in lockedControlNames.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsPendingControl(CreatedDesignerControl control)
        {
            return lockedControlNames.Contains(control.Name);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool IsControlNameAllowed(CreatedDesignerControl control)
        {
            return HasControlElement(control.Name);
        }
        /// <summary>
        /// Reading and then clearing pendingSelectionName makes each request count once, so a later
        /// tick with no new request finds text null and refreshes nothing. For example, a pending
        /// "button1" with currentDesigner.Name "button1" and no window selected refreshes
        /// "button1". If the designer has already switched to "label1", the stale request is
        /// dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnSelectionRefreshTimerTick(object sender, EventArgs e)
        {
            selectionTimer.Stop();
            string text = pendingSelectionName;
            pendingSelectionName = null;
            // Compare against designedWindowName whenever isWindowSelected is set or no designer is open;
            // otherwise compare against the current designer's name.
            string controlName = isWindowSelected || currentDesigner == null ? designedWindowName : currentDesigner.Name;
            if (!string.IsNullOrEmpty(text) && string.Equals(text, controlName, StringComparison.Ordinal))
            {
                RefreshPropertyPanel(text);
            }
        }

        private sealed class GridCell
        {
            public bool IsActive;
            public double Value;
        }

        /// <summary>
        /// Stores edges rather than a size. Nothing here requires Left &lt;= Right or Top &lt;=
        /// Bottom.
        /// </summary>
        private sealed class RectBounds
        {
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;
        }

        /// <summary>
        /// Pairs a window handle with an integer position and size. The fields are only stored
        /// here, not validated.
        /// </summary>
        private sealed class NativeWindowInfo
        {
            public IntPtr Handle;
            public int X2;
            public int Y;
            public int Width;
            public int Height;
        }
    }
}
