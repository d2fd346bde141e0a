using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using WinFormsPanel = System.Windows.Forms.Panel;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : UserControl
    {
        private static bool EnableSmartAlignmentByDefault;
        private static bool ShowAlignmentGuides;
        private static IntPtr hostBackgroundBrush;

        // The designed window and the WinForms panel that hosts it.
        private string designedWindowName;
        private string currentXmlFilePath;
        private XElement _currentWindowElement;
        private IntPtr hostWindowHandle;
        private WinFormsPanel hostPanel;
        private IntPtr originalWndProc;
        private WindowProcDelegate wndProcHook;
        private int remoteWidth;
        private int remoteHeight;
        private bool isSizeSynced;
        private bool isDarkTheme;

        // Controls and selection.
        private readonly Dictionary<IntPtr, WindowDesignerManager.CreatedDesignerControl> controlsByHandle = new Dictionary<IntPtr, WindowDesignerManager.CreatedDesignerControl>();
        private readonly List<WindowDesignerManager.CreatedDesignerControl> selectedControls = new List<WindowDesignerManager.CreatedDesignerControl>();
        private WindowDesignerManager.CreatedDesignerControl selectedDesigner;
        private bool isWindowSelected;
        private readonly Dictionary<string, RECT> savedRectangles = new Dictionary<string, RECT>();
        private readonly Dictionary<string, int> controlPageIndexes = new Dictionary<string, int>();
        private readonly HashSet<string> lockedControlNames = new HashSet<string>();
        private readonly HashSet<string> excludedNames = new HashSet<string>();

        // Drag and resize.
        private ResizeHandle interactionState;
        private bool isDraggingControl;
        private bool isResizingControl;
        private bool isMarqueeActive;
        private bool isPlacementPending;
        private bool isResizing;
        private bool isTrackRectDrawn;
        private int modifierFlags;
        private POINT dragStartMouse;
        private RECT currentDragRect;
        private RECT dragStartRect;
        private RECT resizeStartRect;
        private RECT resizeTrackRect;
        private int dropCellColumn;
        private int dropCellRow;
        private bool gridDotsHidden;

        // Handles, guides and overlays.
        private readonly List<WinFormsPanel> resizeHandles = new List<WinFormsPanel>();
        private WinFormsPanel activeHandlePanel;
        private readonly Dictionary<string, List<WinFormsPanel>> secondaryHandlePanels = new Dictionary<string, List<WinFormsPanel>>();
        private WinFormsPanel horizontalGuidePanel;
        private WinFormsPanel verticalGuidePanel;
        private System.Windows.Forms.PictureBox overlayPicture;
        private System.Drawing.Bitmap capturedImage;
        private DateTime snapshotRefreshUtc;
        private BorderOverlay.LayeredBorderWindow dragBorderLayer;
        private BorderOverlay.LayeredBorderWindow highlightBorderLayer;

        // Pending creation and drop.
        private string pendingComponentType;
        private string pendingDropTargetName;
        private int pendingDropIndex = -1;
        private string pendingParentName;
        private int pendingInsertPageIndex = -1;
        private PlacementEdge pendingInsertEdge;
        private bool pendingPositionFromDrop;
        private POINT lastDropPoint;
        private string pendingSelectionName;
        private string pendingSelectionName2;

        private DispatcherTimer selectionTimer;
        private readonly DispatcherTimer layoutTimer;
        private readonly DispatcherTimer syncTimer;

        // Context menu, built on first use.
        private ContextMenu designerContextMenu;
        private MenuItem undoMenuItem, cutMenuItem, copyMenuItem, deleteMenuItem, pasteMenuItem, pasteSpecialMenuItem;
        private MenuItem gridLayoutMenuItem, dropdownMenuItem;
        private MenuItem alignLeftMenuItem, alignRightMenuItem, alignTopMenuItem, alignBottomMenuItem, centerHorizontalMenuItem, centerVerticalMenuItem;
        private MenuItem sameSizeMenuItem, bringToFrontMenuItem, sendToBackMenuItem, selectDesignerMenuItem, closeAllMenuItem;
        private MenuItem selectAllMenuItem, lockMenuItem, hideMenuItem, showMenuItem, renameMenuItem;
        private Separator groupSeparator;

        public WindowDesignerControl()
        {
            InitializeComponent();
            hostPanel = new WinFormsPanel { AutoScroll = true };
            hostPanel.PreviewKeyDown += DelegateCache.Instance.OnPreviewKeyDownArrows;
            designerHost.Child = hostPanel;
            hostPanel.HandleCreated += OnHostPanelHandleCreated;
            // BeginDrag captures the mouse for the panel, so the rest of a drag arrives here.
            hostPanel.MouseMove += (sender, e) => NotifyPointerMove(System.Windows.Forms.Control.MousePosition.X, System.Windows.Forms.Control.MousePosition.Y);
            hostPanel.MouseUp += (sender, e) =>
            {
                CompleteInteraction();
                EndDragCapture();
            };
            layoutTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
            layoutTimer.Tick += OnLayoutTimerTick;
            syncTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
            syncTimer.Tick += OnSyncTimerTick;
        }

        // The host window's class background follows the VS theme: dark unless all three channels
        // of its background exceed 200.
        private void OnHostPanelHandleCreated(object sender, EventArgs e)
        {
            uint themeColor = GlobalConfig.GetVsThemeBackgroundColor();
            isDarkTheme = (themeColor & 0xFF) <= 200 || ((themeColor >> 8) & 0xFF) <= 200 || ((themeColor >> 16) & 0xFF) <= 200;
            ApplyHostBackgroundBrush();
        }

        private static string GetDesignerAttribute(XElement element, string attributeName) => element?.Attribute(attributeName)?.Value;

        private static string GetElementName(XElement element) => element.GetNameOrIndex();

        // A grid container carries both track lists.
        private static bool IsGridContainer(XElement element) => PropertyPanelControl.HasLayoutAttributes(element);

        // The nearest named ancestor, or the root: page elements in between are skipped.
        private static XElement GetLayoutParent(XElement root, XElement element)
        {
            for (XElement parent = element?.Parent; parent != null; parent = parent.Parent)
            {
                if (ReferenceEquals(parent, root) || GetElementName(parent) != null)
                    return parent;
            }
            return null;
        }

        // A grid child's attachments, as the property panel edits them: its cell, the two
        // alignments and the margin.
        private static void RemoveGridAttributes(XElement element)
        {
            foreach (int id in new[] { 134356, 134604, 134702, 134766 })
                element?.Attribute(StringTable.StringTable.Lookup(id))?.Remove();
        }

        // Gives a grid child the attachments it lacks, with the panel's defaults; the ones it has
        // are kept, since the callers shift its cell next.
        private static void ResetDesignerAttachments(XElement element) => PropertyPanelControl.ApplyExtendedDefaults(element);

        // Track lists are sizes joined as the property panel writes them (PropertyPanelControl.
        // TryNormalizeNumberList), each a number with or without the suffix the panel allows.
        private static bool TryParseGridTracks(string text, out List<GridTrack> tracks)
        {
            tracks = new List<GridTrack>();
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string suffix = StringTable.StringTable.Lookup(134896);
            foreach (string part in text.Split(new[] { StringTable.StringTable.Lookup(2296) }, StringSplitOptions.None))
            {
                string item = part.Trim();
                if (item.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    item = item.Substring(0, item.Length - suffix.Length);
                if (!double.TryParse(item.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double size))
                    return false;
                tracks.Add(new GridTrack { Value = size, isActive = true });
            }
            return true;
        }

        // Reads exactly count integers joined by the list separator; anything else gives the defaults and false.
        private static bool TryParseIntList(string text, int count, int[] defaults, out int[] values)
        {
            values = (int[])defaults.Clone();
            string[] parts = text?.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
            if (parts == null || parts.Length != count)
                return false;
            int[] parsed = new int[count];
            for (int i = 0; i < count; i++)
            {
                if (!int.TryParse(parts[i].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed[i]))
                    return false;
            }
            values = parsed;
            return true;
        }

        // Marks the span, clipped to the grid, as taken.
        private static void MarkOccupied(bool[,] occupied, int row, int column, int rowSpan, int columnSpan)
        {
            for (int r = Math.Max(0, row); r < Math.Min(occupied.GetLength(0), row + rowSpan); r++)
                for (int c = Math.Max(0, column); c < Math.Min(occupied.GetLength(1), column + columnSpan); c++)
                    occupied[r, c] = true;
        }

        // Host event 105: the user switched a multi-page control's page.
        internal void SelectTab(string controlName, int pageIndex) => SetSelectedPage(controlName, pageIndex);

        // Host event 106: the window itself was clicked.
        internal void ActivateDialog() => SelectWindow(true);

        // Host event 104: pointer input on the designed window; modifiers is the message's wParam.
        internal void HandlePointerEvent(int action, string controlName, int x, int y, int modifiers)
        {
            modifierFlags = modifiers;
            // The host reports client coordinates of the designed window; the designer works in
            // screen coordinates.
            POINT point = new POINT { X = x, Y = y };
            if (hostWindowHandle == IntPtr.Zero || !ClientToScreen(hostWindowHandle, ref point))
                return;
            switch (action)
            {
                case 1:
                    if (DesignerRegistry.WindowDesignerRegistry.HasPendingComponent())
                    {
                        lastDropPoint = point;
                        HandleDrop(point);
                    }
                    else
                    {
                        BeginDrag(point);
                    }
                    break;
                case 2:
                    NotifyPointerMove(point.X, point.Y);
                    break;
                case 3:
                    CompleteInteraction();
                    break;
                case 4:
                    ShowContextMenuAt(point);
                    break;
                case 5:
                    // The host also loses the capture when a drag here takes it over.
                    if (GetCapture() != hostPanel.Handle)
                        ResetInteractionState();
                    break;
                case 6:
                case 7:
                    // The wheel delta is the high word of wParam.
                    ScrollByWheel((short)(modifiers >> 16), action == 7);
                    break;
                case 8:
                    OpenControlDesigner(controlName);
                    break;
            }
        }

        // Keeps the panel's scroll extent at the embedded window's size plus its 10-pixel offset.
        private void UpdateCanvasSize()
        {
            if (hostPanel == null || hostPanel.IsDisposed || hostWindowHandle == IntPtr.Zero || !GetWindowRect(hostWindowHandle, out RECT rect))
                return;
            int margin = ScaleToDevice(20);
            hostPanel.AutoScrollMinSize = new System.Drawing.Size(rect.Right - rect.Left + margin, rect.Bottom - rect.Top + margin);
        }
    }
}
