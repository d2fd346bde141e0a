/*
 * Builds a two-pane Visual Studio tool window in code: the left pane holds a title, a search box
 * with a group toggle, and a tree of declarations, and the right pane holds a status line, back
 * and forward buttons, a filter check box and an embedded WinForms WebBrowser that shows an HTML
 * preview. The constructor creates every element, wires each event to a handler, and ties the
 * visuals to Visual Studio environment color keys. Search edits rebuild the tree through
 * RefreshTree. Tree selections are recorded in a navigation history list that both the toolbar
 * buttons and the browser context menu step through, and NavigateToSource opens a file in the
 * editor at a given line.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.VisualStudio;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text.Editor;
using System.Runtime.InteropServices;
using Application = System.Windows.Application;
using System.Threading;
using System.Runtime.CompilerServices;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : System.Windows.Controls.UserControl
    {
        private readonly TextBox searchBox;
        private readonly Button groupToggleButton;
        private readonly TreeView navigationTree;
        private readonly TextBlock StatusText;
        private Grid RootGrid;
        private Border OuterBorder;
        private Border LeftHeaderBorder;
        private Border RightHeaderBorder;
        private TextBlock TitleText;
        private GridSplitter PanelSplitter;
        private readonly System.Windows.Forms.Integration.WindowsFormsHost browserHost;
        private readonly System.Windows.Forms.WebBrowser browser;
        private readonly System.Windows.Forms.ContextMenuStrip BrowserContextMenu;
        private readonly System.Windows.Controls.ContextMenu treeContextMenu;
        private readonly System.Windows.Controls.MenuItem exportMenuItem;
        private readonly System.Windows.Controls.MenuItem exportDeclarationMenuItem;
        private readonly System.Windows.Controls.MenuItem exportContainingFolderMenuItem;

        private Explorer.Tree.TreeNodeViewModel selectedNode;
        private string currentPath;
        private int contextLine;
        private readonly System.Collections.ObjectModel.ObservableCollection<Parsing.ParsedDocument> documents;
        /// <summary>
        /// This collection becomes the tree's ItemsSource in the constructor, so adding or removing
        /// root nodes updates the TreeView without rebinding it.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<Explorer.Tree.TreeNodeViewModel> rootNodes;
        private readonly object syncLock;
        /// <summary>
        /// The constructor builds this with StringComparer.OrdinalIgnoreCase, so paths that differ
        /// only in letter case, such as "C:\A.cs" and "c:\a.cs", share one entry.
        /// </summary>
        private Dictionary<string, Sessions.ParseSession>
            sessionsByPath;
        /// <summary>
        /// Created with an initial count of 0, so a wait on it blocks until some caller releases it
        /// at least once.
        /// </summary>
        private SemaphoreSlim loadSignal;
        private CancellationTokenSource loadCancellation;
        private System.Threading.Tasks.Task loadTask;
        private string SelectedFilePath;
        private int jobCounter;

        /// <summary>
        /// The field is static, so every instance shares the last directory. OpenStartupDirectory
        /// reads it to decide whether to reopen a folder or ask for one.
        /// </summary>
        private static string lastDirectory;
        /// <summary>
        /// Keys use the same case-insensitive comparer as sessionsByPath.
        /// </summary>
        private Dictionary<string, Explorer.Tree.TreeNodeViewModel>
            nodesByPath;
        private string PreviewHtml;
        private string RawPreviewHtml;
        /// <summary>
        /// ClearPreview deletes the file at this path and then resets the field to null.
        /// </summary>
        private string tempFilePath;

        private bool IsPageLoaded;
        private bool emulationSet;
        private Button forwardButton;
        private Button backButton;
        private CheckBox FilterCheckBox;
        /// <summary>
        /// History rule: historyIndex is -1 only while the list is empty, and otherwise points at
        /// the current entry. Entries after the index are the forward stack.
        /// </summary>
        private readonly List<Explorer.Tree.TreeNodeViewModel> navigationHistory;
        private int historyIndex;
        /// <summary>
        /// While this is true, PushHistory ignores selections, so changes made by history
        /// navigation are not recorded as new steps.
        /// </summary>
        private bool isNavigating;

        private bool groupByName;
        private bool isBusy;
        private bool isReady;
        private List<Declarations.Declaration> lastDeclarations;
        private Parsing.ParsedDocument lastDocument;
        private string lastTitle;

        /// <summary>
        /// Win32 hook functions. SetWindowsHookEx installs lpfn for the hook type idHook, either on
        /// the single thread dwThreadId or globally. UnhookWindowsHookEx removes the hook, and
        /// CallNextHookEx hands the message on to the next hook in the chain.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(
            int idHook,
            HookProc lpfn,
            IntPtr hMod,
            uint dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        static extern IntPtr CallNextHookEx(IntPtr hhk,
        int code, IntPtr wParam, ref System.Windows.Interop.MSG lParam);

        /// <summary>
        /// Returns the native id of the calling thread, which is the form SetWindowsHookEx expects
        /// for dwThreadId.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();

        /// <summary>
        /// GetKeyState returns a short whose high bit is set, making the value negative, while the
        /// given virtual key is down.
        /// </summary>
        [DllImport("user32.dll")]
        static extern short GetKeyState(int nVirtKey);

        /// <summary>
        /// IsChild is true when hwnd is a child or deeper descendant of hWndParent.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool IsChild(IntPtr hWndParent, IntPtr hwnd);

        /// <summary>
        /// The static constructor creates this cache once, and every instance of the control shares
        /// it.
        /// </summary>
        private static readonly Dictionary<string,
        System.Windows.Media.ImageSource> iconCache;

        private static readonly Typeface labelTypeface;
        /// <summary>
        /// A delegate passed to SetWindowsHookEx has to stay referenced from managed code while the
        /// hook is installed, or the garbage collector may reclaim it while native code still calls
        /// it.
        /// </summary>
        private static HookProc hookDelegate;
        private static IntPtr hookHandle;
        private static DeclarationTreeControl activeInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeclarationTreeControl()
        {
            // The collections are created before any UI element, because the tree binds rootNodes
            // as its ItemsSource further down and would otherwise bind to null.
            this.documents = new System.Collections.ObjectModel.ObservableCollection<Parsing.ParsedDocument>();
            this.rootNodes = new System.Collections.ObjectModel.ObservableCollection<Explorer.Tree.TreeNodeViewModel>();
            this.syncLock = new object();
            this.sessionsByPath = new Dictionary<string, Sessions.ParseSession>(StringComparer.OrdinalIgnoreCase);
            this.loadSignal = new SemaphoreSlim(0);
            this.nodesByPath = new Dictionary<string, Explorer.Tree.TreeNodeViewModel>(StringComparer.OrdinalIgnoreCase);
            this.navigationHistory = new List<Explorer.Tree.TreeNodeViewModel>();
            // A value of -1 marks an empty history, so NavigateBack returns at once until
            // something is pushed.
            this.historyIndex = -1;

            System.Windows.Controls.Grid rootGrid =
            new System.Windows.Controls.Grid() { Background = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 246, 248)) };
            RootGrid = rootGrid;
            System.Windows.Controls.Border outerBorder = new
            System.Windows.Controls.Border() { Margin = new
            System.Windows.Thickness(12), Background =
            System.Windows.Media.Brushes.White, BorderBrush = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(221, 226, 232)), BorderThickness = new
            System.Windows.Thickness(1) };
            OuterBorder = outerBorder;
            System.Windows.Controls.Grid columnsGrid = new System.Windows.Controls.Grid() {
            Margin = new System.Windows.Thickness(0) };
            outerBorder.Child = columnsGrid;
            // Three columns: a fixed 246-pixel tree pane, an 8-pixel column for the splitter, and
            // a star column that takes all remaining width for the preview.
            columnsGrid.ColumnDefinitions.Add(new
            System.Windows.Controls.ColumnDefinition() { Width = new
            System.Windows.GridLength(246) });
            columnsGrid.ColumnDefinitions.Add(new
            System.Windows.Controls.ColumnDefinition() { Width = new
            System.Windows.GridLength(8) });
            columnsGrid.ColumnDefinitions.Add(new
            System.Windows.Controls.ColumnDefinition() { Width = new
            System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            // The left pane has an auto-height row for the header and a star row in which the tree
            // fills the rest.
            System.Windows.Controls.Grid leftPanel = new System.Windows.Controls.Grid();
            leftPanel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() {
            Height = System.Windows.GridLength.Auto });
            leftPanel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() {
            Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.Grid.SetColumn(leftPanel, 0);
            columnsGrid.Children.Add(leftPanel);
            System.Windows.Controls.Border leftHeader = new
            System.Windows.Controls.Border() { Background = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 249, 251)), BorderBrush = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 233, 238)), BorderThickness = new
            System.Windows.Thickness(0, 0,
            0, 1), Padding = new
            System.Windows.Thickness(2, 9,
            4, 9) };
            LeftHeaderBorder = leftHeader;
            System.Windows.Controls.Grid leftHeaderGrid = new System.Windows.Controls.Grid();
            leftHeaderGrid.ColumnDefinitions.Add(new
            System.Windows.Controls.ColumnDefinition() { Width =
            System.Windows.GridLength.Auto });
            leftHeaderGrid.ColumnDefinitions.Add(new
            System.Windows.Controls.ColumnDefinition() { Width = new
            System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.TextBlock titleText = new
            System.Windows.Controls.TextBlock() { Text =
            StringTable.StringTable.Lookup(1312),
            VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new
            System.Windows.Thickness(4, 0,
            2, 0), FontSize = 13,
            FontWeight = System.Windows.FontWeights.SemiBold, Foreground = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 47, 54)) };
            TitleText = titleText;
            System.Windows.Controls.Grid.SetColumn(titleText, 0);
            leftHeaderGrid.Children.Add(titleText);
            System.Windows.Controls.DockPanel searchPanel = new
            System.Windows.Controls.DockPanel() { LastChildFill = true,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new
            System.Windows.Thickness(0, 0,
            2, 0) };
            System.Windows.Controls.Grid.SetColumn(searchPanel, 1);
            leftHeaderGrid.Children.Add(searchPanel);
            // The toggle starts with the ungrouped icon (false), matching the groupByName field's
            // default of false.
            groupToggleButton = new System.Windows.Controls.Button() { Width = 26,
            Height = 24, Margin = new
            System.Windows.Thickness(6, 0,
            0, 0), Padding = new
            System.Windows.Thickness(0), VerticalAlignment =
            System.Windows.VerticalAlignment.Center, HorizontalAlignment =
            System.Windows.HorizontalAlignment.Right, HorizontalContentAlignment =
            System.Windows.HorizontalAlignment.Center, VerticalContentAlignment =
            System.Windows.VerticalAlignment.Center, ToolTip =
            StringTable.StringTable.Lookup(1322) };
            groupToggleButton.Content = CreateGroupToggleIcon(false);
            ApplyButtonTheme(groupToggleButton);
            groupToggleButton.Click += OnGroupToggleClicked;
            System.Windows.Controls.DockPanel.SetDock(groupToggleButton,
            System.Windows.Controls.Dock.Right);
            // The group toggle button must be added before searchBox. LastChildFill makes the last child,
            // the text box, take the space left after the right-docked button.
            searchPanel.Children.Add(groupToggleButton);
            searchBox = new System.Windows.Controls.TextBox() { Height =
            24, Padding = new System.Windows.Thickness(6, 3, 6, 3), VerticalAlignment =
            System.Windows.VerticalAlignment.Center, HorizontalAlignment =
            System.Windows.HorizontalAlignment.Stretch, MinWidth = 0,
            Margin = new System.Windows.Thickness(0,
            0, 0, 0), FontFamily = new
            System.Windows.Media.FontFamily(StringTable.StringTable.Lookup(1352)), FontSize = 13 };
            // The search box gets its unfocused colors before the focus handlers are attached, so
            // it looks right before it is first focused.
            ApplyFocusColors(false);
            searchBox.TextChanged += OnSearchTextChanged;
            searchBox.GotKeyboardFocus += OnGotKeyboardFocus;
            searchBox.LostKeyboardFocus += OnLostKeyboardFocus;
            searchPanel.Children.Add(searchBox);
            leftHeader.Child = leftHeaderGrid;
            System.Windows.Controls.Grid.SetRow(leftHeader, 0);
            leftPanel.Children.Add(leftHeader);
            // The tree shows rootNodes through the template and container style built by
            // CreateNodeTemplate and CreateItemStyle.
            navigationTree = new System.Windows.Controls.TreeView() { ItemsSource =
            rootNodes, BorderThickness = new
            System.Windows.Thickness(0), Padding = new
            System.Windows.Thickness(4, 6, 6, 6), Background =
            System.Windows.Media.Brushes.White, FontFamily = new
            System.Windows.Media.FontFamily(StringTable.StringTable.Lookup(1352)), FontSize = 13, Foreground = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(35, 39, 43)) };
            navigationTree.SelectedItemChanged += OnSelectedItemChanged;
            // PreviewMouseRightButtonDown is a tunnelling event, so OnTreeMouseDown runs before
            // the tree itself handles the right click and before the context menu opens.
            navigationTree.PreviewMouseRightButtonDown += OnTreeMouseDown;
            navigationTree.ContextMenuOpening += OnContextMenuOpening;
            navigationTree.ItemTemplate = CreateNodeTemplate();
            navigationTree.ItemContainerStyle = CreateItemStyle();
            exportDeclarationMenuItem = new System.Windows.Controls.MenuItem() { Header =
            StringTable.StringTable.Lookup(1392)
            };
            exportDeclarationMenuItem.Click += OnExportDeclarationClicked;
            exportMenuItem = new System.Windows.Controls.MenuItem() { Header =
            StringTable.StringTable.Lookup(1422)
            };
            exportMenuItem.Click += OnExportNodeClicked;
            exportContainingFolderMenuItem = new System.Windows.Controls.MenuItem() { Header =
            StringTable.StringTable.Lookup(1438)
            };
            exportContainingFolderMenuItem.Click += OnExportContainingFolderClicked;
            // The three export items appear in the order they are added. Resource references to
            // the environment brushes make the menu follow the IDE theme when it changes.
            treeContextMenu = new System.Windows.Controls.ContextMenu();
            treeContextMenu.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBackgroundBrushKey);
            treeContextMenu.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            treeContextMenu.Items.Add(exportDeclarationMenuItem);
            treeContextMenu.Items.Add(exportMenuItem);
            treeContextMenu.Items.Add(exportContainingFolderMenuItem);
            navigationTree.ContextMenu = treeContextMenu;
            System.Windows.Controls.Grid.SetRow(navigationTree, 1);
            leftPanel.Children.Add(navigationTree);
            // With HorizontalAlignment set to Stretch in its own column, the splitter resizes the
            // columns on either side of it: the 246-pixel tree column and the star preview column.
            System.Windows.Controls.GridSplitter splitter = new
            System.Windows.Controls.GridSplitter() { Width = 8, HorizontalAlignment =
            System.Windows.HorizontalAlignment.Stretch, VerticalAlignment =
            System.Windows.VerticalAlignment.Stretch, Background = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 246, 248)) };
            PanelSplitter = splitter;
            System.Windows.Controls.Grid.SetColumn(splitter, 1);
            columnsGrid.Children.Add(splitter);
            System.Windows.Controls.Grid rightPanel = new System.Windows.Controls.Grid();
            rightPanel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() {
            Height = System.Windows.GridLength.Auto });
            rightPanel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition() {
            Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.Grid.SetColumn(rightPanel, 2);
            columnsGrid.Children.Add(rightPanel);
            System.Windows.Controls.Border rightHeader = new
            System.Windows.Controls.Border() { Background = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248, 249, 251)), BorderBrush = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 233, 238)), BorderThickness = new
            System.Windows.Thickness(0, 0,
            0, 1), Padding = new
            System.Windows.Thickness(10, 9,
            10, 9) };
            RightHeaderBorder = rightHeader;
            StatusText = new System.Windows.Controls.TextBlock() { Text =
            StringTable.StringTable.Lookup(1462),
            FontSize = 13, FontWeight =
            System.Windows.FontWeights.SemiBold, Foreground = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 47, 54)), TextTrimming =
            System.Windows.TextTrimming.CharacterEllipsis, VerticalAlignment =
            System.Windows.VerticalAlignment.Center };
            // The DockPanel stacks right-docked children inward from the right edge in the order
            // they are added. The back button therefore sits rightmost, forward to its left, then
            // the check box, and StatusText, added last, fills what is left.
            System.Windows.Controls.DockPanel statusPanel = new System.Windows.Controls.DockPanel() {
            LastChildFill = true };
            // The back and forward buttons start dimmed to 0.45 opacity and ignore clicks because
            // IsHitTestVisible is false, which fits an empty history.
            backButton = new System.Windows.Controls.Button() { Width = 26,
            Height = 24, Margin = new
            System.Windows.Thickness(2, 0,
            0, 0), Padding = new
            System.Windows.Thickness(0), VerticalAlignment =
            System.Windows.VerticalAlignment.Center, IsHitTestVisible =
            false, Opacity = 0.45, ToolTip =
            StringTable.StringTable.Lookup(1474), Content = CreateArrowIcon(true) };
            backButton.Click += OnBackClicked;
            ApplyButtonTheme(backButton);
            System.Windows.Controls.DockPanel.SetDock(backButton,
            System.Windows.Controls.Dock.Right);
            statusPanel.Children.Add(backButton);
            forwardButton = new System.Windows.Controls.Button() { Width = 26,
            Height = 24, Margin = new
            System.Windows.Thickness(2, 0,
            0, 0), Padding = new
            System.Windows.Thickness(0), VerticalAlignment =
            System.Windows.VerticalAlignment.Center, IsHitTestVisible =
            false, Opacity = 0.45, ToolTip =
            StringTable.StringTable.Lookup(1482), Content = CreateArrowIcon(false) };
            forwardButton.Click += OnForwardClicked;
            ApplyButtonTheme(forwardButton);
            System.Windows.Controls.DockPanel.SetDock(forwardButton,
            System.Windows.Controls.Dock.Right);
            statusPanel.Children.Add(forwardButton);
            // Checking and unchecking both go to the same handler, OnOptionChanged.
            FilterCheckBox = new System.Windows.Controls.CheckBox() { Content =
            StringTable.StringTable.Lookup(1490),
            Margin = new System.Windows.Thickness(0,
            0, 10, 0), VerticalAlignment =
            System.Windows.VerticalAlignment.Center, Visibility =
            System.Windows.Visibility.Visible, Foreground = new
            System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 80, 80)), FontSize = 12, ToolTip =
            StringTable.StringTable.Lookup(1508)
            };
            // SetResourceReference replaces the inline Foreground brush set just above, so the
            // check box text follows the theme's tool window text color.
            FilterCheckBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            FilterCheckBox.Checked += OnOptionChanged;
            FilterCheckBox.Unchecked += OnOptionChanged;
            System.Windows.Controls.DockPanel.SetDock(FilterCheckBox,
            System.Windows.Controls.Dock.Right);
            statusPanel.Children.Add(FilterCheckBox);
            statusPanel.Children.Add(StatusText);
            rightHeader.Child = statusPanel;
            System.Windows.Controls.Grid.SetRow(rightHeader, 0);
            rightPanel.Children.Add(rightHeader);
            System.Windows.Controls.Grid browserPanel = new System.Windows.Controls.Grid();
            System.Windows.Controls.Grid.SetRow(browserPanel, 1);
            rightPanel.Children.Add(browserPanel);
            // The browser's own context menu is turned off so that the ContextMenuStrip assigned
            // below is shown instead. Script errors are suppressed, and drag-and-drop onto the
            // page is refused.
            browser = new
            System.Windows.Forms.WebBrowser() { Dock =
            System.Windows.Forms.DockStyle.Fill, ScriptErrorsSuppressed =
            true, IsWebBrowserContextMenuEnabled =
            false, WebBrowserShortcutsEnabled =
            true, AllowWebBrowserDrop =
            false };
            // Script in the loaded page reaches this BrowserCallbackHost as window.external. It is
            // built with this control passed in.
            browser.ObjectForScripting = new
            Microsoft.Samples.VisualStudio.IDE.ToolWindow.BrowserCallbackHost(this);
            browser.DocumentCompleted += OnDocumentCompleted;
            // Every key pressed in the browser goes through HandleShortcutKeys first.
            browser.PreviewKeyDown += HandleShortcutKeys;
            // The menu runs back, forward, copy, then go to source, with separators around copy.
            // Back and forward share the toolbar buttons' history.
            BrowserContextMenu = new System.Windows.Forms.ContextMenuStrip();
            BrowserContextMenu.Items.Add(StringTable.StringTable.Lookup(1578),
            null, new System.EventHandler(OnBrowserBackClicked));
            BrowserContextMenu.Items.Add(StringTable.StringTable.Lookup(1590),
            null, new System.EventHandler(OnBrowserForwardClicked));
            BrowserContextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            BrowserContextMenu.Items.Add(StringTable.StringTable.Lookup(1602),
            null, new System.EventHandler(CopyDocumentText));
            BrowserContextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            BrowserContextMenu.Items.Add(StringTable.StringTable.Lookup(1610),
            null, new System.EventHandler(OnGoToSourceClicked));
            // Both the tree's ContextMenuOpening event and this WinForms Opening event are handled
            // by a method named OnContextMenuOpening. The two events use different delegate types,
            // so these are two overloads.
            BrowserContextMenu.Opening += OnContextMenuOpening;
            browser.ContextMenuStrip = BrowserContextMenu;
            // The host places the WinForms browser inside the WPF tree. It starts Collapsed, so
            // the preview area is empty until something sets it visible.
            browserHost = new
            System.Windows.Forms.Integration.WindowsFormsHost();
            browserHost.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBackgroundBrushKey);
            browserHost.Child = browser;
            browserHost.Visibility =
            System.Windows.Visibility.Collapsed;
            browserPanel.Children.Add(browserHost);
            // The status, header text and preview are set only after the whole element tree is
            // attached to Content. The preview starts as an error page that
            // ApiDocs.CodeHtmlRenderer.RenderError builds from a string-table message.
            rootGrid.Children.Add(outerBorder);
            this.Content = rootGrid;
            ApplyThemeColors();
            SetStatus(StringTable.StringTable.Lookup(1626), false);
            UpdateStatusText(null);
            ShowStatusMessage(null, null);
            LoadPreview(ApiDocs.CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(1642)));
            // Loaded and Unloaded are subscribed last, after the control is fully built.
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Reopens the remembered directory if one is set and still exists on disk. For example, if
        /// lastDirectory names a folder that has since been deleted, the Exists check fails and the
        /// user is asked to pick a folder instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenStartupDirectory()
        {
            string directory = lastDirectory;
            if (!string.IsNullOrWhiteSpace(directory) && System.IO.Directory.Exists(directory))
            {
                LoadDirectory(directory, null);
                return;
            }
            BrowseForFolder();
        }

        /// <summary>
        /// Every text change, including each keystroke, goes straight to RefreshTree, with no delay
        /// in between.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void
        OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs
        e)
        { RefreshTree();  }

        /// <summary>
        /// Builds the 12x12 group-toggle icon from path markup parsed by Geometry.Parse. In the
        /// grouped state, ScaleTransform(-1, 1, 6, 6) mirrors the icon horizontally around its
        /// centre, (6, 6) being the middle of the 12x12 box. The ungrouped state gets a zero
        /// translation, which leaves it unchanged. The fill follows the theme's text brush.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static System.Windows.FrameworkElement CreateGroupToggleIcon(bool grouped)
        {
            System.Windows.Shapes.Path icon = new
            System.Windows.Shapes.Path() { Data =
            System.Windows.Media.Geometry.Parse(grouped ?
            StringTable.StringTable.Lookup(1668) :
            StringTable.StringTable.Lookup(1668)), Stretch =
            System.Windows.Media.Stretch.Uniform, Width = 12,
            Height = 12, RenderTransform = grouped ? new
            System.Windows.Media.ScaleTransform(-1, 1, 6, 6)
            : new System.Windows.Media.TranslateTransform(0, 0) };
            icon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return icon;
        }
        /// <summary>
        /// Same approach as CreateGroupToggleIcon, but with a 10x10 box and no transform.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static System.Windows.FrameworkElement CreateArrowIcon(bool isBack)
        {
            // isBack selects between the two arrow geometries. The back button passes true and the
            // forward button passes false.
            System.Windows.Shapes.Path icon = new
            System.Windows.Shapes.Path() { Data =
            System.Windows.Media.Geometry.Parse(!isBack ?
            StringTable.StringTable.Lookup(1798) :
            StringTable.StringTable.Lookup(1892)), Stretch =
            System.Windows.Media.Stretch.Uniform, Width = 10,
            Height = 10 };
            icon.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            return icon;
        }

        /// <summary>
        /// A null button is ignored. Otherwise its background, text and border are tied to
        /// environment brush keys, so the button recolors when the IDE theme changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyButtonTheme(System.Windows.Controls.Button button)
        {
            if (button == null) { return; }
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemButtonFaceBrushKey);
            button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
            button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBorderBrushKey);
        }

        /// <summary>
        /// Adds node as the newest history entry. It does nothing when called during history
        /// navigation, for a null node, or when the node already is the current entry, so
        /// reselecting a node adds no duplicate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushHistory(Explorer.Tree.TreeNodeViewModel node)
        {
            if (isNavigating || node == null)
            {
                return;
            }
            if (historyIndex >= 0 && historyIndex < navigationHistory.Count && navigationHistory[historyIndex] == node)
            {
                return;
            }
            // Choosing a new node after going back drops the forward entries. Example: history [A,
            // B, C] with historyIndex 0; pushing D removes the two entries from index 1, leaving
            // [A]. It then appends D to give [A, D], with historyIndex 1.
            if (historyIndex < navigationHistory.Count - 1)
            {
                navigationHistory.RemoveRange(historyIndex + 1, navigationHistory.Count - historyIndex - 1);
            }
            navigationHistory.Add(node);
            historyIndex = navigationHistory.Count - 1;
            UpdateNavigationButtons();
        }

        /// <summary>
        /// Steps one entry back. Nothing happens when the index is 0 (already at the oldest entry)
        /// or -1 (empty history).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NavigateBack()
        {
            if (historyIndex <= 0)
            {
                return;
            }
            historyIndex--;
            UpdateNavigationButtons();
            // isNavigating is raised before any expansion or selection happens, so that tree
            // selection changes caused by this step are not pushed back onto the history.
            isNavigating = true;
            Explorer.Tree.TreeNodeViewModel target = navigationHistory[historyIndex];
            ExpandAncestors(target);
            // RevealNode is deferred to ContextIdle priority, which runs after layout, so the
            // nodes expanded by ExpandAncestors have been laid out before the target is revealed.
            // isNavigating is cleared only inside this callback.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (Action)delegate
            {
                RevealNode(target);
                isNavigating = false;
            });
        }

        /// <summary>
        /// Runs once per type. The label typeface uses the same string-table font name as the
        /// search box and the tree.
        /// </summary>
        static DeclarationTreeControl()
        {
            iconCache = new Dictionary<string, ImageSource>();
            labelTypeface = new Typeface(StringTable.StringTable.Lookup(1352));
        }

        /// <summary>
        /// The toolbar handlers delegate straight to the shared navigation methods.
        /// </summary>
        private void OnGroupToggleClicked(object sender, System.Windows.RoutedEventArgs e) { ToggleGroupMode(); }

        private void OnBackClicked(object sender, System.Windows.RoutedEventArgs e) { NavigateBack(); }

        private void OnForwardClicked(object sender, System.Windows.RoutedEventArgs e) { NavigateForward(); }

        /// <summary>
        /// The browser menu items call the same methods as the toolbar buttons, so both move
        /// through one history.
        /// </summary>
        private void OnBrowserBackClicked(object sender, EventArgs e) { NavigateBack(); }

        private void OnBrowserForwardClicked(object sender, EventArgs e) { NavigateForward(); }

        /// <summary>
        /// Lets the hosted browser take arrow, tab and shortcut keys as its own input.
        /// </summary>
        private void HandleShortcutKeys(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e) { e.IsInputKey = true; }

        /// <summary>
        /// Copies the browser's current selection through the document's "Copy" command. When no
        /// document is loaded, Document is null and nothing happens.
        /// </summary>
        internal void CopyDocumentText(object sender, EventArgs e) { browser.Document?.ExecCommand("Copy", false, null); }

        /// <summary>
        /// Applies the theme in order: WPF colors, then browser colors, then the stored
        /// RawPreviewHtml is passed through LoadPreview again so the page is rendered anew.
        /// </summary>
        private void ApplyTheme()
        {
            ApplyThemeColors();
            ApplyBrowserColors();
            LoadPreview(RawPreviewHtml);
        }

        /// <summary>
        /// Any exception from the delete, such as a locked or missing file, is swallowed. The path
        /// is cleared either way, so a later call does not try the same file again.
        /// </summary>
        private void ClearPreview()
        {
            try { if (!string.IsNullOrWhiteSpace(tempFilePath)) File.Delete(tempFilePath); } catch { }
            tempFilePath = null;
        }

        /// <summary>
        /// Opens the file in the editor with the caret on the 1-based line.
        /// </summary>
        internal void NavigateToSource(string file, int line)
        {
            // Opening documents through the shell must happen on the UI thread, and this call
            // throws when it does not.
            ThreadHelper.ThrowIfNotOnUIThread();
            // Guid.Empty asks for the default logical view. view is null when the document does
            // not open in a text view, and in that case the caret is left alone.
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out _, out IVsTextView view);
            if (view != null && line > 0)
            {
                view.SetCaretPos(line - 1, 0);
                view.CenterLines(line - 1, 1);
            }
        }
    }
}
