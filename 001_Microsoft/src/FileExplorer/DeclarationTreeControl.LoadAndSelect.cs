/*
 * Manages the explorer control's back/forward history, folder loading and the preview shown for
 * each tree node. LoadDirectory cancels any running scan, lists and sorts the supported files, and
 * resets documents, tree, history and preview. It then preselects a likely main file and publishes
 * one ParseSession per file, a semaphore and a cancellation source under syncLock before starting
 * the background scan task. Selecting a node picks one of several previews by testing the node's
 * kind in a fixed order. Context-menu handlers prefer the node captured on mouse-down over the
 * tree's own selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Xml.Serialization;
using ToolWindows;
using CodeText;
using Explorer.Tree;
using Explorer.Dialogs;
using ApiDocs;
using Declarations;
using Sessions;
using Parsing;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : System.Windows.Controls.UserControl
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void NavigateForward()
        {
            // With an empty history Count - 1 is -1, and historyIndex is then -1, so this also
            // returns when there is nothing to go to.
            if (historyIndex >= navigationHistory.Count - 1)
            {
                return;
            }

            historyIndex += 1;
            UpdateNavigationButtons();
            // Raised before the deferred selection is queued, and cleared once it has run.
            isNavigating = true;

            var target = navigationHistory[historyIndex];
            // Ancestors are expanded now so the tree can create the target's container; RevealNode
            // runs later at ContextIdle, after that layout pass, and only then is isNavigating
            // cleared.
            ExpandAncestors(target);
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(delegate () { RevealNode(target); isNavigating = false; }));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateNavigationButtons()
        {
            // Back needs an entry before the index and Forward one after it; with three entries
            // and index 2, Back is enabled and Forward is not.
            SetButtonState(backButton, historyIndex > 0);
            SetButtonState(forwardButton, historyIndex < navigationHistory.Count - 1);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetButtonState(Button button, bool enabled)
        {
            if (button == null)
            {
                return;
            }

            // IsEnabled stays true in every case; the off state is shown only by turning off hit
            // testing and focus and dimming the button to 0.45 opacity.
            button.IsEnabled = true;
            button.IsHitTestVisible = enabled;
            button.Focusable = enabled;
            button.Opacity = enabled ? 1d : 0.45d;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadFilePreview(ParsedDocument document)
        {
            if (document == null)
            {
                return;
            }

            // The status bar is updated before the file is read, so it names the document even
            // when the read fails.
            UpdateStatusText(document);
            ShowStatusMessage(document, null);

            string content;
            try
            {
                // Any exception while reading, not just a missing file, is caught and replaced by
                // an error listing in the preview.
                content = File.ReadAllText(document.GetFullPath(), Encoding.UTF8);
            }
            catch
            {
                LoadPreview(CodeHtmlRenderer.RenderError("// File could not be read."));
                return;
            }

            string fileName = Path.GetFileName(document.GetFullPath());
            LoadPreview(CodeHtmlRenderer.RenderCodeListing(fileName, content));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BrowseForFolder()
        {
            string reopenSeed = lastDirectory;
            if (string.IsNullOrWhiteSpace(reopenSeed))
            {
                reopenSeed = lastDirectory;
            }

            string chosen;
            // The folder is loaded only when the dialog reports a path; cancelling leaves the
            // current tree untouched.
            if (PathInputDialog.TryGetPath(Window.GetWindow(this), reopenSeed, out chosen))
            {
                LoadDirectory(chosen, null);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void LoadDirectory(string directory, string caption = null)
        {
            var directoryPath = directory;

            // The path is trimmed and made absolute before being stored in lastDirectory, which
            // later seeds the folder dialog and export dialogs; a null directory throws at Trim.
            directoryPath = Path.GetFullPath(directoryPath.Trim());
            lastDirectory = directoryPath;
            SingletonToolWindow.SetTitle(directoryPath, caption);

            // The previous scan's token is cancelled before any shared state is replaced.
            CancelScan();

            // Enumeration is recursive, filtered by extension and sorted case-insensitively, which
            // fixes document order and the per-session counts assigned below; a missing folder
            // throws here after the old scan was already cancelled.
            var filePaths = Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.AllDirectories)
                .Where(IsSupportedExtension)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            documents.Clear();
            rootNodes.Clear();
            groupByName = false;
            UpdateToggleButton(false);
            SelectedFilePath = null;
            UpdateStatusText(null);
            ShowStatusMessage(null, null);
            LoadPreview(CodeHtmlRenderer.RenderError("// Parsing..."));

            foreach (var filePath in filePaths)
            {
                var document = new ParsedDocument();
                document.SetFullPath(filePath);
                document.RelativePath = GetRelativePath(directoryPath, filePath);
                document.StatusText = "Queued";
                documents.Add(document);
            }

            // The history is emptied and set to index -1, which leaves both Back and Forward off.
            navigationHistory.Clear();
            historyIndex = -1;
            UpdateNavigationButtons();

            RebuildTree(directoryPath);

            // With no files the method returns before any session, semaphore or task is created.
            if (documents.Count == 0)
            {
                SetStatus("(No files)", false);
                return;
            }

            // The first choice is a file named after the folder: for a folder "Widgets" it looks
            // anywhere in the tree for "Widgets.pas", case-insensitively, taking the first in
            // sorted order.
            string targetFileName = Path.GetFileName(directoryPath) + ".pas";
            ParsedDocument match = documents.FirstOrDefault(a => 0.Equals(
                string.Compare(Path.GetFileName(a.GetFullPath()), targetFileName, StringComparison.OrdinalIgnoreCase)));
            if (match == null)
            {
                // The fallback compares each relative path, minus one trailing colon, with "./."
                // ignoring case.
                match = documents.FirstOrDefault(a => 0.Equals(
                    string.Compare(a.RelativePath.EndsWith(":", StringComparison.Ordinal)
                        ? a.RelativePath.Substring(0, a.RelativePath.Length - 1)
                        : a.RelativePath, "./.", StringComparison.OrdinalIgnoreCase)));
            }
            // The node is revealed only if the tree built one for that path; as in
            // NavigateForward, expansion happens now and the reveal is deferred to ContextIdle.
            if (match != null
                && nodesByPath.TryGetValue(match.GetFullPath(), out var fileNode))
            {
                ExpandAncestors(fileNode);
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(delegate () { RevealNode(fileNode); }));
            }

            // Sessions are keyed by full path ignoring case, so two paths that differ only in case
            // share one entry and the later one wins.
            var sessions = new Dictionary<string, ParseSession>(StringComparer.OrdinalIgnoreCase);
            var signal = new SemaphoreSlim(0);
            var newCts = new CancellationTokenSource();
            jobCounter = 0;

            foreach (var fileItem in documents)
            {
                var session = new ParseSession();
                session.SetDocument(fileItem);
                session.SetProcessedCount(0);
                // jobCounter gives each session its 1-based queue position as its total count: the
                // first file gets 1, the fifth gets 5. PickNextScanJob uses this to break ties.
                session.SetTotalCount(++jobCounter);
                session.SetIsRunning(true);
                sessions[fileItem.GetFullPath()] = session;
            }

            // The dictionary, semaphore, token source and task are published together under
            // syncLock so CancelScan and the worker never see a mix of old and new scans.
            lock (syncLock)
            {
                sessionsByPath = sessions;
                loadSignal = signal;
                loadCancellation = newCts;
                loadTask = Task.Run(() => ProcessScanQueueAsync(newCts.Token), newCts.Token);
            }

            // The semaphore starts at zero and gets one permit per document, after the task has
            // started.
            for (int i = 0; i < documents.Count; i++)
            {
                signal.Release();
            }

            SetStatus($"Scanning {documents.Count} files...", true);
        }

        private static List<Declaration> GetDeclarationsForFile(string path, out string engine)
        {
            // engine is always null; the declarations come straight from CodeTextHelper.
            engine = null;
            return CodeTextHelper.ReadDeclarations(path);
        }

        private static string GetRelativePath(string root, string file)
        {
            // Trailing separators are trimmed from the root before its length is taken, so
            // "C:\src\" and "C:\src" both cut "C:\src\a\b.c" to "a\b.c"; the file must lie under
            // the root.
            return file.Substring(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1);
        }

        /// <summary>
        /// The C/C++ source and header extensions, compared ignoring case.
        /// </summary>
        private static bool IsSupportedExtension(string path)
        {
            string extension = Path.GetExtension(path);
            // The file's extension, with its leading dot, is matched against four entries looked
            // up from StringTable.
            return new[] { 2110, 16916, 104818, 16928 }.Any(id => string.Equals(extension, global::StringTable.StringTable.Lookup(id), StringComparison.OrdinalIgnoreCase));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CancelScan()
        {
            CancellationTokenSource cts = null;

            // The source is taken and the field cleared under the lock, so only one caller cancels
            // and disposes a given source; the cancel itself runs outside the lock.
            lock (syncLock)
            {
                cts = loadCancellation;
                loadCancellation = null;
            }

            if (cts != null)
            {
                try
                {
                    // Exceptions thrown by cancellation callbacks are swallowed, and the finally
                    // block disposes the source either way.
                    cts.Cancel();
                }
                catch
                {
                }
                finally
                {
                    cts.Dispose();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ParseSession PickNextScanJob()
        {
            ParseSession best = null;
            // sessionsByPath is read here without taking syncLock.
            foreach (var item in sessionsByPath.Values)
            {
                if (!item.GetIsRunning() || item.GetIsCancelled() || item.GetIsComplete())
                {
                    continue;
                }

                // The highest processed count wins, ties going to the highest total count: with
                // all counts at 0 and totals 1 to 5, the session with total 5, the last file
                // queued, is chosen.
                if (best == null
                    || item.GetProcessedCount() > best.GetProcessedCount()
                    || (item.GetProcessedCount() == best.GetProcessedCount() && item.GetTotalCount() > best.GetTotalCount()))
                {
                    best = item;
                }
            }

            if (best != null)
            {
                // The chosen session is marked not running and cancelled, which keeps it out of
                // later calls; null is returned once none qualify.
                best.SetIsRunning(false);
                best.SetIsCancelled(true);
            }

            return best;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // While isBusy is set, selection changes leave the preview and history untouched.
            if (isBusy)
            {
                return;
            }

            // Cached results from the last preview are cleared on every real selection change.
            lastDeclarations = null;
            lastDocument = null;
            lastTitle = null;

            // A selection that is not a TreeNodeViewModel, including null, clears the file path
            // and status and hides the browser.
            if (!(e.NewValue is TreeNodeViewModel selectedItem))
            {
                SelectedFilePath = null;
                UpdateStatusText(null);
                ShowStatusMessage(null, null);
                LoadPreview(CodeHtmlRenderer.RenderError("// Parsing..."));
                browserHost.Visibility = Visibility.Collapsed;
                return;
            }

            // Identifier nodes are checked first: they get a dependency tree rendered with
            // FindDeclarationSource as the resolver and a status of "file • context".
            if (!string.IsNullOrWhiteSpace(selectedItem.GetIdentifier()))
            {
                browserHost.Visibility = Visibility.Visible;
                PushHistory(selectedItem);
                var document = selectedItem.GetDocument();
                SelectedFilePath = document?.GetFullPath();
                string fileName = document == null ? string.Empty : Path.GetFileName(document.GetFullPath());
                string sourceContext = selectedItem.GetToolTip() ?? "Raw";
                if (StatusText != null)
                {
                    StatusText.Text = string.IsNullOrEmpty(fileName)
                        ? sourceContext
                        : fileName + " • " + sourceContext;
                }
                ShowStatusMessage(document, sourceContext);
                LoadPreview(CodeHtmlRenderer.RenderDependencyTree(selectedItem.GetIdentifier(), FindDeclarationSource));
                return;
            }

            // File nodes show the whole file through LoadFilePreview.
            if (selectedItem.GetSourceItem() != null)
            {
                browserHost.Visibility = Visibility.Visible;
                PushHistory(selectedItem);
                SelectedFilePath = selectedItem.GetSourceItem().GetFullPath();
                LoadFilePreview(selectedItem.GetSourceItem());
                return;
            }

            // In group-by-name mode the annotations are shown directly and no parse job is
            // started.
            if (groupByName && selectedItem.GetAnnotations() != null)
            {
                browserHost.Visibility = Visibility.Visible;
                PushHistory(selectedItem);
                SelectedFilePath = null;
                ShowDeclarations(selectedItem.GetAnnotations(), selectedItem.GetToolTip() ?? "Declaration", selectedItem.GetDocument());
                return;
            }

            if (selectedItem.GetAnnotations() != null && selectedItem.GetAnnotations().Count == 1)
            {
                var declaration = selectedItem.GetAnnotations()[0];
                // Only a single declaration of one of these five callable kinds gets a line-range
                // snippet.
                if (declaration.GetMemberKind() == "function"
                    || declaration.GetMemberKind() == "procedure"
                    || declaration.GetMemberKind() == "constructor"
                    || declaration.GetMemberKind() == "destructor"
                    || declaration.GetMemberKind() == "operator")
                {
                    browserHost.Visibility = Visibility.Visible;
                    PushHistory(selectedItem);
                    var document = selectedItem.GetDocument();
                    SelectedFilePath = document?.GetFullPath();
                    // A parse job starts only for a document that is neither parsed nor failed, so
                    // a failed document is not retried.
                    if (document != null && !document.IsParsed && !document.HasFailed)
                    {
                        StartParseJob(document.GetFullPath());
                    }

                    if (document != null && declaration.GetLine() > 0 && declaration.GetEndLine() >= declaration.GetLine())
                    {
                        try
                        {
                            var lines = File.ReadAllLines(document.GetFullPath(), Encoding.UTF8);
                            int first = Math.Max(0, declaration.GetLine() - 1);
                            int last = Math.Min(lines.Length - 1, declaration.GetEndLine() - 1);
                            var sb = new StringBuilder();
                            for (int i = first; i <= last; i++)
                            {
                                sb.AppendLine(lines[i]);
                            }

                            string snippet = sb.ToString();
                            string fileName = Path.GetFileName(document.GetFullPath());
                            UpdateStatusText(document);
                            ShowStatusMessage(document, selectedItem.GetToolTip() ?? "Declaration Only");
                            LoadPreview(CodeHtmlRenderer.RenderCodeListing(fileName + " • Lines " + declaration.GetLine() + "-" + declaration.GetEndLine() + global::StringTable.StringTable.Lookup(2302), snippet));
                            return;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Any read failure above falls through to here; a node with children then shows
            // nothing new and adds no history entry.
            if (selectedItem.Children != null && selectedItem.Children.Count > 0)
            {
                return;
            }

            // Remaining nodes with annotations list their declarations, starting a parse first
            // when the document needs one.
            if (selectedItem.GetAnnotations() != null)
            {
                browserHost.Visibility = Visibility.Visible;
                PushHistory(selectedItem);
                var document = selectedItem.GetDocument();
                SelectedFilePath = document?.GetFullPath();
                if (document != null && !document.IsParsed && !document.HasFailed)
                {
                    StartParseJob(document.GetFullPath());
                }

                ShowDeclarations(selectedItem.GetAnnotations(), selectedItem.GetToolTip() ?? "Declaration Only", document);
                return;
            }

            // Nodes that match none of the cases above fall back to the parsing placeholder.
            UpdateStatusText(null);
            ShowStatusMessage(null, null);
            LoadPreview(CodeHtmlRenderer.RenderError("// Parsing..."));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnTreeMouseDown(object sender, MouseButtonEventArgs e)
        {
            // selectedNode is cleared first, so a click outside any item leaves it null and the
            // menu handlers fall back to the tree's selection.
            selectedNode = null;
            System.Windows.Controls.TreeViewItem treeViewItem = FindAncestor<System.Windows.Controls.TreeViewItem>(e.OriginalSource as DependencyObject);
            if (treeViewItem == null)
            {
                return;
            }

            // The item under the pointer is focused, selected and captured before the context menu
            // opens, so the menu acts on it; marking the event handled stops the tree's default
            // handling.
            treeViewItem.Focus();
            treeViewItem.IsSelected = true;
            selectedNode = treeViewItem.DataContext as TreeNodeViewModel;
            e.Handled = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsSingleFunctionNode(TreeNodeViewModel node)
        {
            // This accepts only function and procedure, a narrower set than the five kinds that
            // get snippet previews.
            return node != null
                && node.GetAnnotations() != null
                && node.GetAnnotations().Count == 1
                && (node.GetAnnotations()[0].GetMemberKind() == "function"
                    || node.GetAnnotations()[0].GetMemberKind() == "procedure");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            var node = selectedNode ?? navigationTree.SelectedItem as TreeNodeViewModel;
            bool canExportDeclaration = IsSingleFunctionNode(node);
            // Export applies to file nodes, directories and nodes with at least one annotation.
            bool canExport = node != null
                && (node.GetSourceItem() != null || node.GetIsDirectory() || (node.GetAnnotations() != null && node.GetAnnotations().Count > 0));
            bool isMainFile = node != null && node.GetIsSelected();

            if (exportDeclarationMenuItem != null)
            {
                exportDeclarationMenuItem.Visibility = canExportDeclaration ? Visibility.Visible : Visibility.Collapsed;
                exportDeclarationMenuItem.IsEnabled = canExportDeclaration;
            }
            if (exportMenuItem != null)
            {
                exportMenuItem.Header = "Export";
                exportMenuItem.IsEnabled = canExport;
                exportMenuItem.Visibility = Visibility.Visible;
            }
            if (exportContainingFolderMenuItem != null)
            {
                exportContainingFolderMenuItem.Visibility = isMainFile ? Visibility.Visible : Visibility.Collapsed;
            }

            // Marking the event handled stops the menu from opening when neither export nor folder
            // export applies.
            if (!canExport && !isMainFile)
            {
                e.Handled = true;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExportAsFolderClicked(object sender, RoutedEventArgs e)
        {
            var node = selectedNode ?? navigationTree.SelectedItem as TreeNodeViewModel;
            // Folder export needs a node with a source file behind it.
            if (node == null || node.GetSourceItem() == null)
            {
                return;
            }

            ExportNodeAsFolder(node);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExportNodeClicked(object sender, RoutedEventArgs e)
        {
            var node = selectedNode ?? navigationTree.SelectedItem as TreeNodeViewModel;
            if (node == null)
            {
                return;
            }

            // Directories are checked before files, and files before annotations; a node with none
            // of these does nothing.
            if (node.GetIsDirectory())
            {
                ExportNodeFolder(node);
                return;
            }

            if (node.GetSourceItem() != null)
            {
                ExportFileNode(node);
                return;
            }

            if (node.GetAnnotations() != null && node.GetAnnotations().Count > 0)
            {
                ExportDeclarations(node);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnExportDeclarationClicked(object sender, RoutedEventArgs e)
        {
            var node = selectedNode ?? navigationTree.SelectedItem as TreeNodeViewModel;
            if (node == null)
            {
                return;
            }

            ExportDeclarationPage(node);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ExportDeclarationPage(TreeNodeViewModel node)
        {
            if (node == null || node.GetAnnotations() == null || node.GetAnnotations().Count == 0)
            {
                return;
            }

            // The file name comes from the first annotation's declared name; a blank name ends the
            // export before any dialog opens.
            var name = CodeTextHelper.ExtractDeclaredName(node.GetAnnotations()[0].DeclarationText);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Text file (*.txt)|*.txt|All Files (*.*)|*.*",
                FileName = name + ".txt",
                InitialDirectory = !string.IsNullOrWhiteSpace(lastDirectory) && Directory.Exists(lastDirectory)
                    ? lastDirectory
                    : node.GetDocument() != null ? Path.GetDirectoryName(node.GetDocument().GetFullPath()) : null,
            };

            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                try
                {
                    // The rendered page is normalized and written as UTF-8. Any failure in
                    // rendering, normalizing or writing is reported in a message box, and
                    // cancelling the dialog writes nothing.
                    var output = NormalizeOutput(
                        CodeHtmlRenderer.RenderDocumentPage(node, FindDeclarationSource));
                    File.WriteAllText(dialog.FileName, output, Encoding.UTF8);
                    MessageBox.Show(
                        Window.GetWindow(this),
                        "Declaration body saved to " + dialog.FileName,
                        "Export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        Window.GetWindow(this),
                        "Export failed: " + ex.Message,
                        "Export",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }
    }
}
