/*
 * Supplies the event handlers and small predicate holders behind the base type extraction dialogs:
 * a formatting options dialog, a member selection dialog built from a tree of checkboxes, and a
 * check that the host answers. Each handler class keeps references to the controls and window it
 * acts on, and its methods are attached to control events. The OK and apply handlers read checkbox
 * states, store options through SaveFormatOptions, set DialogResult and close the window. Before
 * the forwarding option is accepted, IsHostRespondingAsync must get the sent code echoed back.
 * ContextHolder runs an IDE command on the main thread after a short delay, and falls back to a
 * second command if the first fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace BaseTypeAnalysis
{
    static partial class BaseTypeExtractor
    {

        private partial class CodeStyleOptions
        {
            /// <summary>
            /// Reads and writes the forwardBEWindowEvent field; the selection dialog's OK handler
            /// sets it from its forwarding checkbox before the options are saved.
            /// </summary>
            public bool ForwardBEWindowEvent
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get { return this.forwardBEWindowEvent; }
                [MethodImpl(MethodImplOptions.NoInlining)]
                set { this.forwardBEWindowEvent = value; }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public CodeStyleOptions()
            {
                // A new instance starts with braces placed on a new line.
                braceOnNewLine = true;
            }
        }



        /// <summary>
        /// Checks that the host answers: the reply's first item must echo the code that was sent
        /// (19000). The result is false when there is no control instance, for any other reply,
        /// and when the call fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static async Task<bool> IsHostRespondingAsync()
        {
            try
            {
                var control = PersistedWindowWPFControl.Instance;
                // When there is no control instance, the && stops evaluation, so WSCall is never
                // invoked.
                return control != null && (await control.WSCall(19000, null)).Item1 == 19000;
            }
            catch (Exception)
            {
                // Any exception, including a failed call, becomes false, so callers treat it the
                // same as a host that does not respond.
                return false;
            }
        }


        /// <summary>
        /// Holds the key that MatchesNodeKey compares against; matchKey must be assigned before the
        /// method is used as a filter.
        /// </summary>
        private sealed class MethodMatch
        {
            public string matchKey;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesNodeKey(CodeMember v)
            {
                // GetMatchKey is compared to the stored key by string value. Both being null
                // also counts as a match.
                return (v.GetMatchKey() == this.matchKey);
            }
        }

        /// <summary>
        /// Holds the formatting dialog's checkboxes, its window and a working CodeStyleOptions;
        /// every field must be set before the handlers are attached to control events.
        /// </summary>
        private sealed class FormattingWindowHandlers
        {
            public CheckBox chkSpaceBeforeBrace;
            public CheckBox chkBraceNewLine;
            public CodeStyleOptions tempSettings;
            public CheckBox chkDeclarationOnly;
            public System.Windows.Window window;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void DisableSpaceBeforeBrace(object s, RoutedEventArgs e)
            {
                // The box is unchecked before it is disabled because ApplyAndClose reads IsChecked
                // whether or not the box is enabled, so a disabled space option always saves as
                // false.
                this.chkSpaceBeforeBrace.IsChecked = new Nullable<bool>(false);
                this.chkSpaceBeforeBrace.IsEnabled = false;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void EnableSpaceBeforeBrace(object s, RoutedEventArgs e)
            {
                // Enabling does not restore the earlier state, so the box stays unchecked until
                // the user checks it.
                this.chkSpaceBeforeBrace.IsEnabled = true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void DisableBraceNewLine(object s, RoutedEventArgs e)
            {
                // Unlike DisableSpaceBeforeBrace, this leaves the check state alone, so a disabled
                // but checked box still saves as true.
                this.chkBraceNewLine.IsEnabled = false;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void EnableBraceNewLine(object s, RoutedEventArgs e)
            {
                this.chkBraceNewLine.IsEnabled = true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void ApplyAndClose(object s, RoutedEventArgs e)
            {
                Nullable<bool> checkState = this.chkBraceNewLine.IsChecked;
                bool expected = true;
                // The result is true only when IsChecked is true; for example, null gives
                // GetValueOrDefault() false and HasValue false, so the option is false.
                this.tempSettings.BraceOnNewLine = (checkState.GetValueOrDefault() == expected & checkState.HasValue);
                checkState = this.chkSpaceBeforeBrace.IsChecked;
                expected = true;
                this.tempSettings.SpaceBeforeBrace = (checkState.GetValueOrDefault() == expected & checkState.HasValue);
                checkState = this.chkDeclarationOnly.IsChecked;
                expected = true;
                this.tempSettings.DeclarationOnly = (checkState.GetValueOrDefault() == expected & checkState.HasValue);
                // The options are saved before the window closes, so the caller sees stored values
                // once the dialog returns true.
                SaveFormatOptions(this.tempSettings);
                this.window.DialogResult = new Nullable<bool>(true);
                this.window.Close();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void CancelDialog(object s, RoutedEventArgs e)
            {
                // tempSettings is only written in ApplyAndClose, so cancelling leaves the saved
                // options unchanged.
                this.window.DialogResult = new Nullable<bool>(false);
                this.window.Close();
            }
        }


        private sealed class CollectDirectFilter
        {
            public CodeMember Reference;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesReferenceItem(CodeMember v)
            {
                // Two members match when their GetMatchKey strings are equal. Reference must be
                // set before this filter is used.
                return (v.GetMatchKey() == this.Reference.GetMatchKey());
            }
        }


        /// <summary>
        /// Uses the same rule as CollectDirectFilter: members match on equal GetMatchKey strings,
        /// and Reference must be set first.
        /// </summary>
        private sealed class CollectInheritedFilter
        {
            public CodeMember Reference;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesReferenceFilter(CodeMember v)
            {
                return (v.GetMatchKey() == this.Reference.GetMatchKey());
            }
        }


        private sealed class CopyInheritedFilter
        {
            public CodeMember Reference;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesReferenceChecker(CodeMember v)
            {
                return (v.GetMatchKey() == this.Reference.GetMatchKey());
            }
        }


        /// <summary>
        /// Works like MethodMatch: matchKey must be assigned before MatchesKeyValue is used, and a
        /// null key matches members whose key is also null.
        /// </summary>
        private sealed class MatchCandidate
        {
            public string matchKey;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool MatchesKeyValue(CodeMember v)
            {
                return (v.GetMatchKey() == this.matchKey);
            }
        }

        /// <summary>
        /// Holds the member selection dialog's controls and results. selected is the output list
        /// that OnOkClicked fills. isRefresh tells the caller that a close with a false result was
        /// a refresh request rather than a cancel.
        /// </summary>
        private sealed class DialogState
        {
            public CheckBox chkForwardBE;
            public TreeView treeView;
            /// <summary>
            /// Lets the key handler find the checkbox that belongs to the selected tree node.
            /// </summary>
            public Dictionary<TreeViewItem, CheckBox> checkBoxByNode;
            public bool isRefresh;
            public System.Windows.Window window;
            /// <summary>
            /// Pairs each checkbox with its member so the bulk actions and OK can walk every entry.
            /// </summary>
            public List<Tuple<CheckBox, CodeMember>> allCheckBoxes;
            public Button btnOk;
            public List<CodeMember> selected;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal async void OnForwardBEChecked(object s, RoutedEventArgs e)
            {
                // Only turning forwarding on triggers the host check; unchecking needs none.
                if (this.chkForwardBE.IsChecked != true)
                    return;
                // The box is disabled while the check is pending so it can't be toggled again, and
                // the finally re-enables it after a warning or an exception.
                this.chkForwardBE.IsEnabled = false;
                try
                {
                    bool hostResponds = await IsHostRespondingAsync();
                    if (hostResponds)
                        return;
                    // The option is reverted before the warning is shown, so forwarding never
                    // stays on for a host that did not answer.
                    this.chkForwardBE.IsChecked = false;
                    MessageBox.Show(StringTable.StringTable.Lookup(151332), StringTable.StringTable.Lookup(151388), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                finally
                {
                    this.chkForwardBE.IsEnabled = true;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void OnTreeKeyDown(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key != System.Windows.Input.Key.Space)
                    return;
                TreeViewItem selectedNode = this.treeView.SelectedItem as TreeViewItem;
                CheckBox checkBox;
                // Nothing happens when no node is selected, the node has no checkbox, or the box
                // is disabled; the key is then left unhandled for the tree's own processing.
                if (selectedNode == null || !this.checkBoxByNode.TryGetValue(selectedNode, out checkBox) || !checkBox.IsEnabled)
                    return;
                // Toggles the box: null or false becomes true, and true becomes false.
                checkBox.IsChecked = new Nullable<bool>(!(checkBox.IsChecked == true));
                e.Handled = true;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void OnRefreshClicked(object s, RoutedEventArgs e)
            {
                // The flag is set before closing so the caller can read it once ShowDialog returns
                // false.
                this.isRefresh = true;
                this.window.DialogResult = new Nullable<bool>(false);
                this.window.Close();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void OnSelectAll(object s, RoutedEventArgs e)
            {
                foreach (Tuple<CheckBox, CodeMember> entry in this.allCheckBoxes)
                {
                    // Boxes for already declared members keep whatever state they had.
                    if (!entry.Item2.IsAlreadyDeclared())
                        entry.Item1.IsChecked = new Nullable<bool>(true);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void OnDeselectAll(object s, RoutedEventArgs e)
            {
                foreach (Tuple<CheckBox, CodeMember> entry in this.allCheckBoxes)
                {
                    // Uses the same rule as OnSelectAll: already declared members keep their
                    // state.
                    if (!entry.Item2.IsAlreadyDeclared())
                        entry.Item1.IsChecked = new Nullable<bool>(false);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal async void OnOkClicked(object s, RoutedEventArgs e)
            {
                if (this.chkForwardBE.IsChecked == true)
                {
                    // OK stays disabled while the host check runs so a second click can't start
                    // another pass.
                    this.btnOk.IsEnabled = false;
                    bool hostResponds;
                    try
                    {
                        hostResponds = await IsHostRespondingAsync();
                    }
                    finally
                    {
                        this.btnOk.IsEnabled = true;
                    }
                    // If the window closed during the await, for example through Cancel, the
                    // handler stops without saving options or filling selected.
                    if (!this.window.IsVisible)
                        return;
                    if (!hostResponds)
                    {
                        // The dialog stays open with forwarding unchecked, so a second OK press
                        // proceeds without the check.
                        this.chkForwardBE.IsChecked = new Nullable<bool>(false);
                        MessageBox.Show(StringTable.StringTable.Lookup(151400), StringTable.StringTable.Lookup(151388), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }
                }

                // Loads the stored options and changes only the forwarding flag, so the other
                // formatting settings are kept.
                CodeStyleOptions options = LoadFormatOptions();
                options.ForwardBEWindowEvent = this.chkForwardBE.IsChecked == true;
                SaveFormatOptions(options);

                // Members are appended to selected in the order of allCheckBoxes.
                foreach (Tuple<CheckBox, CodeMember> allCheckBox in this.allCheckBoxes)
                {
                    // Already declared members are never returned, even if their boxes are checked.
                    if (allCheckBox.Item1.IsChecked == true && !allCheckBox.Item2.IsAlreadyDeclared())
                        this.selected.Add(allCheckBox.Item2);
                }

                this.window.DialogResult = new Nullable<bool>(true);
                this.window.Close();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void OnCancelClicked(object s, RoutedEventArgs e)
            {
                this.window.DialogResult = new Nullable<bool>(false);
                this.window.Close();
            }
        }


        /// <summary>
        /// Keeps one shared instance, created in the static constructor, whose methods fit the
        /// static ItemFilter and ClickHandler delegate fields.
        /// </summary>
        [Serializable]
        private sealed class CommonHandlers
        {
            /// <summary>
            /// This is one shared instance that supplies the already-declared filter and the
            /// settings-button handler.
            /// </summary>
            public static readonly CommonHandlers Instance;
            public static Func<CodeMember, bool> ItemFilter;
            public static RoutedEventHandler ClickHandler;

            [MethodImpl(MethodImplOptions.NoInlining)]
            static CommonHandlers()
            {
                BaseTypeExtractor.CommonHandlers.Instance = new CommonHandlers();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool IsExcluded(CodeMember v)
            {
                // A member counts as excluded when it is already declared.
                return v.IsAlreadyDeclared();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal void OnClick(object s, RoutedEventArgs e)
            {
                ShowSettingsDialog();
            }
        }


        private sealed class ContextHolder
        {
            /// <summary>
            /// Must be set before ExecuteCommandAsync runs.
            /// </summary>
            public EnvDTE.DTE dte;

            [MethodImpl(MethodImplOptions.NoInlining)]
            internal async Task ExecuteCommandAsync()
            {
                try
                {
                    // Waits 300 ms, then switches to the main thread, where DTE calls belong.
                    await Task.Delay(300);
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    string commandName = StringTable.StringTable.Lookup(133388);
                    try
                    {
                        // If this command throws, the second command name is tried, and a failure
                        // of that one is ignored.
                        this.dte.ExecuteCommand(commandName, "");
                    }
                    catch (Exception)
                    {
                        try
                        {
                            this.dte.ExecuteCommand(StringTable.StringTable.Lookup(133486), "");
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures in the delay, the thread switch or the name lookup are written to
                    // Trace instead of faulting the returned task.
                    Trace.WriteLine(StringTable.StringTable.Lookup(151478) + ex.Message);
                }
            }
        }

    } // class
}
