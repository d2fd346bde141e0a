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
        private static IntPtr defaultHandle;

        // The designed window and the WinForms panel that hosts it.
        private string fallbackName;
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
        private bool useFallbackName;
        private readonly Dictionary<string, RECT> savedRectangles = new Dictionary<string, RECT>();
        private readonly Dictionary<string, int> controlPageIndexes = new Dictionary<string, int>();
        private readonly HashSet<string> acceptedComponentNames = new HashSet<string>();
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
        private RECT dragStartWindowRect;
        private RECT resizeStartRect;
        private RECT resizeStartWindowRect;
        private RECT resizeTrackRect;
        private int actualGeometryWidth;
        private int actualGeometryHeight;

        // Handles, guides and overlays.
        private readonly List<WinFormsPanel> resizeHandles = new List<WinFormsPanel>();
        private WinFormsPanel activeHandlePanel;
        private readonly Dictionary<string, List<WinFormsPanel>> guidePanels = new Dictionary<string, List<WinFormsPanel>>();
        private WinFormsPanel horizontalGuidePanel;
        private WinFormsPanel verticalGuidePanel;
        private System.Windows.Forms.PictureBox overlayPicture;
        private System.Drawing.Bitmap capturedImage;
        private DateTime snapshotRefreshUtc;
        private BorderOverlay.LayeredBorderWindow disposableLayer;
        private BorderOverlay.LayeredBorderWindow overlayLayer;

        // Pending creation and drop.
        private string pendingWindowName;
        private string pendingDropTargetName;
        private int pendingDropIndex = -1;
        private string pendingParentName;
        private int pendingInsertIndex = -1;
        private PlacementEdge pendingCreationMode;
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
            layoutTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
            layoutTimer.Tick += OnLayoutTimerTick;
            syncTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
        }
    }
}
