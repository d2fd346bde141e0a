using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Script.Serialization;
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
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ScrollByWheel(int delta, bool horizontal)
        {
            if (designSurface == null || designSurface.IsDisposed || delta == 0)
            {
                return;
            }
            // 120 is the standard wheel delta per notch. High-resolution wheels send smaller
            // deltas that divide to 0, so any nonzero delta scrolls at least one notch in its
            // direction.
            int notches = delta / 120;
            if (notches == 0)
            {
                notches = delta > 0 ? 1 : -1;
            }
            int lines = WinForms.SystemInformation.MouseWheelScrollLines;
            // A zero or negative system setting falls back to three lines per notch.
            if (lines <= 0)
            {
                lines = 3;
            }
            // The line height scales with DPI, with a floor of 12 px. At a scale of 1.5 it is 24
            // px, so three lines move 72 px per notch; at 1.0 it is 16 px, or 48 px.
            int lineStep = Math.Max(12, (int)Math.Round(16d * GetDpiScale(), MidpointRounding.AwayFromZero));
            int step = Math.Max(lineStep, lineStep * lines);
            Point position = designSurface.AutoScrollPosition;
            // AutoScrollPosition reads back as negative offsets but is set with positive ones, so
            // the sign is flipped before clamping.
            int x = -position.X;
            int y = -position.Y;
            int maxX = Math.Max(0, designSurface.DisplayRectangle.Width - designSurface.ClientSize.Width);
            int maxY = Math.Max(0, designSurface.DisplayRectangle.Height - designSurface.ClientSize.Height);
            if (horizontal)
            {
                x = Math.Max(0, Math.Min(maxX, x + notches * step));
            }
            else
            {
                // A positive vertical delta scrolls up, so it is subtracted. Horizontal deltas are
                // added. Both are clamped to 0 through the scrollable overflow.
                y = Math.Max(0, Math.Min(maxY, y - notches * step));
            }
            designSurface.AutoScrollPosition = new Point(x, y);
            UpdateScrollState();
            // Scrolling moves the hosted window on screen, so the handles or selection must be
            // repositioned afterwards.
            SyncTargetBounds();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SyncTargetBounds()
        {
            // In useFallbackName mode the handles follow the target window's screen rectangle.
            // Otherwise the selection redraw positions them.
            if (useFallbackName)
            {
                WindowDesignerControl.RECT bounds;
                if (targetHandle != IntPtr.Zero && IsWindow(targetHandle) && GetWindowRect(targetHandle, out bounds))
                {
                    LayoutResizeHandles(bounds);
                }
                return;
            }
            RefreshSelection();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RefreshLayout()
        {
            // Off the UI thread this only queues the refresh and returns at once, so callers
            // cannot rely on it having run.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(RefreshLayout));
                return;
            }
            if (!useFallbackName)
            {
                return;
            }
            // Handles are hidden first and stay hidden if the target window no longer exists.
            HideResizeHandles();
            if (targetHandle == IntPtr.Zero || !IsWindow(targetHandle))
            {
                return;
            }
            UpdateCanvasExtent();
            UpdateScrollState();
            if (designSurface != null && !designSurface.IsDisposed)
            {
                // Invalidate(true) includes child controls. Update paints synchronously so the
                // handles are laid out over the repainted window.
                designSurface.Invalidate(true);
                designSurface.Update();
            }
            WindowDesignerControl.RECT bounds;
            if (GetWindowRect(targetHandle, out bounds))
            {
                LayoutResizeHandles(bounds);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyTargetBounds()
        {
            // Same handle placement as the end of RefreshLayout, without hiding or repainting.
            if (!useFallbackName || targetHandle == IntPtr.Zero || !IsWindow(targetHandle))
            {
                return;
            }
            WindowDesignerControl.RECT bounds;
            if (GetWindowRect(targetHandle, out bounds))
            {
                LayoutResizeHandles(bounds);
            }
        }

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
                // Off the UI thread the call blocks in Dispatcher.Invoke. The result is read from
                // the state object after it returns.
                WindowDesignerControl.InvokeState state = new WindowDesignerControl.InvokeState();
                state.Context = context;
                state.result = false;
                Dispatcher.Invoke(new Action(state.Execute));
                return state.result;
            }
            // Fails without side effects when the surface or target window is gone, a size is not
            // positive, or the window rectangle cannot be read.
            if (designSurface == null || designSurface.IsDisposed || targetHandle == IntPtr.Zero || !IsWindow(targetHandle) || context.logicalWidth <= 0f || context.logicalHeight <= 0f || !GetWindowRect(targetHandle, out bounds))
            {
                return false;
            }
            // GetWindowRect returns screen coordinates. The top-left is converted to designSurface
            // client coordinates so the window keeps its position and only its size changes.
            origin = designSurface.PointToClient(new Point(bounds.Left, bounds.Top));
            scale = GetDpiScale();
            // Logical size times DPI scale, rounded half away from zero and never below 1 px. For
            // example, 400 x 300 at scale 1.25 becomes 500 x 375.
            pixelWidth = Math.Max(1, (int)Math.Round((double)context.logicalWidth * scale, MidpointRounding.AwayFromZero));
            pixelHeight = Math.Max(1, (int)Math.Round((double)context.logicalHeight * scale, MidpointRounding.AwayFromZero));
            if (useFallbackName)
            {
                HideResizeHandles();
            }
            // When MoveWindow fails, nothing is committed or notified.
            if (!MoveWindow(targetHandle, origin.X, origin.Y, pixelWidth, pixelHeight, true))
            {
                return false;
            }
            // Bounds are committed before the layout refresh and the change notification, so both
            // see the new size.
            CommitBounds(false, false);
            RefreshLayout();
            NotifyLayoutChanged();
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildContextMenu()
        {
            contextMenu = new ContextMenu();
            // Styles are optional. If the resource is not found, the menu keeps the default WPF
            // look.
            if (TryFindResource(LookupStrings.StringTable.GetString(139234)) is Style ctxMenuStyle)
            {
                contextMenu.Style = ctxMenuStyle;
            }

            undoMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139286), InputGestureText = LookupStrings.StringTable.GetString(139294) };
            undoMenuItem.Click += OnUndoClicked;
            contextMenu.Items.Add(undoMenuItem);

            cutMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(132288), InputGestureText = LookupStrings.StringTable.GetString(139310) };
            cutMenuItem.Click += OnPrimaryActionClicked;
            contextMenu.Items.Add(cutMenuItem);

            copyMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(1602), InputGestureText = LookupStrings.StringTable.GetString(139320) };
            copyMenuItem.Click += OnLayoutDesignerDisabled;
            contextMenu.Items.Add(copyMenuItem);

            deleteMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(132272), InputGestureText = LookupStrings.StringTable.GetString(139336) };
            deleteMenuItem.Click += OnLayoutDesignerEnabled;
            contextMenu.Items.Add(deleteMenuItem);

            pasteMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(132280), InputGestureText = LookupStrings.StringTable.GetString(139352) };
            pasteMenuItem.Click += OnPrimaryCommandClicked;
            contextMenu.Items.Add(pasteMenuItem);

            contextMenu.Items.Add(CreateSeparator());

            viewCodeMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139368) };
            viewCodeMenuItem.Click += OnViewCodeClicked;
            contextMenu.Items.Add(viewCodeMenuItem);

            pasteSpecialMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139382) };
            // This item is not added to the top level. It lives only inside the submenu below.
            pasteSpecialMenuItem.Click += OnTertiaryCommandClicked;

            popupMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139414) };
            // A disabled item that only serves as a caption at the top of the submenu.
            var headerItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139428), IsEnabled = false };
            popupMenuItem.SubmenuOpened += ResizePopupContent;
            popupMenuItem.Items.Add(headerItem);
            popupMenuItem.Items.Add(CreateSeparator());
            popupMenuItem.Items.Add(pasteSpecialMenuItem);
            popupMenuItem.Items.Add(CreateSeparator());

            alignLeftMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139458) };
            alignLeftMenuItem.Click += AlignLeftEdge;
            popupMenuItem.Items.Add(alignLeftMenuItem);

            alignRightMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139468) };
            alignRightMenuItem.Click += AlignRightEdge;
            popupMenuItem.Items.Add(alignRightMenuItem);

            alignTopMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139478) };
            alignTopMenuItem.Click += AlignTopEdge;
            popupMenuItem.Items.Add(alignTopMenuItem);

            alignBottomMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139488) };
            alignBottomMenuItem.Click += AlignBottomEdge;
            popupMenuItem.Items.Add(alignBottomMenuItem);

            centerHorizontalMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139498) };
            centerHorizontalMenuItem.Click += AlignToHorizontalCenter;
            popupMenuItem.Items.Add(centerHorizontalMenuItem);

            centerVerticalMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139506) };
            centerVerticalMenuItem.Click += AlignToVerticalCenter;
            popupMenuItem.Items.Add(centerVerticalMenuItem);

            sameSizeMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139514) };
            sameSizeMenuItem.Click += DistributeHorizontally;
            popupMenuItem.Items.Add(sameSizeMenuItem);
            popupMenuItem.Items.Add(CreateSeparator());

            bringToFrontMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139524) };
            bringToFrontMenuItem.Click += DistributeVertically;
            popupMenuItem.Items.Add(bringToFrontMenuItem);

            sendToBackMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139536) };
            sendToBackMenuItem.Click += MatchSize;
            popupMenuItem.Items.Add(sendToBackMenuItem);

            // These three items are created but not added here. UpdateSelectionSubmenu adds or
            // removes them as the selection count changes.
            groupSeparator = CreateSeparator();

            selectDesignerMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139548) };
            selectDesignerMenuItem.Click += EnableSnapping;

            closeAllMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139564) };
            closeAllMenuItem.Click += DisableSnapping;

            contextMenu.Items.Add(popupMenuItem);

            selectAllMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139580) };
            selectAllMenuItem.Click += ShowGuides;
            contextMenu.Items.Add(selectAllMenuItem);

            lockMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139592) };
            lockMenuItem.Click += HideGuides;
            contextMenu.Items.Add(lockMenuItem);

            hideMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139604) };
            hideMenuItem.Click += ShowRulers;
            contextMenu.Items.Add(hideMenuItem);

            showMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139612) };
            showMenuItem.Click += HideRulers;
            contextMenu.Items.Add(showMenuItem);

            renameMenuItem = new MenuItem { Header = LookupStrings.StringTable.GetString(139624) };
            renameMenuItem.Click += ResetLayout;
            contextMenu.Items.Add(renameMenuItem);

            contextMenu.Opened += RefreshDesigner;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Separator CreateSeparator()
        {
            // A new separator is made on every call because a WPF element can have only one
            // logical parent.
            Separator separator = new Separator();
            if (TryFindResource(LookupStrings.StringTable.GetString(139632)) is Style style)
            {
                separator.Style = style;
            }
            return separator;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateMenuState()
        {
            // In useFallbackName mode everything selection-based is disabled, whatever
            // selectedControls holds.
            bool hasSelection = selectedControls.Count > 0 && !useFallbackName;
            // Every item is null-checked so this can run before BuildContextMenu has created the
            // menu.
            if (undoMenuItem != null)
            {
                undoMenuItem.IsEnabled = WindowDesignerManager.Instance.HasUndo(fallbackName);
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
                pasteMenuItem.IsEnabled = Clipboard.ContainsData(LookupStrings.StringTable.GetString(139688));
            }
            if (pasteSpecialMenuItem != null)
            {
                pasteSpecialMenuItem.IsEnabled = CanPasteSpecial();
            }
            if (popupMenuItem != null)
            {
                popupMenuItem.IsEnabled = hasSelection;
            }
            // Alignment and sizing need at least two selected controls.
            bool hasMultiple = selectedControls.Count > 1 && !useFallbackName;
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
            if (viewCodeMenuItem != null)
            {
                bool isVisibleRoot = TryGetComponentName(out string targetName);
                // The item is collapsed, not just disabled, when no component name applies.
                viewCodeMenuItem.Visibility = isVisibleRoot ? Visibility.Visible : Visibility.Collapsed;
                viewCodeMenuItem.IsEnabled = isVisibleRoot;
                if (isVisibleRoot)
                {
                    // The header switches when the element carries both attributes checked by
                    // HasDesignerAttributes.
                    bool isBound = HasDesignerAttributes(targetName);
                    viewCodeMenuItem.Header = isBound ? LookupStrings.StringTable.GetString(139750) : LookupStrings.StringTable.GetString(139368);
                }
            }
            if (renameMenuItem != null)
            {
                renameMenuItem.IsEnabled = !string.IsNullOrEmpty(fallbackName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateSelectionSubmenu()
        {
            if (popupMenuItem == null || groupSeparator == null || selectDesignerMenuItem == null || closeAllMenuItem == null)
            {
                return;
            }
            bool hasMultiple = selectedControls.Count > 1 && !useFallbackName;
            // The separator's presence marks whether all three group items are in the submenu.
            // They are added in order and removed in reverse.
            bool hasGroupItems = popupMenuItem.Items.Contains(groupSeparator);
            if (hasMultiple && !hasGroupItems)
            {
                popupMenuItem.Items.Add(groupSeparator);
                popupMenuItem.Items.Add(selectDesignerMenuItem);
                popupMenuItem.Items.Add(closeAllMenuItem);
            }
            else if (!hasMultiple & hasGroupItems)
            {
                popupMenuItem.Items.Remove(closeAllMenuItem);
                popupMenuItem.Items.Remove(selectDesignerMenuItem);
                popupMenuItem.Items.Remove(groupSeparator);
            }
            // Enabled state is refreshed only while the items are shown.
            if (hasMultiple)
            {
                bool hasContainer = TryGetSelectionContainer(out List<WindowDesignerManager.CreatedDesignerControl> controls, out IntPtr containerHandle);
                selectDesignerMenuItem.IsEnabled = hasContainer;
                closeAllMenuItem.IsEnabled = hasContainer;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetComponentName(out string name)
        {
            name = null;
            if (string.IsNullOrEmpty(fallbackName))
            {
                return false;
            }
            // In useFallbackName mode, or with no current designer, the name is fallbackName
            // itself.
            if (useFallbackName || currentDesigner == null)
            {
                name = fallbackName;
                return true;
            }
            // A component name is given only for exactly one selected control whose 组件类型 is 1, 2
            // or 4 and whose Name is not empty.
            if (selectedControls.Count != 1)
            {
                return false;
            }
            WindowDesignerManager.DynamicComponentInfo info = WindowDesignerManager.Instance.GetAllComponentsMetadata().FirstOrDefault(component => component.控件 == currentDesigner);
            if (info == null)
            {
                return false;
            }
            if (info.组件类型 != 1 && info.组件类型 != 2 && info.组件类型 != 4)
            {
                return false;
            }
            name = currentDesigner.Name;
            return !string.IsNullOrEmpty(name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private XElement FindElementByName(string name)
        {
            WindowDesignerControl.ElementLookup lookup = new WindowDesignerControl.ElementLookup();
            lookup.targetName = name;
            if (string.IsNullOrEmpty(fallbackName) || string.IsNullOrEmpty(lookup.targetName))
            {
                return null;
            }
            WindowDesignerManager.WindowXmlData window = WindowDesignerManager.Instance.GetLoadedWindow(fallbackName);
            if (window?.RootElement == null)
            {
                return null;
            }
            // An ordinal match on fallbackName maps to the root element instead of searching
            // descendants.
            if (string.Equals(lookup.targetName, fallbackName, StringComparison.Ordinal))
            {
                return window.RootElement;
            }
            // The first match in document order wins when names repeat.
            return window.RootElement.Descendants().FirstOrDefault(lookup.Matches);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasDesignerAttributes(string name)
        {
            XElement element = FindElementByName(name);
            // False when the element is not found; both attributes must be present.
            return element?.Attribute(LookupStrings.StringTable.GetString(135638)) != null && element.Attribute(LookupStrings.StringTable.GetString(135676)) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void EnsureLayoutAttributes(XElement element)
        {
            if (element == null)
            {
                return;
            }
            // Only missing attributes are added. Existing values are never overwritten.
            if (element.Attribute(LookupStrings.StringTable.GetString(135610)) == null)
            {
                element.SetAttributeValue(LookupStrings.StringTable.GetString(135610), LookupStrings.StringTable.GetString(135828));
            }
            if (element.Attribute(LookupStrings.StringTable.GetString(135858)) == null)
            {
                element.SetAttributeValue(LookupStrings.StringTable.GetString(135858), LookupStrings.StringTable.GetString(1184));
            }
            if (element.Attribute(LookupStrings.StringTable.GetString(135956)) == null)
            {
                element.SetAttributeValue(LookupStrings.StringTable.GetString(135956), LookupStrings.StringTable.GetString(1184));
            }
            if (element.Attribute(LookupStrings.StringTable.GetString(136020)) == null)
            {
                element.SetAttributeValue(LookupStrings.StringTable.GetString(136020), LookupStrings.StringTable.GetString(136042));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool TryAutoArrange(string name)
        {
            XElement element = FindElementByName(name);
            if (element == null)
            {
                return false;
            }
            // Both definition lists must parse and be non-empty. Only their counts are used for
            // placement.
            if (!TryParseGridDefinitions(element.Attribute(LookupStrings.StringTable.GetString(135638))?.Value, out List<WindowDesignerControl.GridCell> rows) || !TryParseGridDefinitions(element.Attribute(LookupStrings.StringTable.GetString(135676))?.Value, out List<WindowDesignerControl.GridCell> columns) || rows.Count == 0 || columns.Count == 0)
            {
                return false;
            }
            return ArrangeGridCells(element, GetChildElements(element).Where(IsNotExcludedElement).ToList(), rows.Count, columns.Count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ArrangeGridCells(XElement container, List<XElement> children, int rowCount, int columnCount)
        {
            if (container == null || children == null || children.Count == 0 || rowCount <= 0 || columnCount <= 0)
            {
                return false;
            }
            // The grid is filled in two passes: first every child with an explicit in-range start
            // cell reserves its span, then the rest take free cells. Placing in one pass could
            // hand a free-looking cell to a child before an explicitly placed child claims it.
            bool[,] occupied = new bool[rowCount, columnCount];
            List<Tuple<XElement, int[]>> unplaced = new List<Tuple<XElement, int[]>>();
            foreach (XElement child in children)
            {
                EnsureLayoutAttributes(child);
                // The cell is read as row, column, row span, column span. A missing or unparsable
                // value counts as 0, 0, 1, 1.
                if (!TryParseIntList(child.Attribute(LookupStrings.StringTable.GetString(135610))?.Value, 4, new int[] { 0, 0, 1, 1 }, out int[] cell))
                {
                    cell = new int[] { 0, 0, 1, 1 };
                }
                // A child still at the default 0, 0, 1, 1 is treated as unplaced and re-seated
                // like an out-of-range one. It keeps the top-left cell only if that cell is still
                // free.
                bool isDefault = cell[0] == 0 && cell[1] == 0 && cell[2] == 1 && cell[3] == 1;
                // Only the start cell is range-checked here. Spans are clamped to at least 1 when
                // marked.
                bool isInRange = cell[0] >= 0 && cell[0] < rowCount && cell[1] >= 0 && cell[1] < columnCount;
                if (isDefault || !isInRange)
                {
                    unplaced.Add(Tuple.Create(child, cell));
                }
                else
                {
                    MarkOccupied(occupied, cell[0], cell[1], Math.Max(1, cell[2]), Math.Max(1, cell[3]));
                }
            }
            bool changed = false;
            foreach (Tuple<XElement, int[]> entry in unplaced)
            {
                XElement element = entry.Item1;
                int row = -1;
                int column = -1;
                // Row-major scan for the first free cell. In a 2x2 grid with one child fixed at
                // 0,1, two default children land at 0,0 and then 1,0.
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
                // Once the grid is full, the remaining unplaced children keep their current
                // attribute unchanged.
                if (row < 0)
                {
                    break;
                }
                MarkOccupied(occupied, row, column, 1, 1);
                string value = row.ToString(CultureInfo.InvariantCulture) + LookupStrings.StringTable.GetString(99158) + column.ToString(CultureInfo.InvariantCulture) + LookupStrings.StringTable.GetString(139764);
                // The attribute is rewritten only when the text differs, so the result is true
                // only if at least one child actually moved.
                if (!string.Equals(element.Attribute(LookupStrings.StringTable.GetString(135610))?.Value ?? string.Empty, value, StringComparison.Ordinal))
                {
                    element.SetAttributeValue(LookupStrings.StringTable.GetString(135610), value);
                    changed = true;
                }
            }
            return changed;
        }
    }
}
