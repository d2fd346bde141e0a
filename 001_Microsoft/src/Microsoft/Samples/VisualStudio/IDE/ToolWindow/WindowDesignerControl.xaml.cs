/*
 * Hosts a target window inside the WinForms panel hostPanel and keeps the designer's resize
 * handles lined up with it. Scrolling, resizing and layout refresh follow the target window's
 * screen rectangle when isWindowSelected is set, and refresh every selection handle otherwise. The
 * context menu is built once, and UpdateMenuState enables its items from the selection count, the
 * clipboard and the undo state. Elements of the loaded window's XML are found by name, and named
 * children can be auto-arranged into free grid cells. RefreshEmbeddedLayout and TrySetLogicalSize
 * move themselves onto the Dispatcher thread when called from another thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Clipboard = System.Windows.Forms.Clipboard;
using FrameworkElement = System.Windows.FrameworkElement;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using UIElement = System.Windows.UIElement;
using WinForms = System.Windows.Forms;
using RadioButton = System.Windows.Controls.RadioButton;
using UserControl = System.Windows.Controls.UserControl;
using Image = System.Windows.Controls.Image;
using Grid = System.Windows.Controls.Grid;
using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
using RowDefinition = System.Windows.Controls.RowDefinition;
using Separator = System.Windows.Controls.Separator;
using MenuItem = System.Windows.Controls.MenuItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using IDataObject = System.Windows.IDataObject;
using Point = System.Drawing.Point;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl
    {
        /// <summary>
        /// Turns a wheel delta into a clamped scroll offset. Example: delta 240, three scroll
        /// lines, scale 1.0 gives lineStep max(12, 16) = 16, step 48 and notches 2, so a vertical
        /// scroll moves 96 pixels toward the top. Window positions change with the scroll, so the
        /// windows are restacked and the handles resynced afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScrollByWheel(int delta, bool horizontal)
        {
            if (hostPanel == null || hostPanel.IsDisposed || delta == 0)
            {
                return;
            }
            // Integer division truncates, so a partial delta such as 60 gives 0 notches. It is
            // then forced to one notch in the delta's sign, so small wheel steps still scroll.
            int notches = delta / 120;
            if (notches == 0)
            {
                notches = delta > 0 ? 1 : -1;
            }
            // A setting of zero or below falls back to 3 lines.
            int lines = WinForms.SystemInformation.MouseWheelScrollLines;
            if (lines <= 0)
            {
                lines = 3;
            }
            // The floor of 12 applies at small scales. At scale 0.5, 16 * 0.5 = 8, so 12 is used
            // instead.
            int lineStep = Math.Max(12, (int)Math.Round(16d * GetDesignerRenderDpiScale(), MidpointRounding.AwayFromZero));
            int step = Math.Max(lineStep, lineStep * lines);
            // AutoScrollPosition reads back as negative offsets but is assigned as positive ones.
            // Negating here puts x and y in the same form as the value written back below.
            Point position = hostPanel.AutoScrollPosition;
            int x = -position.X;
            int y = -position.Y;
            // The scrollable extent beyond the client area. It is 0 when the content fits, which
            // pins the offset at 0.
            int maxX = Math.Max(0, hostPanel.DisplayRectangle.Width - hostPanel.ClientSize.Width);
            int maxY = Math.Max(0, hostPanel.DisplayRectangle.Height - hostPanel.ClientSize.Height);
            if (horizontal)
            {
                x = Math.Max(0, Math.Min(maxX, x + notches * step));
            }
            else
            {
                // A positive delta lowers y, so the view moves toward the top. The horizontal
                // branch adds instead, so a positive delta moves right.
                y = Math.Max(0, Math.Min(maxY, y - notches * step));
            }
            hostPanel.AutoScrollPosition = new Point(x, y);
            RestackWindows();
            SyncTargetBounds();
        }

        /// <summary>
        /// After a scroll, only the resize handles move in isWindowSelected mode. If the handle is
        /// invalid or GetWindowRect fails, they keep their old place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SyncTargetBounds()
        {
            // In isWindowSelected mode the handles follow the target window's screen rectangle.
            // Otherwise the selection redraw positions them.
            if (isWindowSelected)
            {
                WindowDesignerControl.RECT bounds;
                if (hostWindowHandle != IntPtr.Zero && IsWindow(hostWindowHandle) && GetWindowRect(hostWindowHandle, out bounds))
                {
                    LayoutResizeHandles(bounds);
                }
                return;
            }
            RefreshAllHandles();
        }

        /// <summary>
        /// BeginInvoke queues the call without waiting, so a caller on another thread returns at
        /// once. Nothing happens outside isWindowSelected mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RefreshEmbeddedLayout()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshEmbeddedLayout));
                return;
            }
            if (!isWindowSelected)
            {
                return;
            }
            // Handles are hidden before the handle check. If the target window is gone they stay
            // hidden, and the method returns.
            HideResizeHandles();
            if (hostWindowHandle == IntPtr.Zero || !IsWindow(hostWindowHandle))
            {
                return;
            }
            UpdateCanvasSize();
            RestackWindows();
            if (hostPanel != null && !hostPanel.IsDisposed)
            {
                // Invalidate(true) also marks child controls. Update paints them right away, so
                // the window is drawn at its new place before the handles are laid out.
                hostPanel.Invalidate(true);
                hostPanel.Update();
            }
            WindowDesignerControl.RECT bounds;
            if (GetWindowRect(hostWindowHandle, out bounds))
            {
                LayoutResizeHandles(bounds);
            }
        }

        /// <summary>
        /// Only re-lays the handles around the target window. Unlike SyncTargetBounds, it does
        /// nothing at all outside isWindowSelected mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyTargetBounds()
        {
            if (!isWindowSelected || hostWindowHandle == IntPtr.Zero || !IsWindow(hostWindowHandle))
            {
                return;
            }
            WindowDesignerControl.RECT bounds;
            if (GetWindowRect(hostWindowHandle, out bounds))
            {
                LayoutResizeHandles(bounds);
            }
        }

        /// <summary>
        /// Resizes the target window to a logical size times the DPI scale and keeps its top-left
        /// corner. Example: 300 x 200 at scale 1.5 becomes 450 x 300, and 0.2 x 0.2 at scale 1.0
        /// rounds to 0 and is clamped to 1 x 1. Returns false for a missing panel, an invalid
        /// handle, a non-positive size, or a failed GetWindowRect or MoveWindow.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TrySetLogicalSize(float width, float height){
            WindowDesignerControl.LayoutContext context = new WindowDesignerControl.LayoutContext();
            context.Owner = this;
            context.logicalWidth = width;
            context.logicalHeight = height;
            WindowDesignerControl.RECT bounds;
            Point origin;
            double scale;
            int pixelWidth;
            int pixelHeight;
            if (!Dispatcher.CheckAccess())
            {
                WindowDesignerControl.LayoutCheck state = new WindowDesignerControl.LayoutCheck();
                state.Context = context;
                state.result = false;
                // Invoke blocks until state.Evaluate has run on the Dispatcher thread, so
                // state.result is read only after it is set there.
                Dispatcher.Invoke(new Action(state.Evaluate));
                return state.result;
            }
            if (hostPanel == null || hostPanel.IsDisposed || hostWindowHandle == IntPtr.Zero || !IsWindow(hostWindowHandle) || context.logicalWidth <= 0f || context.logicalHeight <= 0f || !GetWindowRect(hostWindowHandle, out bounds))
            {
                return false;
            }
            // GetWindowRect returns screen coordinates. The top-left is converted to hostPanel
            // client coordinates so the window keeps its position and only its size changes.
            origin = hostPanel.PointToClient(new Point(bounds.Left, bounds.Top));
            scale = GetDesignerRenderDpiScale();
            pixelWidth = Math.Max(1, (int)Math.Round(context.logicalWidth * scale, MidpointRounding.AwayFromZero));
            pixelHeight = Math.Max(1, (int)Math.Round(context.logicalHeight * scale, MidpointRounding.AwayFromZero));
            // Handles are hidden before the move, and RefreshEmbeddedLayout lays them out again
            // afterwards.
            if (isWindowSelected)
            {
                HideResizeHandles();
            }
            // If MoveWindow fails, the handles stay hidden and no refresh or rescheduling takes
            // place.
            if (!MoveWindow(hostWindowHandle, origin.X, origin.Y, pixelWidth, pixelHeight, true))
            {
                return false;
            }
            // After a successful move, the state is refreshed from the manager, the handles are
            // re-laid at the new rectangle, and a further refresh is scheduled.
            RefreshOpenWindowFromManager(false, false);
            RefreshEmbeddedLayout();
            ScheduleRefresh();
            return true;
        }

        /// <summary>
        /// Fills the menu fields once, and UpdateMenuState later enables or hides them. The style
        /// and separators are styled only when their resources are found. groupSeparator,
        /// selectDesignerMenuItem and closeAllMenuItem are created but not attached here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildContextMenu()
        {
            designerContextMenu = new ContextMenu();
            if (TryFindResource(StringTable.StringTable.Lookup(137980)) is Style ctxMenuStyle)
            {
                designerContextMenu.Style = ctxMenuStyle;
            }

            undoMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138032), InputGestureText = StringTable.StringTable.Lookup(138040) };
            undoMenuItem.Click += OnUndoClick;
            designerContextMenu.Items.Add(undoMenuItem);

            cutMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(132288), InputGestureText = StringTable.StringTable.Lookup(138056) };
            cutMenuItem.Click += OnRefreshClick;
            designerContextMenu.Items.Add(cutMenuItem);

            copyMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(1594), InputGestureText = StringTable.StringTable.Lookup(138066) };
            copyMenuItem.Click += OnCopyClick;
            designerContextMenu.Items.Add(copyMenuItem);

            deleteMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(132272), InputGestureText = StringTable.StringTable.Lookup(138082) };
            deleteMenuItem.Click += OnCutClick;
            designerContextMenu.Items.Add(deleteMenuItem);

            pasteMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(132280), InputGestureText = StringTable.StringTable.Lookup(138098) };
            pasteMenuItem.Click += OnPasteClick;
            designerContextMenu.Items.Add(pasteMenuItem);

            designerContextMenu.Items.Add(CreateSeparator());

            gridLayoutMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138114) };
            gridLayoutMenuItem.Click += OnToggleGridLayoutClick;
            designerContextMenu.Items.Add(gridLayoutMenuItem);

            // pasteSpecialMenuItem is not added at top level. It goes into the dropdownMenuItem
            // submenu below.
            pasteSpecialMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138128) };
            pasteSpecialMenuItem.Click += OnSwapControlsClick;

            dropdownMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138160) };
            // A disabled item that heads the submenu and cannot be clicked.
            var headerItem = new MenuItem { Header = StringTable.StringTable.Lookup(138174), IsEnabled = false };
            dropdownMenuItem.SubmenuOpened += OnDropdownOpened;
            dropdownMenuItem.Items.Add(headerItem);
            dropdownMenuItem.Items.Add(CreateSeparator());
            dropdownMenuItem.Items.Add(pasteSpecialMenuItem);
            dropdownMenuItem.Items.Add(CreateSeparator());

            alignLeftMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138204) };
            alignLeftMenuItem.Click += OnAlignLeftClick;
            dropdownMenuItem.Items.Add(alignLeftMenuItem);

            alignRightMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138214) };
            alignRightMenuItem.Click += OnAlignRightClick;
            dropdownMenuItem.Items.Add(alignRightMenuItem);

            alignTopMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138224) };
            alignTopMenuItem.Click += OnAlignTopClick;
            dropdownMenuItem.Items.Add(alignTopMenuItem);

            alignBottomMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138234) };
            alignBottomMenuItem.Click += OnAlignBottomClick;
            dropdownMenuItem.Items.Add(alignBottomMenuItem);

            centerHorizontalMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138244) };
            centerHorizontalMenuItem.Click += OnAlignCenterHorizontalClick;
            dropdownMenuItem.Items.Add(centerHorizontalMenuItem);

            centerVerticalMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138252) };
            centerVerticalMenuItem.Click += OnAlignCenterVerticalClick;
            dropdownMenuItem.Items.Add(centerVerticalMenuItem);

            sameSizeMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138260) };
            sameSizeMenuItem.Click += OnDistributeHorizontalClick;
            dropdownMenuItem.Items.Add(sameSizeMenuItem);
            dropdownMenuItem.Items.Add(CreateSeparator());

            bringToFrontMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138270) };
            bringToFrontMenuItem.Click += OnDistributeVerticalClick;
            dropdownMenuItem.Items.Add(bringToFrontMenuItem);

            sendToBackMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138282) };
            sendToBackMenuItem.Click += OnMatchSizeClick;
            dropdownMenuItem.Items.Add(sendToBackMenuItem);

            // These three are kept aside. UpdateSelectionSubmenu appends them to the submenu only
            // while more than one control is selected.
            groupSeparator = CreateSeparator();

            selectDesignerMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138294) };
            selectDesignerMenuItem.Click += OnShowGridClick;

            closeAllMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138310) };
            closeAllMenuItem.Click += OnHideGridClick;

            designerContextMenu.Items.Add(dropdownMenuItem);

            selectAllMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138326) };
            selectAllMenuItem.Click += OnBringToFrontClick;
            designerContextMenu.Items.Add(selectAllMenuItem);

            lockMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138338) };
            lockMenuItem.Click += OnSendToBackClick;
            designerContextMenu.Items.Add(lockMenuItem);

            hideMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138350) };
            hideMenuItem.Click += OnLockClick;
            designerContextMenu.Items.Add(hideMenuItem);

            showMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138358) };
            showMenuItem.Click += OnUnlockClick;
            designerContextMenu.Items.Add(showMenuItem);

            renameMenuItem = new MenuItem { Header = StringTable.StringTable.Lookup(138370) };
            renameMenuItem.Click += OnShowPropertiesClick;
            designerContextMenu.Items.Add(renameMenuItem);

            // Opened fires each time the menu is shown, so the handler runs on every opening, not
            // once.
            designerContextMenu.Opened += OnContextMenuOpened;
        }

        /// <summary>
        /// Returns a new instance on each call. A WPF element can have only one parent, so one
        /// separator cannot be shared between menus.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Separator CreateSeparator()
        {
            Separator separator = new Separator();
            if (TryFindResource(StringTable.StringTable.Lookup(138378)) is Style style)
            {
                separator.Style = style;
            }
            return separator;
        }

        /// <summary>
        /// Each item is null-checked, so this can run before BuildContextMenu has filled the
        /// fields. Selection actions need one control, and alignment and sizing need at least two.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateMenuState()
        {
            // In isWindowSelected mode everything selection-based is disabled, whatever
            // selectedControls holds.
            bool hasSelection = selectedControls.Count > 0 && !isWindowSelected;
            if (undoMenuItem != null)
            {
                undoMenuItem.IsEnabled = WindowDesignerManager.Instance.HasUndo(designedWindowName);
            }
            if (cutMenuItem != null)
            {
                cutMenuItem.IsEnabled = hasSelection;
            }
            if (copyMenuItem != null)
            {
                copyMenuItem.IsEnabled = hasSelection;
            }
            if (deleteMenuItem != null)
            {
                deleteMenuItem.IsEnabled = hasSelection;
            }
            if (pasteMenuItem != null)
            {
                // The clipboard is checked on every update, so Paste follows whatever was copied
                // since the last opening.
                pasteMenuItem.IsEnabled = Clipboard.ContainsData(StringTable.StringTable.Lookup(138434));
            }
            if (pasteSpecialMenuItem != null)
            {
                // Swap follows CanSwapTwoControls rather than the selection count alone.
                pasteSpecialMenuItem.IsEnabled = CanSwapTwoControls();
            }
            if (dropdownMenuItem != null)
            {
                dropdownMenuItem.IsEnabled = hasSelection;
            }
            bool hasMultiple = selectedControls.Count > 1 && !isWindowSelected;
            if (alignLeftMenuItem != null)
            {
                alignLeftMenuItem.IsEnabled = hasMultiple;
            }
            if (alignRightMenuItem != null)
            {
                alignRightMenuItem.IsEnabled = hasMultiple;
            }
            if (alignTopMenuItem != null)
            {
                alignTopMenuItem.IsEnabled = hasMultiple;
            }
            if (alignBottomMenuItem != null)
            {
                alignBottomMenuItem.IsEnabled = hasMultiple;
            }
            if (centerHorizontalMenuItem != null)
            {
                centerHorizontalMenuItem.IsEnabled = hasMultiple;
            }
            if (centerVerticalMenuItem != null)
            {
                centerVerticalMenuItem.IsEnabled = hasMultiple;
            }
            if (sameSizeMenuItem != null)
            {
                sameSizeMenuItem.IsEnabled = hasMultiple;
            }
            if (bringToFrontMenuItem != null)
            {
                bringToFrontMenuItem.IsEnabled = hasSelection;
            }
            if (sendToBackMenuItem != null)
            {
                sendToBackMenuItem.IsEnabled = hasSelection;
            }
            // The submenu's group items are added or removed before the remaining top-level items
            // are set.
            UpdateSelectionSubmenu();
            if (selectAllMenuItem != null)
            {
                selectAllMenuItem.IsEnabled = hasSelection;
            }
            if (lockMenuItem != null)
            {
                lockMenuItem.IsEnabled = hasSelection;
            }
            if (hideMenuItem != null)
            {
                hideMenuItem.IsEnabled = hasSelection;
            }
            if (showMenuItem != null)
            {
                showMenuItem.IsEnabled = hasSelection;
            }
            if (gridLayoutMenuItem != null)
            {
                // The grid layout item is shown only when a component name resolves. Its header
                // then switches between two strings by whether that element has both designer
                // attributes.
                bool isVisibleRoot = TryGetComponentName(out string targetName);
                gridLayoutMenuItem.Visibility = isVisibleRoot ? Visibility.Visible : Visibility.Collapsed;
                gridLayoutMenuItem.IsEnabled = isVisibleRoot;
                if (isVisibleRoot)
                {
                    bool isBound = HasDesignerAttributes(targetName);
                    gridLayoutMenuItem.Header = isBound ? StringTable.StringTable.Lookup(138496) : StringTable.StringTable.Lookup(138114);
                }
            }
            if (renameMenuItem != null)
            {
                renameMenuItem.IsEnabled = !string.IsNullOrEmpty(designedWindowName);
            }
        }

        /// <summary>
        /// Whether groupSeparator sits in the submenu marks whether the three group items are
        /// present. They are appended in one order and removed in reverse, so the marker and the
        /// items stay in step.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSelectionSubmenu()
        {
            if (dropdownMenuItem == null || groupSeparator == null || selectDesignerMenuItem == null || closeAllMenuItem == null)
            {
                return;
            }
            bool hasMultiple = selectedControls.Count > 1 && !isWindowSelected;
            bool hasGroupItems = dropdownMenuItem.Items.Contains(groupSeparator);
            if (hasMultiple && !hasGroupItems)
            {
                dropdownMenuItem.Items.Add(groupSeparator);
                dropdownMenuItem.Items.Add(selectDesignerMenuItem);
                dropdownMenuItem.Items.Add(closeAllMenuItem);
            }
            else if (!hasMultiple & hasGroupItems)
            {
                dropdownMenuItem.Items.Remove(closeAllMenuItem);
                dropdownMenuItem.Items.Remove(selectDesignerMenuItem);
                dropdownMenuItem.Items.Remove(groupSeparator);
            }
            if (hasMultiple)
            {
                // The two group items are enabled only when TryGetCommonParentHandle finds a
                // common parent. Its out values are not used here.
                bool hasContainer = TryGetCommonParentHandle(out List<WindowDesignerManager.CreatedDesignerControl> controls, out IntPtr containerHandle);
                selectDesignerMenuItem.IsEnabled = hasContainer;
                closeAllMenuItem.IsEnabled = hasContainer;
            }
        }

        /// <summary>
        /// Resolves the name the grid layout item acts on. It is designedWindowName in
        /// isWindowSelected mode or when no designer is current. Otherwise it is the name of
        /// exactly one selected designer whose metadata qualifies.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetComponentName(out string name)
        {
            name = null;
            if (string.IsNullOrEmpty(designedWindowName))
            {
                return false;
            }
            // In isWindowSelected mode, or with no current designer, the name is designedWindowName
            // itself.
            if (isWindowSelected || selectedDesigner == null)
            {
                name = designedWindowName;
                return true;
            }
            // A selection of zero or two or more controls has no single component, so it fails
            // here.
            if (selectedControls.Count != 1)
            {
                return false;
            }
            // Takes the first metadata entry that MatchesComponentType accepts.
            WindowDesignerManager.DynamicComponentInfo info = WindowDesignerManager.Instance.GetAllComponentsMetadata().FirstOrDefault(MatchesComponentType);
            if (info == null)
            {
                return false;
            }
            // Only 组件类型 values 1, 2 and 4 pass. Any other value returns false.
            if (info.组件类型 != 1 && info.组件类型 != 2 && info.组件类型 != 4)
            {
                return false;
            }
            name = selectedDesigner.Name;
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>
        /// NameMatcher carries the target name into the predicate used on descendants. Returns null
        /// when either name is empty or the window has no loaded root.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private XElement FindElementByName(string name)
        {
            WindowDesignerControl.NameMatcher lookup = new WindowDesignerControl.NameMatcher();
            lookup.targetName = name;
            if (string.IsNullOrEmpty(designedWindowName) || string.IsNullOrEmpty(lookup.targetName))
            {
                return null;
            }
            WindowDesignerManager.WindowXmlData window = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            if (window?.RootElement == null)
            {
                return null;
            }
            // An ordinal match on designedWindowName maps to the root element instead of searching
            // descendants.
            if (string.Equals(lookup.targetName, designedWindowName, StringComparison.Ordinal))
            {
                return window.RootElement;
            }
            // Descendants are walked in document order, so the first element that matches wins
            // when names repeat.
            return window.RootElement.Descendants().FirstOrDefault(lookup.MatchesTargetName);
        }

        /// <summary>
        /// True only when the element exists and has both attributes. A null element short-circuits
        /// to false through the null-conditional check.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasDesignerAttributes(string name)
        {
            XElement element = FindElementByName(name);
            return element?.Attribute(StringTable.StringTable.Lookup(134384)) != null && element.Attribute(StringTable.StringTable.Lookup(134422)) != null;
        }

        /// <summary>
        /// Adds each of four layout attributes only when it is missing. Existing values are never
        /// overwritten, and a null element is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnsureLayoutAttributes(XElement element)
        {
            if (element == null)
            {
                return;
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134356)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134356), StringTable.StringTable.Lookup(134574));
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134604)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134604), StringTable.StringTable.Lookup(1176));
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134702)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134702), StringTable.StringTable.Lookup(1176));
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134766)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134766), StringTable.StringTable.Lookup(134788));
            }
        }

        /// <summary>
        /// Both grid-definition attributes must parse to non-empty track lists. Only their counts
        /// are used, as the row and column counts. Returns whether any child's cell attribute was
        /// rewritten.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryAutoArrange(string name)
        {
            XElement element = FindElementByName(name);
            if (element == null)
            {
                return false;
            }
            if (!TryParseGridTracks(element.Attribute(StringTable.StringTable.Lookup(134384))?.Value, out List<WindowDesignerControl.GridTrack> rows) || !TryParseGridTracks(element.Attribute(StringTable.StringTable.Lookup(134422))?.Value, out List<WindowDesignerControl.GridTrack> columns) || rows.Count == 0 || columns.Count == 0)
            {
                return false;
            }
            // Only named children that pass HasEditableName take part in the arrangement.
            return ArrangeGridCells(element, GetNamedElements(element).Where(HasEditableName).ToList(), rows.Count, columns.Count);
        }

        /// <summary>
        /// Works in two passes. The first marks the cells held by children with an explicit,
        /// in-range position. The second places every other child in the first free cell, row by
        /// row, as a 1 x 1 cell. Example: in a 2 x 2 grid, with A at row 0, column 1 and B and C at
        /// the default, B gets 0,0 and C gets 1,0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ArrangeGridCells(XElement container, List<XElement> children, int rowCount, int columnCount)
        {
            if (container == null || children == null || children.Count == 0 || rowCount <= 0 || columnCount <= 0)
            {
                return false;
            }
            bool[,] occupied = new bool[rowCount, columnCount];
            List<Tuple<XElement, int[]>> unplaced = new List<Tuple<XElement, int[]>>();
            foreach (XElement child in children)
            {
                EnsureLayoutAttributes(child);
                // The cell holds row, column and two spans. An unparsable value falls back to the
                // default, which then counts as unplaced.
                if (!TryParseIntList(child.Attribute(StringTable.StringTable.Lookup(134356))?.Value, 4, new int[] { 0, 0, 1, 1 }, out int[] cell))
                {
                    cell = new int[] { 0, 0, 1, 1 };
                }
                // A child explicitly at row 0, column 0 with spans 1 and 1 cannot be told apart
                // from the default. It is treated as unplaced and may be moved.
                bool isDefault = cell[0] == 0 && cell[1] == 0 && cell[2] == 1 && cell[3] == 1;
                bool isInRange = cell[0] >= 0 && cell[0] < rowCount && cell[1] >= 0 && cell[1] < columnCount;
                if (isDefault || !isInRange)
                {
                    unplaced.Add(Tuple.Create(child, cell));
                }
                else
                {
                    // Math.Max keeps spans of zero or below at 1, so such a child still occupies
                    // its anchor cell.
                    MarkOccupied(occupied, cell[0], cell[1], Math.Max(1, cell[2]), Math.Max(1, cell[3]));
                }
            }
            bool changed = false;
            foreach (Tuple<XElement, int[]> entry in unplaced)
            {
                XElement element = entry.Item1;
                int row = -1;
                int column = -1;
                // The outer loop stops once row is set, and the inner break ends the row scan, so
                // the first free cell in row-major order wins.
                for (int r = 0; r < rowCount && row < 0; r++)
                {
                    for (int col = 0; col < columnCount; col++)
                    {
                        if (!occupied[r, col])
                        {
                            row = r;
                            column = col;
                            break;
                        }
                    }
                }
                if (row < 0)
                {
                    // When the grid is full, the remaining unplaced children keep their current
                    // attributes.
                    break;
                }
                MarkOccupied(occupied, row, column, 1, 1);
                // The written value is the row and column joined by one table string and followed
                // by another, with invariant-culture digits.
                string value = row.ToString(CultureInfo.InvariantCulture) + StringTable.StringTable.Lookup(99150) + column.ToString(CultureInfo.InvariantCulture) + StringTable.StringTable.Lookup(138510);
                // The attribute is rewritten only when the text differs, so the result reports
                // only real edits.
                if (!string.Equals(element.Attribute(StringTable.StringTable.Lookup(134356))?.Value ?? string.Empty, value, StringComparison.Ordinal))
                {
                    element.SetAttributeValue(StringTable.StringTable.Lookup(134356), value);
                    changed = true;
                }
            }
            return changed;
        }
    }
}
