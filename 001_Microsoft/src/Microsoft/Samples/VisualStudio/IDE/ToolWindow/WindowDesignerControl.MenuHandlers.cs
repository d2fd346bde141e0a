/*
 * Menu, context-menu and timer handlers for the window designer, plus small nested helper types.
 * Each click handler passes a fixed BorderSide value, a bool, or nothing to one shared helper:
 * AlignSelection, SetGridVisible, ReorderControls, SetSelectionLocked or SelectMainTab. Two timers
 * defer work. The layout tick refreshes the panel and raises windows, and the selection tick shows
 * a queued name only if it still matches the current selection. ScheduleRefresh queues a
 * background-priority snapshot capture, and both it and the deferred callback act only while the
 * registry reports this designer as active. DelegateCache pairs typed static delegate fields with
 * instance methods of matching shapes for filtering, projection, snap points and grid rounding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml.Linq;
using static Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerManager;
using Designer;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// WindowDesignerControl.xaml 的交互逻辑
    /// </summary>
    public partial class WindowDesignerControl : UserControl
    {
        /// <summary>
        /// Refreshes the selection submenu, then finds a named Popup part in the dropdown item's
        /// template and fixes its content at 160 device-independent units. If the template is null,
        /// the part is absent, or the popup child is not a FrameworkElement, the width is left as
        /// it was.
        /// </summary>
        private void OnDropdownOpened(object sender, RoutedEventArgs e)
        {
            // Runs before the popup is sized, so the submenu items already reflect the current
            // selection when the dropdown appears.
            UpdateSelectionSubmenu();
            Popup popup;
            if ((popup = dropdownMenuItem.Template?.FindName(StringTable.StringTable.Lookup(137514), dropdownMenuItem) as Popup) != null)
            {
                FrameworkElement popupContent;
                if ((popupContent = popup.Child as FrameworkElement) != null)
                {
                    // Setting Width, MinWidth and MaxWidth to the same value stops the content
                    // from growing or shrinking with long item text.
                    popupContent.Width = 160d;
                    popupContent.MinWidth = 160d;
                    popupContent.MaxWidth = 160d;
                }
            }
        }
        /// <summary>
        /// The six alignment handlers differ only in the BorderSide they pass, so the edge and
        /// centre logic lives entirely in AlignSelection.
        /// </summary>
        private void OnAlignLeftClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.Left);
        }
        private void OnAlignRightClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.Right);
        }
        private void OnAlignTopClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.Top);
        }
        private void OnAlignBottomClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.Bottom);
        }
        private void OnAlignCenterHorizontalClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.CenterHorizontal);
        }
        private void OnAlignCenterVerticalClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.CenterVertical);
        }
        /// <summary>
        /// Distribute and match-size also go through AlignSelection with their own BorderSide
        /// values, so that one helper handles spacing and sizing as well as edge alignment.
        /// </summary>
        private void OnDistributeHorizontalClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.DistributeHorizontal);
        }
        private void OnDistributeVerticalClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.DistributeVertical);
        }
        private void OnMatchSizeClick(object sender, RoutedEventArgs e)
        {
            AlignSelection(BorderSide.MatchSize);
        }
        /// <summary>
        /// Show and hide share SetGridVisible, differing only in the flag passed.
        /// </summary>
        private void OnShowGridClick(object sender, RoutedEventArgs e)
        {
            SetGridVisible(true);
        }
        private void OnHideGridClick(object sender, RoutedEventArgs e)
        {
            SetGridVisible(false);
        }
        /// <summary>
        /// ReorderControls takes true to move the selection to the front and false to move it to
        /// the back.
        /// </summary>
        private void OnBringToFrontClick(object sender, RoutedEventArgs e)
        {
            ReorderControls(true);
        }
        private void OnSendToBackClick(object sender, RoutedEventArgs e)
        {
            ReorderControls(false);
        }
        /// <summary>
        /// Lock and unlock both call SetSelectionLocked, with true and false respectively.
        /// </summary>
        private void OnLockClick(object sender, RoutedEventArgs e)
        {
            SetSelectionLocked(true);
        }
        private void OnUnlockClick(object sender, RoutedEventArgs e)
        {
            SetSelectionLocked(false);
        }
        /// <summary>
        /// Showing properties only switches to the main tab; the panel content itself is not
        /// reloaded here.
        /// </summary>
        private void OnShowPropertiesClick(object sender, RoutedEventArgs e)
        {
            SelectMainTab();
        }
        /// <summary>
        /// UpdateMenuState runs each time the context menu opens, so item states match the
        /// selection at that moment rather than when the menu was built.
        /// </summary>
        private void OnContextMenuOpened(object sender, RoutedEventArgs e)
        {
            UpdateMenuState();
        }
        /// <summary>
        /// The comparison is ordinal, so it is exact and case-sensitive. Reading ComponentType
        /// needs selectedDesigner to be non-null, otherwise a NullReferenceException is thrown.
        /// </summary>
        private bool MatchesComponentType(DynamicComponentInfo info)
        {
            return string.Equals(info.名称, selectedDesigner.ComponentType, StringComparison.Ordinal);
        }
        /// <summary>
        /// An element passes only if it has the first looked-up attribute and its name attribute is
        /// not in excludedNames. A missing name attribute is looked up as string.Empty rather than
        /// null, so Contains never receives null.
        /// </summary>
        private bool HasEditableName(XElement element)
        {
            if (element.Attribute(StringTable.StringTable.Lookup(134356)) != null)
            {
                return !excludedNames.Contains(element.Attribute(StringTable.StringTable.Lookup(134806))?.Value ?? string.Empty);
            }
            return false;
        }
        /// <summary>
        /// Applies exactly the same attribute and exclusion test as HasEditableName.
        /// </summary>
        private bool HasEditableName2(XElement element)
        {
            if (element.Attribute(StringTable.StringTable.Lookup(134356)) != null)
            {
                return !excludedNames.Contains(element.Attribute(StringTable.StringTable.Lookup(134806))?.Value ?? string.Empty);
            }
            return false;
        }
        /// <summary>
        /// Same ordinal, case-sensitive match as MatchesComponentType, with the same need for a
        /// non-null selectedDesigner.
        /// </summary>
        private bool MatchesComponentTypeInfo(DynamicComponentInfo info)
        {
            return string.Equals(info.名称, selectedDesigner.ComponentType, StringComparison.Ordinal);
        }
        /// <summary>
        /// Support is decided purely by HasControlElement on the control's name;
        /// IsSupportedDesigner makes the identical call.
        /// </summary>
        private bool IsSupportedControl(CreatedDesignerControl control)
        {
            return HasControlElement(control.Name);
        }
        /// <summary>
        /// Stopping the timer first makes each Start produce a single tick. The panel is updated
        /// before RaiseAllWindows runs.
        /// </summary>
        private void OnLayoutTimerTick(object sender, EventArgs e)
        {
            layoutTimer.Stop();
            ShowSelectionInPanel();
            RaiseAllWindows();
        }
        /// <summary>
        /// Returns without doing anything unless the registry reports this control as the active
        /// designer.
        /// </summary>
        private void ScheduleRefresh()
        {
            if (!DesignerRegistry.WindowDesignerRegistry.IsActiveDesigner(this))
            {
                return;
            }
            // Hides the overlay right away so an outdated snapshot is not shown while the new
            // capture waits in the queue.
            if (overlayPicture != null)
            {
                overlayPicture.Visible = false;
            }
            // BeginInvoke returns at once. Background priority lets input and rendering work
            // queued on the dispatcher run before the capture.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DeferredRefresh));
        }
        /// <summary>
        /// Checks again for the active designer because the designer may have lost that status
        /// between ScheduleRefresh and this callback.
        /// </summary>
        private void DeferredRefresh()
        {
            if (DesignerRegistry.WindowDesignerRegistry.IsActiveDesigner(this))
            {
                CaptureSnapshotOverlay();
            }
        }
        /// <summary>
        /// Locking is tracked by name in lockedControlNames, so membership depends only on the
        /// control's Name.
        /// </summary>
        private bool IsLockedControl(CreatedDesignerControl control)
        {
            return lockedControlNames.Contains(control.Name);
        }
        private bool IsSupportedDesigner(CreatedDesignerControl control)
        {
            return HasControlElement(control.Name);
        }
        /// <summary>
        /// Takes pendingSelectionName and clears it, so a later tick with no new request finds null
        /// and shows nothing.
        /// </summary>
        private void OnSelectionTimerTick(object sender, EventArgs e)
        {
            selectionTimer.Stop();
            string requestedName = pendingSelectionName;
            pendingSelectionName = null;
            // This is the name the panel should currently show. It is designedWindowName when the
            // window itself is selected or nothing is selected.
            string currentName = (isWindowSelected || selectedDesigner == null) ? designedWindowName : selectedDesigner.Name;
            // Suppose "button1" was queued but the window was selected before the tick.
            // currentName is then designedWindowName, the strings differ, and the panel is not
            // updated. A null or empty request is also skipped.
            if (!string.IsNullOrEmpty(requestedName) && string.Equals(requestedName, currentName, StringComparison.Ordinal))
            {
                ShowSelectedObjectInPanel(requestedName);
            }
        }

        #region 内部类和接口

        /// <summary>
        /// Pairs a flag with a numeric position for one grid track.
        /// </summary>
        private sealed class GridTrack
        {
            public bool isActive;
            public double Value;
        }

        /// <summary>
        /// Four distances, one for each side, stored as doubles.
        /// </summary>
        private sealed class Margins
        {
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;
        }

        /// <summary>
        /// A native window handle with its integer position and size.
        /// </summary>
        private sealed class NativeWindowInfo
        {
            public IntPtr Handle;
            public int X2;
            public int Y;
            public int Width;
            public int Height;
        }

        /// <summary>
        /// One shared Instance provides methods whose signatures match the static delegate fields
        /// below, so each field can hold a method of this single object.
        /// </summary>
        [Serializable]
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Instance = new DelegateCache();
            public static System.Windows.Forms.PreviewKeyDownEventHandler PreviewKeyDownHandler;
            public static Func<CreatedDesignerControl, string> ControlNameSelector;
            public static Func<IGrouping<string, CreatedDesignerControl>, CreatedDesignerControl> GroupFirstSelector;
            public static Func<XElement, bool> ElementFilter;
            public static Func<XElement, XElement> ElementCloner;
            public static Func<DesignerClipboardCustomData, XElement> ClipboardElementFactory;
            public static Func<XElement, bool> ElementRootFilter;
            public static Func<CreatedDesignerControl, bool> ControlNonNullFilter;
            public static Func<CreatedDesignerControl, string> ControlKeySelector;
            public static Func<KeyValuePair<IntPtr, CreatedDesignerControl>, IntPtr> HandleKeySelector;
            public static Func<StructureHistoryChange, bool> StructureChangeFilter;
            public static Func<StructureHistoryChange, bool> StructureEntryFilter;
            public static Func<KeyValuePair<IntPtr, CreatedDesignerControl>, IntPtr> PairHandleSelector;
            public static Func<ControlRectHistoryChange, bool> RectChangeFilter;
            public static Func<CreatedDesignerControl, string> ControlDesignerNameSelector;
            public static Func<RECT, IEnumerable<int>> HorizontalSnapSelector;
            public static Func<RECT, IEnumerable<int>> VerticalSnapSelector;
            public static Func<System.Windows.Forms.Panel, bool> PanelVisibleFilter;
            public static Func<System.Windows.Forms.Panel, KeyValuePair<System.Windows.Forms.Panel, System.Drawing.Rectangle>> PanelBoundsSelector;
            public static Func<XElement, string> ElementNameSelector;
            public static Func<string, bool> NameNonEmptyFilter;
            public static Func<KeyValuePair<IntPtr, CreatedDesignerControl>, IntPtr> PairKeySelector;
            public static Func<XElement, string> ElementNameValueSelector;
            public static Func<string, bool> NameValidityFilter;
            public static Func<KeyValuePair<IntPtr, CreatedDesignerControl>, IntPtr> PairHandleLookup;
            public static Func<HostPipeClient.WindowDescriptor, bool> HistoryItemFilter;
            public static Func<HostPipeClient.WindowDescriptor, bool> HistoryEntryFilter;
            public static Func<CreatedDesignerControl, string> ControlLabelSelector;
            public static Func<IGrouping<string, CreatedDesignerControl>, CreatedDesignerControl> GroupPrimarySelector;
            public static Func<double, double> GridRounder;
            public static Func<CreatedDesignerControl, PropertyPanelControl.MultiSelectionObject> MultiSelectionFactory;

            /// <summary>
            /// In Windows Forms, setting IsInputKey lets the control receive arrow keys in KeyDown
            /// instead of losing them to focus navigation. All other keys are left unchanged.
            /// </summary>
            internal void OnPreviewKeyDownArrows(object sender, System.Windows.Forms.PreviewKeyDownEventArgs args)
            {
                if (args.KeyCode == System.Windows.Forms.Keys.Left || args.KeyCode == System.Windows.Forms.Keys.Right || args.KeyCode == System.Windows.Forms.Keys.Up || args.KeyCode == System.Windows.Forms.Keys.Down)
                {
                    args.IsInputKey = true;
                }
            }
            internal string GetControlName(CreatedDesignerControl item)
            {
                return item.Name;
            }
            internal CreatedDesignerControl GetGroupFirstControl(IGrouping<string, CreatedDesignerControl> group)
            {
                return group.First();
            }
            internal bool IsNonNullElement(XElement element)
            {
                return element != null;
            }
            internal XElement CloneElement(XElement element)
            {
                return new XElement(element);
            }
            /// <summary>
            /// Builds an element holding object-name and property-name attributes, with Data as
            /// Base64 text. Null Data is encoded like an empty array, so it never throws.
            /// </summary>
            internal XElement CreateClipboardElement(DesignerClipboardCustomData item)
            {
                return new XElement(StringTable.StringTable.Lookup(138602),
                    new XAttribute(StringTable.StringTable.Lookup(138622), item.ObjectName),
                    new XAttribute(StringTable.StringTable.Lookup(43352), item.PropertyName),
                    Convert.ToBase64String(item.Data ?? new byte[0]));
            }
            /// <summary>
            /// Compares only LocalName with an ordinal test, so any namespace on the element is
            /// ignored.
            /// </summary>
            internal bool IsNotRootElement(XElement element)
            {
                return !string.Equals(element.Name.LocalName, StringTable.StringTable.Lookup(138560), StringComparison.Ordinal);
            }
            internal bool IsNonNullControl(CreatedDesignerControl item)
            {
                return item != null;
            }
            internal string GetComponentName(CreatedDesignerControl item)
            {
                return item.Name;
            }
            internal IntPtr GetHandleKey(KeyValuePair<IntPtr, CreatedDesignerControl> pair)
            {
                return pair.Key;
            }
            internal bool IsNonNullStructureChange(StructureHistoryChange item)
            {
                return item != null;
            }
            internal bool IsNonNullStructureEntry(StructureHistoryChange item)
            {
                return item != null;
            }
            internal IntPtr GetHandleOfPair(KeyValuePair<IntPtr, CreatedDesignerControl> pair)
            {
                return pair.Key;
            }
            internal bool IsNonNullRectChange(ControlRectHistoryChange item)
            {
                return item != null;
            }
            internal string GetDesignerName(CreatedDesignerControl item)
            {
                return item.Name;
            }
            /// <summary>
            /// Returns left, midpoint and right. Integer division truncates, so Left 10 and Right
            /// 25 give 10, 17 and 25.
            /// </summary>
            internal IEnumerable<int> GetHorizontalSnapPoints(RECT target)
            {
                return new int[] { target.Left, (target.Left + target.Right) / 2, target.Right };
            }
            /// <summary>
            /// Same three-point pattern vertically: top, truncated midpoint and bottom.
            /// </summary>
            internal IEnumerable<int> GetVerticalSnapPoints(RECT target)
            {
                return new int[] { target.Top, (target.Top + target.Bottom) / 2, target.Bottom };
            }
            /// <summary>
            /// A panel counts only when it is both visible and already has a native handle.
            /// </summary>
            internal bool IsPanelReady(System.Windows.Forms.Panel item)
            {
                return item.Visible && item.IsHandleCreated;
            }
            /// <summary>
            /// Maps the panel's client rectangle to screen coordinates and keys the result by the
            /// panel itself.
            /// </summary>
            internal KeyValuePair<System.Windows.Forms.Panel, System.Drawing.Rectangle> GetPanelScreenBounds(System.Windows.Forms.Panel item)
            {
                return new KeyValuePair<System.Windows.Forms.Panel, System.Drawing.Rectangle>(item, item.RectangleToScreen(item.ClientRectangle));
            }
            /// <summary>
            /// Yields null when the name attribute is absent. IsNonEmptyName then rejects both null
            /// and "".
            /// </summary>
            internal string GetNameAttribute(XElement node)
            {
                return node.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
            }
            internal bool IsNonEmptyName(string name)
            {
                return !string.IsNullOrEmpty(name);
            }
            internal IntPtr GetPairHandle(KeyValuePair<IntPtr, CreatedDesignerControl> pair)
            {
                return pair.Key;
            }
            internal string ReadNameAttribute(XElement node)
            {
                return node.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
            }
            internal bool HasNonEmptyName(string name)
            {
                return !string.IsNullOrEmpty(name);
            }
            internal IntPtr GetPairHandleValue(KeyValuePair<IntPtr, CreatedDesignerControl> pair)
            {
                return pair.Key;
            }
            internal bool IsNonNullHistoryItem(HostPipeClient.WindowDescriptor item)
            {
                return item != null;
            }
            internal bool IsNonNullHistoryEntry(HostPipeClient.WindowDescriptor item)
            {
                return item != null;
            }
            internal string GetNameOfControl(CreatedDesignerControl control)
            {
                return control.Name;
            }
            internal CreatedDesignerControl GetFirstControlOfGroup(IGrouping<string, CreatedDesignerControl> group)
            {
                return group.First();
            }
            /// <summary>
            /// Rounds to the nearest multiple of 8, with ties going away from zero. For example, 12
            /// gives 1.5, then 2, then 16, while -12 gives -16 and 11 gives 8.
            /// </summary>
            internal double RoundToGrid(double value)
            {
                return Math.Round(value / 8d, MidpointRounding.AwayFromZero) * 8d;
            }
            /// <summary>
            /// Each control becomes a panel entry holding only its name and component type.
            /// </summary>
            internal PropertyPanelControl.MultiSelectionObject CreateMultiSelectionItem(CreatedDesignerControl control)
            {
                return new PropertyPanelControl.MultiSelectionObject { Name = control.Name, ObjectType = control.ComponentType };
            }
        }

        /// <summary>
        /// Holds the owning designer and a requested logical width and height for LayoutCheck.
        /// </summary>
        private sealed class LayoutContext
        {
            public WindowDesignerControl Owner;
            public float logicalWidth;
            public float logicalHeight;
        }

        private sealed class LayoutCheck
        {
            public bool result;
            public LayoutContext Context;

            /// <summary>
            /// Calls TrySetLogicalSize with the context's size and keeps the bool in result, so
            /// this parameterless method can run as a callback and the outcome can be read
            /// afterwards.
            /// </summary>
            internal void Evaluate()
            {
                result = Context.Owner.TrySetLogicalSize(Context.logicalWidth, Context.logicalHeight);
            }
        }

        private sealed class NameMatcher
        {
            public string targetName;

            /// <summary>
            /// Ordinal match of the name attribute against targetName. An element without the
            /// attribute yields null, which matches only when targetName is also null.
            /// </summary>
            internal bool MatchesTargetName(XElement element)
            {
                return string.Equals(element.Attribute(StringTable.StringTable.Lookup(134806))?.Value, targetName, StringComparison.Ordinal);
            }
        }

        private sealed partial class ElementIterator : IEnumerable<XElement>, System.Collections.IEnumerable, IEnumerator<XElement>, IDisposable, System.Collections.IEnumerator
        {
            private int state;
            private XElement currentElement;
            private int initialThreadId;
            private XElement container;
            public XElement containerArgument;
            private IEnumerator<XElement> childEnumerator;
            private IEnumerator<XElement> nestedEnumerator;

            /// <summary>
            /// Stores the starting state and the managed thread id of the creator; no other setup
            /// is done here.
            /// </summary>
            public ElementIterator(int state)
            {
                this.state = state;
                initialThreadId = Environment.CurrentManagedThreadId;
            }
        }

        #endregion
    }
}
