/*
 * Builds a Visual Studio tool-window panel in code and holds the helpers and event handlers it
 * uses. The layout has three rows: an object picker above a scrolling list of property rows, a
 * splitter, and a designer area with a title, a help button, a property stack and an event combo
 * box. Static helpers scan source text for line starts, line numbers and identifier characters,
 * rewrite text through includePattern, test names and extensions against string-table entries, and
 * find the startup project through EnvDTE. The context-menu handlers share currentWindowName,
 * which picks the designer to highlight in, and isRefreshQueued, which decides whether a window
 * refresh runs after a selection or when the drop-down closes. Nested classes carry property,
 * object and window data for rows and menu items.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using App.Search;
using Designer;
using DesignerRegistry;
using EnvDTE;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PropertyPanelControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Runs once, before the type is first used: customColors starts as 16 zeroed ints, and
        /// includePattern is compiled from a string-table entry with Multiline, so ^ and $ match at
        /// every line break and not only at the ends of the text.
        /// </summary>
        static PropertyPanelControl()
        {
            customColors = new int[16];
            includePattern = new Regex(StringTable.StringTable.Lookup(137426), RegexOptions.Multiline | RegexOptions.Compiled);
        }

        /// <summary>
        /// The isComponentLoaded guard makes later calls do nothing, and it must stay first because
        /// ResourceDictionary.Add throws on a duplicate key. The implicit Grid style sends
        /// RequestBringIntoView from every Grid in this control's scope to OnRequestBringIntoView.
        /// Rows 0 and 2 are star-sized and share the height equally. The 4-pixel GridSplitter in
        /// the Auto row uses PreviousAndNext, so dragging moves height between the property area
        /// and the designer area. In each DockPanel the last child fills what is left: the
        /// ScrollViewer under objectComboBox, and eventComboBox under the header and
        /// layoutPropertyPanel.
        /// </summary>
        public void InitializeComponent()
        {
            if (this.isComponentLoaded)
            {
                return;
            }
            this.isComponentLoaded = true;

            Style bringIntoViewStyle = new Style(typeof(Grid));
            bringIntoViewStyle.Setters.Add(new EventSetter(FrameworkElement.RequestBringIntoViewEvent, new RequestBringIntoViewEventHandler(this.OnRequestBringIntoView)));
            this.Resources.Add(typeof(Grid), bringIntoViewStyle);

            // The styles the rows look up: the borderless combo, the colour row's drop-down
            // button and the line between the two groups of the event list.
            this.Resources.Add(StringTable.StringTable.Lookup(134952), new Style(typeof(ComboBox)));
            Style dropDownStyle = new Style(typeof(ToggleButton));
            dropDownStyle.Setters.Add(new Setter(ContentControl.ContentProperty, StringTable.StringTable.Lookup(114484)));
            dropDownStyle.Setters.Add(new Setter(FrameworkElement.WidthProperty, 20.0));
            this.Resources.Add(StringTable.StringTable.Lookup(150322), dropDownStyle);
            Style separatorStyle = new Style(typeof(ComboBoxItem));
            separatorStyle.Setters.Add(new Setter(FrameworkElement.HeightProperty, 1.0));
            separatorStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBorderBrushKey)));
            this.Resources.Add("DefaultEventSeparatorStyle", separatorStyle);

            this.propertyPanelRootGrid = new Grid();
            this.propertyAreaRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
            this.layoutSplitterRow = new RowDefinition { Height = GridLength.Auto };
            this.layoutAreaRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
            this.propertyPanelRootGrid.RowDefinitions.Add(this.propertyAreaRow);
            this.propertyPanelRootGrid.RowDefinitions.Add(this.layoutSplitterRow);
            this.propertyPanelRootGrid.RowDefinitions.Add(this.layoutAreaRow);

            DockPanel propertyArea = new DockPanel();
            this.objectComboBox = new ComboBox();
            this.objectComboBox.SelectionChanged += new SelectionChangedEventHandler(this.objectComboBox_SelectionChanged);
            DockPanel.SetDock(this.objectComboBox, Dock.Top);
            propertyArea.Children.Add(this.objectComboBox);
            this.propListPanel = new StackPanel();
            propertyArea.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = this.propListPanel });
            Grid.SetRow(propertyArea, 0);
            this.propertyPanelRootGrid.Children.Add(propertyArea);

            this.layoutSplitterHost = new GridSplitter
            {
                Height = 4,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ResizeDirection = GridResizeDirection.Rows,
                ResizeBehavior = GridResizeBehavior.PreviousAndNext
            };
            Grid.SetRow(this.layoutSplitterHost, 1);
            this.propertyPanelRootGrid.Children.Add(this.layoutSplitterHost);

            this.layoutDesignerPanel = new Border();
            DockPanel designerArea = new DockPanel();
            DockPanel designerHeader = new DockPanel();
            this.layoutHelpButton = new Button { Content = "?" };
            this.layoutHelpButton.Click += new RoutedEventHandler(this.ShowInfoMessage);
            DockPanel.SetDock(this.layoutHelpButton, Dock.Right);
            designerHeader.Children.Add(this.layoutHelpButton);
            this.layoutDesignerTitle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            designerHeader.Children.Add(this.layoutDesignerTitle);
            DockPanel.SetDock(designerHeader, Dock.Top);
            designerArea.Children.Add(designerHeader);
            this.layoutPropertyPanel = new StackPanel();
            DockPanel.SetDock(this.layoutPropertyPanel, Dock.Top);
            designerArea.Children.Add(this.layoutPropertyPanel);
            this.eventComboBox = new ComboBox { VerticalAlignment = VerticalAlignment.Top };
            designerArea.Children.Add(this.eventComboBox);
            this.layoutDesignerPanel.Child = designerArea;
            Grid.SetRow(this.layoutDesignerPanel, 2);
            this.propertyPanelRootGrid.Children.Add(this.layoutDesignerPanel);

            this.Content = this.propertyPanelRootGrid;
        }

        /// <summary>
        /// Returns true only when name exactly equals one of nine string-table entries. The
        /// comparison is ordinal and case-sensitive, and the checks stop at the first match.
        /// </summary>
        private static bool IsKnownName(string name)
        {
            return name == StringTable.StringTable.Lookup(137224)
                || name == StringTable.StringTable.Lookup(137230)
                || name == StringTable.StringTable.Lookup(17042)
                || name == StringTable.StringTable.Lookup(137236)
                || name == StringTable.StringTable.Lookup(137170)
                || name == StringTable.StringTable.Lookup(137244)
                || name == StringTable.StringTable.Lookup(137252)
                || name == StringTable.StringTable.Lookup(137260)
                || name == StringTable.StringTable.Lookup(137268);
        }

        /// <summary>
        /// Puts all four arguments into a HeaderRenamer so the match evaluator can reach them. The
        /// text is rewritten only when src, renamedHeaders and fileDir are all present and
        /// non-empty.
        /// </summary>
        private static string RenameIncludeHeaders(string src, string fileDir, Dictionary<string, string> renamedHeaders, List<TextMatch> matches)
        {
            HeaderRenamer renamer = new HeaderRenamer();
            renamer.fileDir = fileDir;
            renamer.renamedHeaders = renamedHeaders;
            renamer.src = src;
            renamer.matches = matches;
            // With nothing to rename, src comes back as it was given, including null or empty.
            if (string.IsNullOrEmpty(renamer.src) || renamer.renamedHeaders == null || renamer.renamedHeaders.Count == 0)
            {
                return renamer.src;
            }
            // Without a directory the text is returned unchanged, even when renames are available.
            if (string.IsNullOrEmpty(renamer.fileDir))
            {
                return renamer.src;
            }
            // Regex.Replace calls RewriteIncludeMatch once per match, left to right, and puts its
            // return value in place of the matched text. Text outside the matches is kept as it
            // is.
            return includePattern.Replace(renamer.src, new MatchEvaluator(renamer.RewriteIncludeMatch));
        }

        /// <summary>
        /// Walks back from the character before position to the nearest '\n' and returns the index
        /// after it, or 0 at the start of the text. Example: for "ab\ncd" and position 4, index 3
        /// is 'c' and index 2 is '\n', so the result is 3. Position 3 also gives 3, because a
        /// position right after a newline is already a line start. position must not exceed
        /// text.Length.
        /// </summary>
        private static int GetLineStartIndex(string text, int position)
        {
            if (position <= 0)
            {
                return 0;
            }
            int index = position - 1;
            while (index >= 0 && text[index] != '\n')
            {
                index--;
            }
            return index + 1;
        }

        /// <summary>
        /// Returns a 1-based line number by counting '\n' characters before position. Example:
        /// "ab\ncd" at position 4 has one newline before it, so the result is 2. A position past
        /// the end is clamped to the length, and a zero or negative position gives 1.
        /// </summary>
        private static int GetLineNumber(string text, int position)
        {
            int line = 1;
            int end = Math.Min(position, text.Length);
            for (int i = 0; i < end; i++)
            {
                if (text[i] == '\n')
                {
                    line++;
                }
            }
            return line;
        }

        /// <summary>
        /// A start character is '_' or any Unicode letter, so digits cannot begin an identifier:
        /// "1a" fails at its first character.
        /// </summary>
        private static bool IsIdentifierStart(char c)
        {
            return c == '_' || char.IsLetter(c);
        }

        /// <summary>
        /// Also accepts digits, so "_a1" passes when its first character is checked with
        /// IsIdentifierStart and the rest with this method.
        /// </summary>
        private static bool IsIdentifierPart(char c)
        {
            return c == '_' || char.IsLetterOrDigit(c);
        }

        /// <summary>
        /// Exact, case-sensitive match against eight string-table entries. Callers must pass the
        /// extension in the same form and case as those entries.
        /// </summary>
        private static bool IsSourceFileExtension(string extension)
        {
            return extension == StringTable.StringTable.Lookup(104818)
                || extension == StringTable.StringTable.Lookup(2110)
                || extension == StringTable.StringTable.Lookup(16916)
                || extension == StringTable.StringTable.Lookup(137278)
                || extension == StringTable.StringTable.Lookup(137290)
                || extension == StringTable.StringTable.Lookup(120456)
                || extension == StringTable.StringTable.Lookup(137300)
                || extension == StringTable.StringTable.Lookup(137310);
        }

        /// <summary>
        /// Returns null in three cases: there is no solution, there is no startup project, or any
        /// EnvDTE call throws, because the catch swallows the exception. Callers must therefore
        /// treat null as "not found" and not as an error.
        /// </summary>
        internal static Project FindStartupProject(DTE dte)
        {
            try
            {
                Array startupProjects = dte.Solution?.SolutionBuild?.StartupProjects as Array;
                if (startupProjects != null && startupProjects.Length > 0)
                {
                    // Only the first startup project's unique name is used; when several are set,
                    // the others are ignored.
                    string uniqueName = startupProjects.GetValue(0) as string;
                    if (!string.IsNullOrEmpty(uniqueName))
                    {
                        // Each top-level project is searched depth-first, and the first project
                        // found ends the loop.
                        foreach (Project project in dte.Solution.Projects)
                        {
                            Project found = FindProjectByUniqueName(project, uniqueName);
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Checks this project's UniqueName and then recurses into the SubProject of each of its
        /// items. The two try blocks are separate, so a project whose UniqueName throws still has
        /// its children searched. An exception during the child loop stops only this branch and
        /// returns null.
        /// </summary>
        private static Project FindProjectByUniqueName(Project project, string uniqueName)
        {
            if (project == null)
            {
                return null;
            }
            try
            {
                if (project.UniqueName == uniqueName)
                {
                    return project;
                }
            }
            catch
            {
            }
            try
            {
                if (project.ProjectItems != null)
                {
                    foreach (ProjectItem item in project.ProjectItems)
                    {
                        Project subProject = item.SubProject;
                        if (subProject != null)
                        {
                            Project found = FindProjectByUniqueName(subProject, uniqueName);
                            if (found != null)
                            {
                                return found;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// ApplyTemplate builds the visual tree first, so FindName can locate the template part by
        /// its string-table name. If that part is missing or is not a Popup, the animation is left
        /// unchanged.
        /// </summary>
        private void DisableComboPopupAnimation(object sender, RoutedEventArgs e)
        {
            this.objectComboBox.ApplyTemplate();
            Popup popup = this.objectComboBox.Template?.FindName(StringTable.StringTable.Lookup(137514), this.objectComboBox) as Popup;
            if (popup != null)
            {
                popup.PopupAnimation = PopupAnimation.None;
            }
        }

        /// <summary>
        /// Refreshes only if a refresh is still queued when the drop-down closes.
        /// </summary>
        private void OnObjectDropDownClosed(object sender, EventArgs e)
        {
            if (this.isRefreshQueued)
            {
                this.QueueWindowRefresh();
            }
        }

        /// <summary>
        /// Returns fallback when the key is not found or the resource is not a Brush. The result is
        /// null only when fallback is null.
        /// </summary>
        private Brush FindBrushResource(object resourceKey, Brush fallback)
        {
            return this.TryFindResource(resourceKey) as Brush ?? fallback;
        }

        /// <summary>
        /// Does nothing until contextMenu has been created.
        /// </summary>
        private void OpenContextMenu()
        {
            if (this.contextMenu != null)
            {
                this.contextMenu.IsOpen = true;
            }
        }

        private void OnContextMenuClosed(object sender, RoutedEventArgs e)
        {
            // Clears the highlight left by OnMenuItemMouseEnter. If no designer is registered for
            // currentWindowName, the call is skipped.
            WindowDesignerRegistry.FindDesignerByWindowName(this.currentWindowName)?.HideHighlight();
        }

        /// <summary>
        /// Highlights the object when the pointer enters the item, without changing the
        /// selection; empty or missing tags are ignored.
        /// </summary>
        private void OnMenuItemMouseEnter(object sender, MouseEventArgs e)
        {
            string objectName = (sender as MenuItem)?.Tag as string;
            if (!string.IsNullOrEmpty(objectName))
            {
                // Looks the designer up by currentWindowName on every call, so the highlight goes
                // to whichever window the panel is showing now.
                WindowDesignerRegistry.FindDesignerByWindowName(this.currentWindowName)?.HighlightControl(objectName);
            }
        }

        /// <summary>
        /// An empty or missing tag leaves the menu open and changes nothing. Otherwise the menu is
        /// closed and isRefreshQueued is set before SelectObjectByName runs. The refresh follows
        /// only if the flag is still set afterwards, so anything that clears it during selection
        /// skips this refresh. OnObjectDropDownClosed reads the same flag.
        /// </summary>
        private void OnObjectMenuItemClick(object sender, RoutedEventArgs e)
        {
            string objectName = (sender as MenuItem)?.Tag as string;
            if (string.IsNullOrEmpty(objectName))
            {
                return;
            }
            this.contextMenu.IsOpen = false;
            this.isRefreshQueued = true;
            this.SelectObjectByName(objectName);
            if (this.isRefreshQueued)
            {
                this.QueueWindowRefresh();
            }
        }

        private void OnComboBoxPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview event handled stops the combo box's normal mouse-down handling,
            // so its own drop-down does not open and the multi-selection menu is positioned in its
            // place.
            e.Handled = true;
            this.PositionMultiSelectionMenu();
        }

        /// <summary>
        /// Holds one row's data: name, type text, numeric type id, value, enum value and three
        /// flags. Every property reads or writes its private field directly, with no checks.
        /// </summary>
        public class PropertyRowInfo
        {
            private string name;
            private string type;
            private int typeId;
            private string value;
            private bool isNullable;
            private string enumValue;
            private bool hasChildren;
            private bool isIndeterminate;
            public string 名称
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.name;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.name = value;
                }
            }
            public string 类型
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.type;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.type = value;
                }
            }
            public int TypeId
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.typeId;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.typeId = value;
                }
            }
            public string 值
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.value;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.value = value;
                }
            }
            public bool 可空
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.isNullable;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.isNullable = value;
                }
            }
            public string 枚举值
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.enumValue;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.enumValue = value;
                }
            }
            public bool 子项
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.hasChildren;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.hasChildren = value;
                }
            }
            public bool 不确定值
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.isIndeterminate;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.isIndeterminate = value;
                }
            }
        }
        /// <summary>
        /// Pairs an object type with a DLL path. Both are plain strings that may be null.
        /// </summary>
        public class ObjectInfo
        {
            private string objectType;
            private string dllPath;
            public string ObjectType
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.objectType;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.objectType = value;
                }
            }
            public string DllPath
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.dllPath;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.dllPath = value;
                }
            }
        }
        /// <summary>
        /// Holds a name and an object type for one entry of a multi-selection.
        /// </summary>
        public sealed class MultiSelectionObject
        {
            private string name;
            private string objectType;
            public string Name
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.name;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.name = value;
                }
            }
            public string ObjectType
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return this.objectType;
                }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    this.objectType = value;
                }
            }
        }
        /// <summary>
        /// Wraps a window descriptor with a checked state. Both setters are private, so only the
        /// constructor and SetChecked can change them.
        /// </summary>
        private sealed class CheckableMenuItem
        {
            private HostPipeClient.WindowDescriptor window;
            private bool isChecked;
            public HostPipeClient.WindowDescriptor Window
            {
                get
                {
                    return this.window;
                }
                private set
                {
                    this.window = value;
                }
            }
            public bool IsChecked
            {
                get
                {
                    return this.isChecked;
                }
                private set
                {
                    this.isChecked = value;
                }
            }
            public string CheckMark
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    // Unchecked items return an empty string, so a binding to CheckMark shows the
                    // string-table mark only on checked items.
                    if (!this.IsChecked)
                    {
                        return string.Empty;
                    }
                    return StringTable.StringTable.Lookup(150292);
                }
            }
            public string DisplayName
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    // A null descriptor or a null window name becomes an empty string, so the
                    // prefix tests below never see null.
                    string text = this.Window?.WindowName ?? string.Empty;
                    // The two prefixes are tested in order with ordinal comparison, and only the
                    // first one that matches is removed. A name that starts with neither prefix is
                    // returned whole.
                    if (text.StartsWith(StringTable.StringTable.Lookup(150298), StringComparison.Ordinal))
                    {
                        return text.Substring(StringTable.StringTable.Lookup(150298).Length);
                    }
                    if (text.StartsWith(StringTable.StringTable.Lookup(105438), StringComparison.Ordinal))
                    {
                        return text.Substring(StringTable.StringTable.Lookup(105438).Length);
                    }
                    return text;
                }
            }
            /// <summary>
            /// Returns the same descriptor that Window exposes.
            /// </summary>
            public HostPipeClient.WindowDescriptor GetEventInfo()
            {
                return this.Window;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetChecked(bool value)
            {
                this.IsChecked = value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public CheckableMenuItem(HostPipeClient.WindowDescriptor window, bool isChecked)
            {
                this.Window = window;
                this.IsChecked = isChecked;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string ToString()
            {
                // Controls that show items through ToString, such as a ComboBox with no item
                // template, display the trimmed name.
                return this.DisplayName;
            }
        }
        private partial class PropertyRow
        {
            /// <summary>
            /// Back-reference to the panel that owns this row, exposed read-only through Owner.
            /// </summary>
            private readonly PropertyPanelControl owner;
            /// <summary>
            /// The readonly fields can be assigned only in a constructor or an initializer, so the
            /// row's grid, cells, label, title, type name and index stay fixed for its lifetime.
            /// editor, editorButton, valueEditor and commitAction can be replaced later.
            /// </summary>
            private readonly Grid root;
            private readonly Border leftCell;
            private readonly TextBlock label;
            private FrameworkElement editor;
            private ButtonBase editorButton;
            private FrameworkElement valueEditor;
            private Action commitAction;
            private readonly Border rightCell;
            private readonly string title;
            private readonly string typeName;
            private string currentText;
            private bool isUpdating;
            private bool isActive;
            private bool suppressDefaults;
            private bool allowEmpty;
            private readonly int index;
            public PropertyPanelControl Owner
            {
                get
                {
                    return this.owner;
                }
            }
        }
    }
}
