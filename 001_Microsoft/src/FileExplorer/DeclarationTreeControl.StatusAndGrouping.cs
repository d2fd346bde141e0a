/*
 * Drives the status line and HTML preview for a declaration tree, and rebuilds that tree either
 * per directory or grouped by declaration kind across all loaded documents. ShowSelectedItem sends
 * a selected node to ShowDeclarations when it carries annotations, or to ShowFile when it has a
 * source document. ShowDeclarations caches its arguments so later option changes or an empty
 * selection can redraw the same view. ToggleGroupMode flips groupByName, resets navigation history
 * and calls RefreshTree, which picks the matching RebuildTree overload. StartParseJob updates a
 * session under syncLock and wakes the loader only after leaving the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms.Integration;
using ApiDocs;
using Declarations;
using Sessions;
using Explorer.Tree;
using Parsing;
using Microsoft.VisualStudio.Shell;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : UserControl
    {
        private void ShowDeclarations(List<Declaration> declarations, string title, ParsedDocument document)
        {
            // The cached arguments let ShowSelectedItem redraw this exact view when the tree has
            // no selection.
            lastDeclarations = declarations;
            lastTitle = title;
            lastDocument = document;
            if (StatusText != null)
            {
                // In grouped mode a non-blank relative path wins, otherwise the bare file name of
                // the full path is used; with no document the name is empty and the status shows
                // the title alone.
                string fileName = document != null ?
                    (groupByName && !string.IsNullOrWhiteSpace(document.RelativePath) ? document.RelativePath : Path.GetFileName(document.GetFullPath()))
                    : string.Empty;
                StatusText.Text = string.IsNullOrEmpty(fileName) ? title : fileName + StringTable.StringTable.Lookup(2172) + title;
            }

            // A null list and an empty list both take this branch, and the status message is still
            // set before the error preview.
            if (declarations == null || declarations.Count == 0)
            {
                ShowStatusMessage(document, title);
                LoadPreview(CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(16240)));
                return;
            }

            ShowStatusMessage(document, title);
            // IsChecked is a nullable bool, so only an explicit true filters; null renders
            // unfiltered.
            bool filtered = FilterCheckBox != null && FilterCheckBox.IsChecked == true;
            LoadPreview(CodeHtmlRenderer.RenderDocument(title, document, declarations, filtered));
        }

        private void OnOptionChanged(object sender, RoutedEventArgs e)
        {
            // The grouped tree applies the filter itself, so it is rebuilt; the ungrouped tree is
            // left as is and only the preview is redrawn.
            if (groupByName) RefreshTree();
            ShowSelectedItem();
        }

        private void ShowSelectedItem()
        {
            // A null selection or an item that is not a TreeNodeViewModel falls back to the cached
            // view, if one exists.
            if (!(navigationTree.SelectedItem is TreeNodeViewModel node))
            {
                if (lastDeclarations != null)
                {
                    ShowDeclarations(lastDeclarations, lastTitle, lastDocument);
                }
                return;
            }

            // Annotations are checked first, so a node with both annotations and a source item
            // shows its declarations; a null tooltip gives a default title.
            if (node.GetAnnotations() != null)
            {
                ShowDeclarations(node.GetAnnotations(), node.GetToolTip() ?? StringTable.StringTable.Lookup(2308), node.GetDocument());
                return;
            }

            if (node.GetSourceItem() != null)
            {
                ShowFile(node.GetSourceItem());
            }
        }

        private void StartParseJob(string path)
        {
            SemaphoreSlim signal = null;
            lock (syncLock)
            {
                // A missing, complete or cancelled session returns early and releases no signal.
                if (!sessionsByPath.TryGetValue(path, out ParseSession session) ||
                    session.GetIsComplete() ||
                    session.GetIsCancelled())
                {
                    return;
                }

                // jobCounter is incremented before use; if it was 4, it becomes 5, the processed
                // count is set to 1000005 and the total count to 5.
                session.SetProcessedCount(1000000 + ++jobCounter);
                session.SetTotalCount(jobCounter);
                session.SetIsRunning(true);
                signal = loadSignal;
            }

            // The signal is copied inside the lock and released after leaving it; if loadSignal
            // was null, nothing is released.
            signal?.Release();
        }

        private void ShowFile(ParsedDocument document)
        {
            // A null document clears the status line and both status calls get null before the
            // error preview loads.
            if (document == null)
            {
                UpdateStatusText(null);
                ShowStatusMessage(null, null);
                LoadPreview(CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(1642)));
                return;
            }

            UpdateStatusText(document);
            ShowStatusMessage(document, null);

            // The checks run in a fixed order: failed, then not parsed, then no declarations, so
            // each document gets exactly one error message.
            if (document.HasFailed)
            {
                LoadPreview(CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(16266)));
                return;
            }

            if (!document.IsParsed)
            {
                LoadPreview(CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(16312)));
                return;
            }

            if (document.Declarations.Count == 0)
            {
                LoadPreview(CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(16352)));
                return;
            }

            // Only a parsed document with at least one declaration reaches the full render.
            LoadPreview(CodeHtmlRenderer.RenderDeclarations(
                document,
                FilterCheckBox != null && FilterCheckBox.IsChecked == true,
                false));
        }

        private void UpdateCounts()
        {
            // For example, 10 files with 2 pending, 3 parsing and 1 failed give the arguments 10,
            // 5, 3, 1. The second argument is pending plus parsing.
            int loading = documents.Count(file => file.IsPending);
            int parsing = documents.Count(file => file.IsParsing);
            int failed = documents.Count(file => file.HasFailed);
            // The busy flag passed on is true only when at least one document has failed;
            // SetStatus uses it for the cursor and the tooltip.
            SetStatus(
                string.Format(
                    StringTable.StringTable.Lookup(16398),
                    documents.Count,
                    loading + parsing,
                    parsing,
                    failed),
                failed > 0);
        }
        private void SetStatus(string text, bool busy)
        {
            StatusText.Text = text;
            if (groupToggleButton != null)
            {
                // Ready requires at least one file, and no file may be pending or parsing.
                bool ready = !busy &&
                    documents.Count > 0 &&
                    documents.All(x => !x.IsPending && !x.IsParsing);

                // The tooltip picks one of three strings: a not-ready text, or the grouped or
                // ungrouped hint.
                groupToggleButton.ToolTip = ready
                    ? (groupByName ? StringTable.StringTable.Lookup(16520) : StringTable.StringTable.Lookup(16502))
                    : StringTable.StringTable.Lookup(16466);
            }

            // The tree is disabled while there are no documents, even if busy is false.
            navigationTree.IsEnabled = documents.Count > 0;
            Cursor = busy ? Cursors.AppStarting : Cursors.Arrow;
        }
        private void UpdateToggleButton(bool grouped)
        {
            // Without a toggle button there is nothing to update.
            if (groupToggleButton == null)
            {
                return;
            }

            groupToggleButton.Content = CreateGroupToggleIcon(grouped);
            groupToggleButton.ToolTip = grouped
                ? StringTable.StringTable.Lookup(16520)
                : StringTable.StringTable.Lookup(16502);
        }

        private void ToggleGroupMode()
        {
            // The mode only changes when files exist and none is still pending or parsing.
            if (documents.Count == 0 || documents.Any(file => file.IsPending || file.IsParsing))
            {
                return;
            }

            groupByName = !groupByName;
            UpdateToggleButton(groupByName);
            // Grouped mode removes the tree's context menu, and ungrouped mode restores
            // treeContextMenu.
            navigationTree.ContextMenu = groupByName ? null : treeContextMenu;
            // History is cleared and the index set to -1 before UpdateNavigationButtons, so the
            // buttons reflect an empty history.
            navigationHistory.Clear();
            historyIndex = -1;
            UpdateNavigationButtons();
            RefreshTree();
            if (groupByName)
            {
                // Entering grouped mode hides the browser host and replaces the status text until
                // a node is chosen.
                browserHost.Visibility = System.Windows.Visibility.Collapsed;
                StatusText.Text = StringTable.StringTable.Lookup(16538);
                LoadPreview(CodeHtmlRenderer.RenderError(StringTable.StringTable.Lookup(16550)));
            }
        }

        private void RefreshTree()
        {
            // isBusy stays true for the whole rebuild and is reset in the finally block even if a
            // rebuild throws.
            isBusy = true;
            try
            {
                if (groupByName)
                {
                    RebuildTree();
                    return;
                }

                RebuildTree(lastDirectory);
            }
            finally
            {
                isBusy = false;
            }
        }

        private void RebuildTree()
        {
            // Both collections are cleared first, so every early return below leaves an empty
            // tree.
            rootNodes.Clear();
            nodesByPath.Clear();

            // Each declaration is paired with its document, and documents without declarations are
            // skipped.
            var items = documents
                .Where(x => x.Declarations.Any())
                .SelectMany(file => file.Declarations.Select(declaration => new DeclarationItem(declaration, file)))
                .ToList();
            if (IsFilterChecked)
            {
                items = items.Where(item => ContainsDeclaration(item.Declaration(), item.Document().Declarations)).ToList();
            }

            // This check comes before the search filter, so a search that matches nothing still
            // continues; each Add method then returns without adding a group.
            if (items.Count == 0)
            {
                return;
            }

            var filter = searchBox != null ? searchBox.Text.Trim() : string.Empty;
            if (!string.IsNullOrWhiteSpace(filter))
            {
                items = items.Where(item => GetDisplayText(item.Declaration()).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            }

            // Kinds are compared as exact strings. A declaration whose kind matches none of these
            // buckets appears in no group, while secondNamed accepts two kinds. The queries are
            // lazy and run inside the Add methods.
            IEnumerable<DeclarationItem> firstFlat = items.Where(item => item.Declaration().GetKind() == StringTable.StringTable.Lookup(2254));
            IEnumerable<DeclarationItem> secondFlat = items.Where(item => item.Declaration().GetKind() == StringTable.StringTable.Lookup(2198));

            var firstNamed = items.Where(item => item.Declaration().GetKind() == StringTable.StringTable.Lookup(155));
            var secondNamed = items.Where(
                item => item.Declaration().GetKind() == StringTable.StringTable.Lookup(55)
                    || item.Declaration().GetKind() == StringTable.StringTable.Lookup(161));
            var thirdNamed = items.Where(item => item.Declaration().GetKind() == StringTable.StringTable.Lookup(157));
            var fourthNamed = items.Where(item => item.Declaration().GetKind() == StringTable.StringTable.Lookup(149));

            // Groups are appended in this order, then SortNodesRecursive is applied to the whole
            // root list.
            AddFlatGroup(StringTable.StringTable.Lookup(16586), StringTable.StringTable.Lookup(2254), firstFlat);
            AddFlatGroup(StringTable.StringTable.Lookup(16598), StringTable.StringTable.Lookup(2198), secondFlat);
            AddNamedGroups(StringTable.StringTable.Lookup(16606), StringTable.StringTable.Lookup(16618), firstNamed);
            AddNamedGroups(StringTable.StringTable.Lookup(16638), StringTable.StringTable.Lookup(16650), secondNamed);
            AddNamedGroups(StringTable.StringTable.Lookup(16670), StringTable.StringTable.Lookup(16686), thirdNamed);
            AddNamedGroups(StringTable.StringTable.Lookup(16704), StringTable.StringTable.Lookup(16720), fourthNamed);

            SortNodesRecursive(rootNodes);
        }

        private void AddFlatGroup(string groupName, string iconKey, IEnumerable<DeclarationItem> entries)
        {
            // Entries are sorted by display text ignoring case, and an empty bucket adds no group
            // node.
            var sorted = entries.OrderBy(item => GetDisplayText(item.Declaration()), StringComparer.OrdinalIgnoreCase).ToList();
            if (sorted.Count == 0)
            {
                return;
            }
            // The header count is the number of entries, e.g. three declarations give a count of
            // 3.
            var group = TreeNodeViewModel.Create(
                string.Format(StringTable.StringTable.Lookup(16734), groupName, sorted.Count),
                GetIcon(iconKey),
                sorted.Select(item => item.Declaration()).ToList(),
                null,
                groupName);
            group.IsExpanded = true;
            foreach (var item in sorted)
            {
                var node = BuildDeclarationNode(item.Declaration(), item.Document().Declarations, item.Document());
                // With the filter on, each built node is pruned against its own document's
                // declarations.
                if (IsFilterChecked)
                {
                    PruneNonMatchingNodes(node, item.Document().Declarations);
                }

                node.SetToolTip(groupName + StringTable.StringTable.Lookup(16756) + GetBaseTypeName(item.Declaration()));
                group.Children.Add(node);
            }

            rootNodes.Add(group);
        }
        private void AddNamedGroups(string groupName, string iconKey, IEnumerable<DeclarationItem> entries)
        {
            // Grouping is ordinal and case-sensitive while ordering ignores case, so "Foo" and
            // "foo" form two adjacent groups. The header counts distinct names, not declarations:
            // names A, A, B give 2.
            var groups = entries.GroupBy(item => GetDisplayText(item.Declaration()), StringComparer.Ordinal).OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase).ToList();
            if (groups.Count == 0)
            {
                return;
            }
            var parent = TreeNodeViewModel.Create(
                string.Format(StringTable.StringTable.Lookup(16734), groupName, groups.Count),
                GetIcon(iconKey),
                groups.SelectMany(group => group.Select(item => item.Declaration())).ToList(),
                null,
                groupName);
            parent.IsExpanded = true;
            foreach (var group in groups)
            {
                // The label, icon and document come from the first item, even when a group spans
                // several documents.
                var first = group.First();
                var kind = first.Declaration().GetMemberKind();
                var baseTypeName = GetBaseTypeName(first.Declaration());
                var count = group.Count();
                var label = FormatKindPrefix(kind, baseTypeName);
                // The count suffix is added only for duplicated names, e.g. a name found twice
                // gets the suffix formatted with 2.
                if (count > 1)
                {
                    label += string.Format(StringTable.StringTable.Lookup(16766), count);
                }

                var node = TreeNodeViewModel.Create(label, GetIcon(kind), group.Select(item => item.Declaration()).ToList(), first.Document(), groupName + StringTable.StringTable.Lookup(16756) + baseTypeName);
                parent.Children.Add(node);
            }

            rootNodes.Add(parent);
        }
    }
}
