/*
 * Builds and runs a modal WPF dialog for picking members, grouped by declaring base, and adds two
 * Visual Studio code-model helpers: one finds an element's body range, the other reads a name
 * written after its closing brace. ShowMemberPicker groups the members and picks light or dark
 * brushes from the IDE theme color. It then builds a tree of check boxes and hands the controls to
 * a DialogState object whose handlers react to the buttons. When the dialog closes, it maps how it
 * closed to one of three results. CreateTextStyle supplies the per-row text styles for that tree.
 * Both code-model helpers demand the UI thread and fall back when code-model calls fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using EnvDTE;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Microsoft.VisualStudio.Shell;

namespace BaseTypeAnalysis
{
    internal static partial class BaseTypeExtractor
    {
        // The picker's reload request: a list whose only entry is null.
        private static readonly List<CodeMember> ReloadRequest = new List<CodeMember> { null };

        /// <summary>
        /// Returns ReloadRequest if the state's refresh flag is set when the dialog closes.
        /// Otherwise it returns state.selected when ShowDialog returned true, and null on cancel or
        /// any other close. The refresh check runs first, so a refresh wins even if the dialog
        /// result was true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<CodeMember> ShowMemberPicker(List<CodeMember> members, string ownerName)
        {
            var state = new DialogState { selected = new List<CodeMember>() };
            var groups = new Dictionary<string, List<CodeMember>>(StringComparer.Ordinal);
            var groupOrder = new List<string>();
            // Members are grouped by the GetDeclaringBase value with ordinal comparison. groupOrder
            // keeps first-seen order because Dictionary enumeration order is not guaranteed. An
            // empty list yields an empty tree.
            foreach (var member in members)
            {
                if (!groups.ContainsKey(member.GetDeclaringBase()))
                {
                    groups[member.GetDeclaringBase()] = new List<CodeMember>();
                    groupOrder.Add(member.GetDeclaringBase());
                }
                groups[member.GetDeclaringBase()].Add(member);
            }
            uint themeColor = GlobalConfig.GetVsThemeBackgroundColor();
            // The theme counts as light only when each of its three lowest bytes exceeds 120. For
            // example, 0xF0F0F0 gives 240 three times, so it is light. In 0x252526 every byte is
            // at most 38, so it is dark. One dark byte is enough to select the dark palette.
            bool isLight = (themeColor & 0xFF) > 120 && ((themeColor >> 8) & 0xFF) > 120 && ((themeColor >> 16) & 0xFF) > 120;
            Brush windowBackground = isLight ? new SolidColorBrush(Color.FromRgb(244, 246, 248)) : new SolidColorBrush(Color.FromRgb(37, 37, 38));
            Brush panelBackground = isLight ? Brushes.White : new SolidColorBrush(Color.FromRgb(30, 30, 30));
            Brush textBrush = isLight ? new SolidColorBrush(Color.FromRgb(30, 35, 40)) : new SolidColorBrush(Color.FromRgb(241, 241, 241));
            Brush dimBrush = isLight ? new SolidColorBrush(Color.FromRgb(128, 140, 155)) : new SolidColorBrush(Color.FromRgb(170, 170, 170));
            Brush selectionBrush = isLight ? new SolidColorBrush(Color.FromRgb(0, 120, 215)) : new SolidColorBrush(Color.FromRgb(38, 79, 120));
            state.window = new System.Windows.Window
            {
                Title = StringTable.StringTable.Lookup(104830) + ownerName,
                Width = 720, Height = 520,
                MinWidth = 500, MinHeight = 350,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.CanResize,
                Background = windowBackground
            };
            // DockPanel lays children out in the order they are added, and the last child fills
            // the remaining space. So header (top) and footer (bottom) must be added before
            // treeBorder, which takes the rest.
            var root = new DockPanel { Margin = new Thickness(12) };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            DockPanel.SetDock(header, Dock.Top);
            var refreshButton = new Button
            {
                Content = StringTable.StringTable.Lookup(104850), Width = 60, Height = 24, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = StringTable.StringTable.Lookup(104864)
            };
            // Right-docked children stack inward from the right edge in add order. The refresh
            // button is added first so it sits rightmost, with the check box to its left.
            DockPanel.SetDock(refreshButton, Dock.Right);
            header.Children.Add(refreshButton);
            var options = LoadFormatOptions();
            // The initial check state comes from the stored format options; the Click handler on
            // the state object reacts to later changes.
            state.chkForwardBE = new CheckBox
            {
                Content = StringTable.StringTable.Lookup(104892),
                IsChecked = options.ForwardBEWindowEvent,
                FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            DockPanel.SetDock(state.chkForwardBE, Dock.Right);
            header.Children.Add(state.chkForwardBE);
            state.chkForwardBE.Click += state.OnForwardBEChecked;
            var titleText = new TextBlock
            {
                Text = StringTable.StringTable.Lookup(104916) + ownerName + StringTable.StringTable.Lookup(104932),
                FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(40, 47, 54)),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Added last without a dock setting, the title fills the header space left of the
            // right-docked controls.
            header.Children.Add(titleText);
            root.Children.Add(header);
            var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            var leftButton = new Button
            {
                Content = StringTable.StringTable.Lookup(104954), Width = 110, Height = 28, FontSize = 12,
                ToolTip = StringTable.StringTable.Lookup(104974)
            };
            DockPanel.SetDock(leftButton, Dock.Left);
            footer.Children.Add(leftButton);
            // As the footer's last child, this panel fills the space right of leftButton and
            // right-aligns the four buttons inside it.
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var selectAllButton = new Button { Content = StringTable.StringTable.Lookup(104996), Width = 90, Height = 28, Margin = new Thickness(0, 0, 8, 0), FontSize = 12 };
            var deselectAllButton = new Button { Content = StringTable.StringTable.Lookup(105010), Width = 80, Height = 28, Margin = new Thickness(0, 0, 16, 0), FontSize = 12 };
            // IsDefault and IsCancel on these two buttons make Enter and Escape trigger them.
            state.btnOk = new Button { Content = StringTable.StringTable.Lookup(44250), Width = 80, Height = 28, Margin = new Thickness(0, 0, 8, 0), IsDefault = true, FontSize = 12 };
            var cancelButton = new Button { Content = StringTable.StringTable.Lookup(44258), Width = 80, Height = 28, IsCancel = true, FontSize = 12 };
            buttonPanel.Children.Add(selectAllButton);
            buttonPanel.Children.Add(deselectAllButton);
            buttonPanel.Children.Add(state.btnOk);
            buttonPanel.Children.Add(cancelButton);
            footer.Children.Add(buttonPanel);
            root.Children.Add(footer);
            var treeBorder = new Border { Background = panelBackground, BorderBrush = new SolidColorBrush(Color.FromRgb(200, 206, 214)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2) };
            state.treeView = new TreeView
            {
                BorderThickness = new Thickness(0),
                Background = panelBackground,
                FontFamily = new FontFamily(StringTable.StringTable.Lookup(1352)),
                FontSize = 13,
                Padding = new Thickness(4)
            };
            // The container style paints a selected row with selectionBrush and white text;
            // CreateTextStyle gives the row's TextBlocks their own trigger, because a TextBlock
            // with a local style does not take the item's Foreground.
            var itemStyle = new Style(typeof(TreeViewItem));
            itemStyle.Setters.Add(new Setter(TreeViewItem.ForegroundProperty, textBrush));
            var selectedTrigger = new Trigger { Property = TreeViewItem.IsSelectedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(TreeViewItem.BackgroundProperty, selectionBrush));
            selectedTrigger.Setters.Add(new Setter(TreeViewItem.ForegroundProperty, Brushes.White));
            itemStyle.Triggers.Add(selectedTrigger);
            state.treeView.ItemContainerStyle = itemStyle;
            // These two collections live on the state object so the handlers attached below can
            // reach each check box and its member, or the check box of a given tree node. Only
            // member rows are entered in them, not group rows.
            state.allCheckBoxes = new List<Tuple<CheckBox, CodeMember>>();
            state.checkBoxByNode = new Dictionary<TreeViewItem, CheckBox>();
            // Iterating groupOrder rather than the dictionary shows the groups in the order they
            // first appeared in the input.
            foreach (var groupName in groupOrder)
            {
                var groupMembers = groups[groupName];
                var groupItem = new TreeViewItem { IsExpanded = true, Margin = new Thickness(0, 2, 0, 2) };
                var groupHeader = new StackPanel { Orientation = Orientation.Horizontal };
                var tagBorder = new Border { Background = new SolidColorBrush(Color.FromRgb(90, 120, 160)), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 8, 0) };
                tagBorder.Child = new TextBlock { Text = StringTable.StringTable.Lookup(105022), FontSize = 11, Foreground = Brushes.White, FontWeight = FontWeights.Bold };
                groupHeader.Children.Add(tagBorder);
                groupHeader.Children.Add(new TextBlock { Text = groupName, FontWeight = FontWeights.SemiBold, Foreground = isLight ? new SolidColorBrush(Color.FromRgb(30, 60, 110)) : textBrush, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                int total = groupMembers.Count;
                // The header shows the group's total and how many of its members IsExcluded
                // reports, formatted as arguments 0 and 1 of the looked-up format string. For 5
                // members with 2 excluded it receives (5, 2).
                int excluded = groupMembers.Count(CommonHandlers.Instance.IsExcluded);
                groupHeader.Children.Add(new TextBlock { Text = string.Format(StringTable.StringTable.Lookup(105030), total, excluded), FontSize = 11, Foreground = dimBrush, VerticalAlignment = VerticalAlignment.Center });
                groupItem.Header = groupHeader;
                foreach (var member in groupMembers)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };
                    // Already declared members start checked and disabled, so the user cannot change them.
                    var checkBox = new CheckBox { IsChecked = member.IsAlreadyDeclared(), IsEnabled = !member.IsAlreadyDeclared(), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                    row.Children.Add(checkBox);
                    // Pure virtual members get an extra badge before their signature.
                    if (member.IsPureVirtual)
                    {
                        var pureVirtualBadge = new Border { Background = new SolidColorBrush(Color.FromRgb(200, 60, 60)), CornerRadius = new CornerRadius(2), Padding = new Thickness(4, 1, 4, 1), Margin = new Thickness(0, 0, 4, 0) };
                        pureVirtualBadge.Child = new TextBlock { Text = StringTable.StringTable.Lookup(105078), FontSize = 10, Foreground = Brushes.White, FontWeight = FontWeights.Bold };
                        row.Children.Add(pureVirtualBadge);
                    }
                    var nameText = new TextBlock { Text = member.GetDisplaySignature(), FontFamily = new FontFamily(StringTable.StringTable.Lookup(105086)), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Style = CreateTextStyle(member.IsAlreadyDeclared() ? dimBrush : textBrush), FontStyle = member.IsAlreadyDeclared() ? FontStyles.Italic : FontStyles.Normal };
                    // Already declared rows also get a tooltip and a trailing note, on top of the
                    // dim italic text set above.
                    if (member.IsAlreadyDeclared())
                    {
                        nameText.TextDecorations = null;
                        nameText.ToolTip = StringTable.StringTable.Lookup(105106);
                    }
                    row.Children.Add(nameText);
                    if (member.IsAlreadyDeclared())
                    {
                        var noteText = new TextBlock { Text = StringTable.StringTable.Lookup(105126), FontSize = 11, Style = CreateTextStyle(dimBrush), VerticalAlignment = VerticalAlignment.Center, FontStyle = FontStyles.Italic };
                        row.Children.Add(noteText);
                    }
                    var memberItem = new TreeViewItem { Header = row, Margin = new Thickness(0) };
                    groupItem.Items.Add(memberItem);
                    state.allCheckBoxes.Add(Tuple.Create(checkBox, member));
                    state.checkBoxByNode[memberItem] = checkBox;
                }
                state.treeView.Items.Add(groupItem);
            }
            treeBorder.Child = state.treeView;
            root.Children.Add(treeBorder);
            state.treeView.PreviewKeyDown += state.OnTreeKeyDown;
            // The flag is cleared before the dialog opens, so only a handler running during
            // ShowDialog can turn the result into a reload request.
            state.isRefresh = false;
            leftButton.Click += CommonHandlers.Instance.OnClick;
            refreshButton.Click += state.OnRefreshClicked;
            selectAllButton.Click += state.OnSelectAll;
            deselectAllButton.Click += state.OnDeselectAll;
            state.btnOk.Click += state.OnOkClicked;
            cancelButton.Click += state.OnCancelClicked;
            state.window.Content = root;
            // ShowDialog blocks until the window closes; the click handlers run inside it and
            // decide what state.selected and state.isRefresh hold afterwards.
            var result = state.window.ShowDialog();
            if (state.isRefresh)
            {
                return ReloadRequest;
            }
            if (result == true)
            {
                return state.selected;
            }
            return null;
        }

        /// <summary>
        /// Builds a TextBlock style with the given foreground. A data trigger switches the text to
        /// white when a value read from the nearest TreeViewItem ancestor is true. The binding path
        /// comes from the string table, and each call creates a new Style object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Style CreateTextStyle(Brush foreground)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, foreground));
            var trigger = new DataTrigger
            {
                Binding = new Binding(StringTable.StringTable.Lookup(105142)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1) },
                Value = true
            };
            trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, Brushes.White));
            style.Triggers.Add(trigger);
            return style;
        }

        /// <summary>
        /// Produces edit points just inside an element's braces. It tries the code model's body
        /// part first and, if that throws a COMException, scans the element's full text instead. It
        /// returns false with both points null when no body can be found.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryGetBodyPoints(CodeElement element, out EditPoint bodyStart, out EditPoint bodyEnd)
        {
            // Throws when called off the UI thread, as code-model objects must be used on that
            // thread.
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(105166));
            bodyStart = null;
            bodyEnd = null;
            try
            {
                // Exceptions other than COMException from this first attempt are not caught here
                // and reach the caller.
                bodyStart = element.GetStartPoint(vsCMPart.vsCMPartBody).CreateEditPoint();
                bodyEnd = element.GetEndPoint(vsCMPart.vsCMPartBody).CreateEditPoint();
                return true;
            }
            catch (COMException)
            {
            }
            try
            {
                TextPoint start = element.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
                TextPoint end = element.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
                string text = start.CreateEditPoint().GetText(end.CreateEditPoint()) ?? string.Empty;
                // The fallback takes the first '{' and the last '}' of the whole element text,
                // attributes included. A '}' before the first '{', or no braces at all, means
                // failure.
                int open = text.IndexOf('{');
                int close = text.LastIndexOf('}');
                if (open < 0 || close <= open)
                {
                    return false;
                }
                bodyStart = start.CreateEditPoint();
                // Offsets count from the element's start. In "void F() { x; }", open is 9 and
                // close is 14, so bodyStart moves 10 characters to sit just after '{' and bodyEnd
                // moves 14 to sit on '}'.
                bodyStart.CharRight(open + 1);
                bodyEnd = start.CreateEditPoint();
                bodyEnd.CharRight(close);
                return true;
            }
            catch (Exception)
            {
                // Any failure in the fallback resets both out values, so callers never see a
                // half-set pair.
                bodyStart = null;
                bodyEnd = null;
                return false;
            }
        }

        /// <summary>
        /// Returns an identifier written on the element's last line after its final closing brace.
        /// It falls back to element.Name when there is none or when reading fails. A null or empty
        /// Name is returned at once without reading the text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadDeclaredName(CodeElement element)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(105220));
            string name = element.Name;
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            try
            {
                TextPoint end = element.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
                EditPoint lineStart = end.CreateEditPoint();
                lineStart.StartOfLine();
                EditPoint lineEnd = end.CreateEditPoint();
                lineEnd.EndOfLine();
                string line = lineStart.GetText(lineEnd) ?? string.Empty;
                int brace = line.LastIndexOf('}');
                // With no '}' on the line, the tail starts at the end point's column.
                // LineCharOffset is 1-based, and Math.Max keeps the index at zero or above.
                string tail = brace >= 0 ? line.Substring(brace + 1) : line.Substring(Math.Max(0, end.LineCharOffset - 1));
                // Skips leading whitespace, then takes the longest run of letters, digits and
                // underscores. For the line "} Foo_1;", the tail " Foo_1;" yields "Foo_1".
                int pos = 0;
                while (pos < tail.Length && char.IsWhiteSpace(tail[pos]))
                {
                    pos++;
                }
                int start = pos;
                while (pos < tail.Length && (tail[pos] == '_' || char.IsLetterOrDigit(tail[pos])))
                {
                    pos++;
                }
                // A tail that starts with punctuation, such as ";", gives an empty run and falls
                // through to element.Name.
                if (pos > start)
                {
                    return tail.Substring(start, pos - start);
                }
            }
            catch (Exception)
            {
            }
            return name;
        }
    }
}
