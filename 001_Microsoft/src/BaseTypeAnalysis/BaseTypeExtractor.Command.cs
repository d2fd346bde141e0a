/*
 * Lets the user pick inherited members of the type under the caret and hands them off for
 * insertion, with helpers to read comment lines above a code element, build parameter-type
 * signatures, open a file's code model and show a formatting-options dialog. RunBraceStyleCommand
 * resolves the type element from the active document, then loops: CollectMembersWithProgress
 * gathers candidates behind a wait dialog, ShowMemberPicker lets the user choose, and
 * InsertGeneratedMembers receives the choice. CollectMemberNames supplies the signatures the type
 * already declares so collection can compare against them. Every DTE-touching method asserts the
 * UI thread first, and most automation failures are swallowed or traced rather than thrown.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BaseTypeAnalysis
{
    static partial class BaseTypeExtractor
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetLeadingComment(EnvDTE.CodeElement element)
        {
            // Code-model objects must be used from the UI thread, so this throws at once when
            // called from a worker thread rather than failing later inside a COM call.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(99028));
            try
            {
                EnvDTE.TextPoint startPoint;
                try
                {
                    // The start point includes attributes, so the upward scan below begins above
                    // any attribute lines rather than between them and the declaration.
                    startPoint = element.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes);
                }
                catch
                {
                    startPoint = element.GetStartPoint(EnvDTE.vsCMPart.vsCMPartWholeWithAttributes);
                }

                if (startPoint == null)
                {
                    return null;
                }

                int startLine = startPoint.Line;
                if (startLine <= 1)
                {
                    return null;
                }

                EnvDTE.EditPoint editPoint = startPoint.CreateEditPoint();
                List<string> lines = new List<string>();
                // Lines are read one at a time from just above the element upward, so they are
                // collected in reverse order and flipped before returning.
                int lineNumber = startLine - 1;
                bool inBlock = false;
                while (lineNumber >= 1)
                {
                    // GetLines takes an end line that is exclusive, so this range reads exactly
                    // one line; a null result is treated as an empty line.
                    string line = editPoint.GetLines(lineNumber, lineNumber + 1) ?? "";
                    line = line.TrimEnd('\r', '\n');
                    string trimmed = line.Trim();
                    // While inside a block comment, every line is kept regardless of content until
                    // a line containing the opening marker is reached, which also ends the whole
                    // scan.
                    if (inBlock)
                    {
                        lines.Add(line);
                        if (trimmed.Contains(StringTable.StringTable.Lookup(42810)))
                        {
                            inBlock = false;
                            lineNumber--;
                            break;
                        }

                        lineNumber--;
                        continue;
                    }

                    // Blank lines between the element and its comment are skipped, but once any
                    // comment line has been collected a blank line ends the comment.
                    if (trimmed.Length == 0)
                    {
                        if (lines.Count == 0)
                        {
                            lineNumber--;
                            continue;
                        }

                        break;
                    }

                    // A line ending with the closing marker starts a block comment read bottom-up;
                    // if the same line also holds the opening marker, the block is that single
                    // line and the scan stops there.
                    if (trimmed.EndsWith(StringTable.StringTable.Lookup(43330)))
                    {
                        lines.Add(line);
                        if (trimmed.Contains(StringTable.StringTable.Lookup(42810)))
                        {
                            lineNumber--;
                            break;
                        }

                        inBlock = true;
                        lineNumber--;
                        continue;
                    }

                    // Lines starting with the single-line marker are collected and the scan
                    // continues upward, so consecutive single-line comments are gathered together.
                    if (trimmed.StartsWith(StringTable.StringTable.Lookup(42802)))
                    {
                        lines.Add(line);
                        lineNumber--;
                        continue;
                    }

                    // Any other non-blank line, such as code, ends the comment.
                    break;
                }

                if (lines.Count == 0)
                {
                    return null;
                }

                lines.Reverse();
                // Reversing restores top-to-bottom order before the shared indentation is removed.
                return TrimCommonIndent(lines);
            }
            catch (Exception ex)
            {
                // Any automation failure is traced and the method falls through to return null, so
                // callers see the same result as for an element with no comment.
                Trace.WriteLine(StringTable.StringTable.Lookup(99094) + ex.Message);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BuildSignature(string name, string parameters, bool withSuffix)
        {
            StringBuilder builder = new StringBuilder();
            // The name is followed by an opening separator, then each parameter's normalized type,
            // then a closing separator and an optional suffix; names are dropped so only types are
            // compared.
            builder.Append(name).Append(StringTable.StringTable.Lookup(44522));
            if (!string.IsNullOrEmpty(parameters))
            {
                // Parameters are split on each comma; for example "int count, string name" gives
                // "int count" and " string name", and the text before the last space of each
                // yields "int" and "string".
                string[] parts = parameters.Split(',');
                bool first = true;
                foreach (string part in parts)
                {
                    if (!first)
                    {
                        builder.Append(StringTable.StringTable.Lookup(99150));
                    }

                    first = false;
                    string trimmed = part.Trim();
                    int spaceIndex = trimmed.LastIndexOf(' ');
                    // When a part has no space after the first character, the whole trimmed part
                    // is taken as the type.
                    if (spaceIndex > 0)
                    {
                        string typeName = trimmed.Substring(0, spaceIndex).Trim();
                        builder.Append(NormalizeTypeName(typeName));
                    }
                    else
                    {
                        builder.Append(NormalizeTypeName(trimmed));
                    }
                }
            }

            builder.Append(StringTable.StringTable.Lookup(2302));
            if (withSuffix)
            {
                builder.Append(StringTable.StringTable.Lookup(98836));
            }

            return builder.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static EnvDTE.FileCodeModel OpenFileCodeModel(EnvDTE.DTE dte, string path)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(99156));
            try
            {
                Trace.WriteLine(StringTable.StringTable.Lookup(99210) + path);
                // The file is opened in a window so the IDE attaches a project item and code model
                // to it.
                EnvDTE.Window window = dte.ItemOperations.OpenFile(path, StringTable.StringTable.Lookup(99270));
                if (window != null && window.Document != null)
                {
                    Trace.WriteLine(StringTable.StringTable.Lookup(99350) + window.Document.Name);
                    EnvDTE.ProjectItem projectItem = window.Document.ProjectItem;
                    Trace.WriteLine(StringTable.StringTable.Lookup(99420) + (projectItem != null ? projectItem.Name : StringTable.StringTable.Lookup(99484)));
                    if (projectItem != null)
                    {
                        // On success the window is only hidden, not closed, so the returned code
                        // model stays usable.
                        EnvDTE.FileCodeModel codeModel = projectItem.FileCodeModel;
                        if (codeModel != null)
                        {
                            Trace.WriteLine(StringTable.StringTable.Lookup(99496));
                            window.Visible = false;
                            return codeModel;
                        }
                        else
                        {
                            Trace.WriteLine(StringTable.StringTable.Lookup(99572));
                        }
                    }

                    // When the opened document has no usable code model, projects of one looked-up
                    // kind are searched for an item with the same path.
                    try
                    {
                        foreach (EnvDTE.Project project in dte.Solution.Projects)
                        {
                            if (project.Kind == StringTable.StringTable.Lookup(99676))
                            {
                                Trace.WriteLine(StringTable.StringTable.Lookup(99756));
                                if (project.ProjectItems != null)
                                {
                                    foreach (EnvDTE.ProjectItem item in project.ProjectItems)
                                    {
                                        try
                                        {
                                            // FileNames is 1-based, so index 1 is the item's first
                                            // file; paths are compared ignoring case, and only
                                            // top-level items of each project are checked.
                                            if (item.get_FileNames(1).Equals(path, StringComparison.OrdinalIgnoreCase))
                                            {
                                                EnvDTE.FileCodeModel itemCodeModel = item.FileCodeModel;
                                                if (itemCodeModel != null)
                                                {
                                                    Trace.WriteLine(StringTable.StringTable.Lookup(99816));
                                                    window.Visible = false;
                                                    return itemCodeModel;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(StringTable.StringTable.Lookup(99900) + ex.Message);
                    }

                    try
                    {
                        // When no code model was found, the window opened above is closed without
                        // saving so it is not left behind.
                        window.Close(EnvDTE.vsSaveChanges.vsSaveChangesNo);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(StringTable.StringTable.Lookup(99960) + path + StringTable.StringTable.Lookup(17194) + ex.Message);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowSettingsDialog()
        {
            // Settings are edited on a copy held by the handlers object, so unchecked changes
            // never touch the loaded options directly.
            var handlers = new FormattingWindowHandlers();
            var saved = LoadFormatOptions();
            handlers.tempSettings = new CodeStyleOptions
            {
                BraceOnNewLine = saved.BraceOnNewLine,
                SpaceBeforeBrace = saved.SpaceBeforeBrace,
                DeclarationOnly = saved.DeclarationOnly,
                ForwardBEWindowEvent = saved.ForwardBEWindowEvent
            };
            uint themeColor = Microsoft.Samples.VisualStudio.IDE.ToolWindow.GlobalConfig.GetVsThemeBackgroundColor();
            // The theme counts as light only when each of the low three bytes of the color exceeds
            // 120; for example 0xF5F5F5 gives 245 in each byte and picks the light background,
            // while 0x252526 picks the dark one.
            bool isLight = (themeColor & 255) > 120 && ((themeColor >> 8) & 255) > 120 && ((themeColor >> 16) & 255) > 120;
            System.Windows.Media.Brush background = isLight
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(244, 246, 248))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(37, 37, 38));
            handlers.window = new System.Windows.Window
            {
                Title = StringTable.StringTable.Lookup(98362), Width = 420, Height = 240,
                MinWidth = 400, MinHeight = 220,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                ResizeMode = System.Windows.ResizeMode.NoResize, Background = background
            };
            System.Windows.Controls.DockPanel root = new System.Windows.Controls.DockPanel
            {
                Margin = new System.Windows.Thickness(16)
            };
            System.Windows.Controls.StackPanel buttonPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 12, 0, 0)
            };
            // The button panel is added first and docked at the bottom, so the options panel added
            // last fills the remaining space of the DockPanel.
            System.Windows.Controls.DockPanel.SetDock(buttonPanel, System.Windows.Controls.Dock.Bottom);
            System.Windows.Controls.Button okButton = new System.Windows.Controls.Button
            {
                Content = StringTable.StringTable.Lookup(44250),
                Width = 80, Height = 28, Margin = new System.Windows.Thickness(0, 0, 8, 0),
                IsDefault = true, FontSize = 12
            };
            System.Windows.Controls.Button cancelButton = new System.Windows.Controls.Button
            {
                Content = StringTable.StringTable.Lookup(44258), Width = 80, Height = 28,
                IsCancel = true, FontSize = 12
            };
            buttonPanel.Children.Add(okButton);
            buttonPanel.Children.Add(cancelButton);
            root.Children.Add(buttonPanel);
            System.Windows.Controls.StackPanel optionsPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(0)
            };
            handlers.chkBraceNewLine = new System.Windows.Controls.CheckBox
            {
                Content = StringTable.StringTable.Lookup(100018),
                IsChecked = handlers.tempSettings.BraceOnNewLine, FontSize = 13,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            optionsPanel.Children.Add(handlers.chkBraceNewLine);
            handlers.chkSpaceBeforeBrace = new System.Windows.Controls.CheckBox
            {
                Content = StringTable.StringTable.Lookup(100034),
                IsChecked = handlers.tempSettings.SpaceBeforeBrace, IsEnabled = !handlers.tempSettings.BraceOnNewLine,
                FontSize = 13, Margin = new System.Windows.Thickness(20, 0, 0, 12)
            };
            optionsPanel.Children.Add(handlers.chkSpaceBeforeBrace);
            handlers.chkDeclarationOnly = new System.Windows.Controls.CheckBox
            {
                Content = StringTable.StringTable.Lookup(100082),
                IsChecked = handlers.tempSettings.DeclarationOnly, FontSize = 13,
                Margin = new System.Windows.Thickness(0, 0, 0, 12)
            };
            optionsPanel.Children.Add(handlers.chkDeclarationOnly);
            System.Windows.Controls.TextBlock hintText = new System.Windows.Controls.TextBlock
            {
                Text = StringTable.StringTable.Lookup(100112), FontSize = 11,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(100, 110, 120)),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 8, 0, 0)
            };
            optionsPanel.Children.Add(hintText);
            root.Children.Add(optionsPanel);
            // Brace-on-new-line starts disabled when declaration-only is set; the Checked and
            // Unchecked handlers attached below keep both dependencies in step as boxes are
            // toggled.
            handlers.chkBraceNewLine.IsEnabled = !handlers.tempSettings.DeclarationOnly;
            handlers.chkBraceNewLine.Checked += handlers.DisableSpaceBeforeBrace;
            handlers.chkBraceNewLine.Unchecked += handlers.EnableSpaceBeforeBrace;
            handlers.chkDeclarationOnly.Checked += handlers.DisableBraceNewLine;
            handlers.chkDeclarationOnly.Unchecked += handlers.EnableBraceNewLine;
            okButton.Click += handlers.ApplyAndClose;
            cancelButton.Click += handlers.CancelDialog;
            handlers.window.Content = root;
            // ShowDialog blocks until the dialog closes through OK, Cancel or the window frame.
            handlers.window.ShowDialog();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunBraceStyleCommand(EnvDTE.DTE dte)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(
                StringTable.StringTable.Lookup(100182));
            // Without an active document there is no caret or code model to work from, so the user
            // is told and the command stops.
            if (dte == null || dte.ActiveDocument == null)
            {
                System.Windows.MessageBox.Show(
                    StringTable.StringTable.Lookup(100200),
                    StringTable.StringTable.Lookup(100234), System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
                return;
            }

            EnvDTE.TextSelection selection = dte.ActiveDocument.Selection as EnvDTE.TextSelection;
            if (selection == null)
            {
                return;
            }

            // Documents outside a project, or languages without a code model, give null here and
            // end the command with a warning.
            EnvDTE.FileCodeModel codeModel = dte.ActiveDocument.ProjectItem?.FileCodeModel;
            if (codeModel == null)
            {
                System.Windows.MessageBox.Show(
                    StringTable.StringTable.Lookup(100248),
                    StringTable.StringTable.Lookup(100234), System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Exclamation);
                return;
            }

            EnvDTE.CodeElement typeElement = null;
            // The type is found by up to four strategies tried in order: a line-based lookup, then
            // the class at the caret, then the struct at the caret, then the type containing the
            // function at the caret.
            typeElement = FindElementAtLine(codeModel, selection.ActivePoint.Line);
            if (typeElement != null)
            {
                Trace.WriteLine(StringTable.StringTable.Lookup(100304) + typeElement.FullName);
            }

            if (typeElement == null)
            {
                try
                {
                    // CodeElementFromPoint throws when no element of the requested kind encloses
                    // the point, so each attempt is wrapped and a failure just moves on to the
                    // next strategy.
                    EnvDTE.CodeElement classElement =
                        codeModel.CodeElementFromPoint(selection.ActivePoint, EnvDTE.vsCMElement.vsCMElementClass);
                    if (classElement != null && IsTypeDeclaration(classElement))
                    {
                        typeElement = classElement;
                    }
                }
                catch
                {
                }
            }

            if (typeElement == null)
            {
                try
                {
                    EnvDTE.CodeElement structElement =
                        codeModel.CodeElementFromPoint(selection.ActivePoint, EnvDTE.vsCMElement.vsCMElementStruct);
                    if (structElement != null && IsTypeDeclaration(structElement))
                    {
                        typeElement = structElement;
                    }
                }
                catch
                {
                }
            }

            if (typeElement == null)
            {
                Trace.WriteLine(StringTable.StringTable.Lookup(100360));
                EnvDTE.CodeElement function = null;
                try
                {
                    function = codeModel.CodeElementFromPoint(selection.ActivePoint, EnvDTE.vsCMElement.vsCMElementFunction);
                }
                catch
                {
                }

                if (function != null)
                {
                    Trace.WriteLine(StringTable.StringTable.Lookup(100426) + function.Name +
                                    StringTable.StringTable.Lookup(100478));
                    try
                    {
                        // A function's collection parent is its containing element, which is
                        // accepted only when it is a type declaration.
                        object parent = function.Collection.Parent;
                        if (parent != null)
                        {
                            EnvDTE.CodeElement parentElement = parent as EnvDTE.CodeElement;
                            if (parentElement != null && IsTypeDeclaration(parentElement))
                            {
                                typeElement = parentElement;
                                Trace.WriteLine(StringTable.StringTable.Lookup(100504) +
                                                typeElement.FullName);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (typeElement == null)
            {
                System.Windows.MessageBox.Show(
                    StringTable.StringTable.Lookup(100568),
                    StringTable.StringTable.Lookup(100234), System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Asterisk);
                return;
            }

            Trace.WriteLine(StringTable.StringTable.Lookup(100646) + typeElement.FullName);
            bool reload = false;
            // The loop repeats only when the picker asks for a reload; every other outcome
            // returns.
            while (true)
            {
                if (reload)
                {
                    // The cache is cleared before collecting again so a reload rescans instead of
                    // reusing earlier results.
                    ResetCache();
                    reload = false;
                }

                List<CodeMember> members;
                try
                {
                    members = CollectMembersWithProgress(dte, codeModel, typeElement);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(StringTable.StringTable.Lookup(100696) + ex.Message);
                    System.Windows.MessageBox.Show(
                        StringTable.StringTable.Lookup(100748) + ex.Message,
                        StringTable.StringTable.Lookup(100234),
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    return;
                }

                if (members == null || members.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        StringTable.StringTable.Lookup(100772),
                        StringTable.StringTable.Lookup(100234), System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Asterisk);
                    return;
                }

                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(101030), members.Count));
                List<CodeMember> selected = ShowMemberPicker(members, ReadDeclaredName(typeElement));
                // A list holding exactly one null entry is the picker's reload signal, distinct
                // from a null or empty list, which means nothing was chosen.
                if (selected != null && selected.Count == 1 && selected[0] == null)
                {
                    reload = true;
                    continue;
                }

                if (selected == null || selected.Count == 0)
                {
                    return;
                }

                // Only a non-empty selection reaches insertion.
                InsertGeneratedMembers(dte, typeElement, selected);
                return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<CodeMember> CollectMembersWithProgress(EnvDTE.DTE dte, EnvDTE.FileCodeModel codeModel,
            EnvDTE.CodeElement typeElement)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(101096));
            IVsThreadedWaitDialog2 waitDialog = null;
            try
            {
                // The wait dialog is optional; if the service or instance cannot be obtained,
                // collection runs without any progress UI.
                IVsThreadedWaitDialogFactory factory =
                    Package.GetGlobalService(typeof(SVsThreadedWaitDialogFactory)) as
                        IVsThreadedWaitDialogFactory;
                if (factory != null)
                {
                    factory.CreateInstance(out waitDialog);
                }
            }
            catch
            {
            }

            if (waitDialog != null)
            {
                // The dialog appears with no delay, cannot be cancelled and shows a marquee, since
                // the amount of work is not known in advance.
                waitDialog.StartWaitDialog(StringTable.StringTable.Lookup(100234),
                    StringTable.StringTable.Lookup(101136), null, null, null, 0, false,
                    true);
            }

            try
            {
                // Signatures of functions the type already declares are collected first and passed
                // into the member search.
                HashSet<string> existingNames = CollectMemberNames(typeElement);
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(101170), existingNames.Count));
                List<CodeMember> result = new List<CodeMember>();
                HashSet<string> visited = new HashSet<string>(StringComparer.Ordinal);
                // The starting type's name is recorded before collection so it already counts as
                // visited.
                visited.Add(typeElement.Name);
                CollectMembers(dte, codeModel, typeElement, result, visited, existingNames);
                return result;
            }
            finally
            {
                // The wait dialog is closed in finally, so it also disappears when collection
                // throws and the exception reaches RunBraceStyleCommand.
                if (waitDialog != null)
                {
                    int cancelled;
                    waitDialog.EndWaitDialog(out cancelled);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static HashSet<string> CollectMemberNames(EnvDTE.CodeElement element)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(101234));
            // Ordinal comparison makes signatures case-sensitive, and identical signatures, such
            // as two overloads that normalize alike, collapse into one entry.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                EnvDTE.CodeElements children = null;
                try
                {
                    // Children can throw for some element kinds, so the class's Members collection
                    // is tried as a fallback.
                    children = element.Children;
                }
                catch
                {
                }

                if (children == null)
                {
                    try
                    {
                        EnvDTE.CodeClass codeClass = element as EnvDTE.CodeClass;
                        if (codeClass != null)
                        {
                            children = codeClass.Members;
                        }
                    }
                    catch
                    {
                    }
                }

                if (children == null)
                {
                    // An element exposing neither collection yields an empty set, so nothing is
                    // treated as already declared.
                    return names;
                }

                foreach (EnvDTE.CodeElement child in children)
                {
                    try
                    {
                        // Only functions are recorded; properties, fields and other member kinds
                        // never appear in the set.
                        if (child.Kind == EnvDTE.vsCMElement.vsCMElementFunction)
                        {
                            string signature = GetFunctionSignature(child);
                            if (!string.IsNullOrEmpty(signature))
                            {
                                names.Add(signature);
                                Trace.WriteLine(StringTable.StringTable.Lookup(101282) + signature);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return names;
        }
    }
}
