/*
 * Reveals and selects nodes of a WPF declaration tree and drives a hosted Windows Forms browser
 * document. SelectNode and SelectPath locate a TreeNodeViewModel (by bracketed name prefix or
 * through nodesByPath), expand the model chain down to it, then defer RevealNode to ContextIdle so
 * it can walk the generated TreeViewItem containers level by level. FindPath builds the
 * root-to-target chain that both ExpandAncestors and RevealNode rely on. PasteIntoBrowserDocument
 * focuses the browser, blurs the active DOM element, makes late-bound calls on the document and
 * then issues a Paste command, with every step written through AppendLog to a text file in the
 * temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Explorer.Tree;
namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : UserControl
    {
        /// <summary>
        /// Returns false when no DOM is loaded or the outer try catches an exception. Otherwise it
        /// returns true once Paste has been issued, even if the inner DOM step failed, because that
        /// inner failure is only logged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool PasteIntoBrowserDocument()
        {
            try
            {
                System.Windows.Forms.HtmlDocument document = browser.Document;
                if (document == null || document.DomDocument == null)
                {
                    AppendLog("[RJP-DIAG] WebBrowser.Document veya DomDocument null. HTML belge yüklenmemiş olabilir.");
                    return false;
                }
                AppendLog("[RJP-DIAG] WebBrowser bekleme tamam — Document.DomDocument hazır. URL=" + (document.Url != null ? document.Url.ToString() : "(null)") + " Body.TagName=" + (document.Body != null ? document.Body.TagName : "(null)") + " | Body.InnerText uzunluk=" + (document.Body != null && document.Body.InnerText != null ? document.Body.InnerText.Length.ToString() : "(null)"));
                browser.Focus();
                document.Focus();
                AppendLog("[RJP-DIAG] Iframe içine tıklama simülasyonu yapıldı, HTML editable yapıldı, focus verildi.");
                // This inner try keeps a failure in the blur or the late-bound calls from skipping
                // the Paste command below.
                try
                {
                    dynamic domDocument = document.DomDocument;
                    if (domDocument.activeElement != null)
                    {
                        domDocument.activeElement.blur();
                        AppendLog("[RJP-DIAG] document.activeElement bulundu ve blur() edildi.");
                    }
                    object documentObject = domDocument;
                    // Late-bound reflection on the COM document: a property whose name comes from
                    // StringTable.Lookup is read, a method is invoked on its result, and two more
                    // methods are invoked on that returned object, the first with a single true
                    // argument. Each null result is logged and ends this step.
                    object container = documentObject.GetType().InvokeMember(StringTable.StringTable.Lookup(41818), BindingFlags.GetProperty, null, documentObject, null);
                    if (container != null)
                    {
                        object range = container.GetType().InvokeMember(StringTable.StringTable.Lookup(41830), BindingFlags.InvokeMethod, null, container, null);
                        if (range != null)
                        {
                            range.GetType().InvokeMember(StringTable.StringTable.Lookup(41864), BindingFlags.InvokeMethod, null, range, new object[] { true });
                            range.GetType().InvokeMember(StringTable.StringTable.Lookup(41884), BindingFlags.InvokeMethod, null, range, null);
                            AppendLog(StringTable.StringTable.Lookup(41900));
                        }
                        else
                        {
                            AppendLog(StringTable.StringTable.Lookup(42016));
                        }
                    }
                    else
                    {
                        AppendLog(StringTable.StringTable.Lookup(42152));
                    }
                }
                catch (Exception exc)
                {
                    AppendLog("[RJP-DIAG] DOM activeElement.blur() hatası: " + exc.GetType().FullName + ": " + exc.Message);
                }
                // Runs whatever the inner block did. The second argument is
                // HtmlDocument.ExecCommand's showUI flag.
                document.ExecCommand("Paste", true, null);
                AppendLog("[RJP-DIAG] ExecCommand('Paste') invoke edildi (interop.SHDocVw).");
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("[RJP-DIAG] Document() veya ExecCommand(\"Paste\") dahili hatasıyla düştü: " + ex.GetType().FullName + ": " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Prefixes each line with the local time as HH:mm:ss.fff, so "x" becomes something like
        /// "14:03:07.250 x", and appends it with UTF-8 to a fixed file name under Path.GetTempPath.
        /// Any I/O exception is swallowed so that logging can never break the caller.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AppendLog(string message)
        {
            try
            {
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + message;
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "drabelix_jestpoint_paste_diag.txt"), line + Environment.NewLine, Encoding.UTF8);
            }
            catch
            {
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnGoToSourceClicked(object sender, EventArgs e)
        {
            // Navigation happens only for a positive contextLine and a non-blank contextFilePath.
            // Otherwise the tick does nothing.
            if (contextLine > 0 && !string.IsNullOrWhiteSpace(contextFilePath))
            {
                NavigateToSource(contextFilePath, contextLine);
            }
        }
        /// <summary>
        /// Calls the page's setVisible script function with value. A null Document skips the call
        /// through ?., and script errors are swallowed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InvokeSetVisible(string value)
        {
            try
            {
                browser.Document?.InvokeScript("setVisible", new object[] { value });
            }
            catch
            {
            }
        }
        /// <summary>
        /// Finds the first node in depth-first preorder whose Name starts with "(", "[" or "{"
        /// directly followed by name, ignoring case. For example, "Foo" matches "(foo bar)" or
        /// "[FOO]" but not "Foo". Unlike SelectPath, it also expands the match's direct children in
        /// the model.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void SelectNode(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || navigationTree == null)
            {
                return;
            }
            string parenPrefix = "(" + name;
            string bracketPrefix = "[" + name;
            string bracePrefix = "{" + name;
            TreeNodeViewModel found = FindNode(rootNodes, (TreeNodeViewModel node) => (node.Name != null && node.Name.StartsWith(parenPrefix, StringComparison.OrdinalIgnoreCase)) || (node.Name != null && node.Name.StartsWith(bracketPrefix, StringComparison.OrdinalIgnoreCase)) || (node.Name != null && node.Name.StartsWith(bracePrefix, StringComparison.OrdinalIgnoreCase)));
            if (found != null)
            {
                found.IsExpanded = true;
                foreach (TreeNodeViewModel child in found.Children)
                {
                    child.IsExpanded = true;
                }
                ExpandAncestors(found);
                // The model's IsExpanded changes only produce TreeViewItem containers after a
                // layout pass, so RevealNode is queued at ContextIdle to run after that work.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (Action)delegate
                {
                    RevealNode(found);
                });
            }
        }
        /// <summary>
        /// Selects the file node loaded from this path, if the tree has one.
        /// </summary>
        internal void SelectPath(string path)
        {
            // GetFullPath normalizes the path so relative or differently formed paths hit the same
            // key as the loaded file.
            if (string.IsNullOrWhiteSpace(path) || !nodesByPath.TryGetValue(Path.GetFullPath(path), out TreeNodeViewModel node))
            {
                return;
            }
            ExpandAncestors(node);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, (Action)delegate
            {
                RevealNode(node);
            });
        }
        /// <summary>
        /// Depth-first preorder search in which the first match wins, including matches among
        /// top-level nodes before their children. It returns null for an empty collection or when
        /// nothing matches.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static TreeNodeViewModel FindNode(IEnumerable<TreeNodeViewModel> nodes, Func<TreeNodeViewModel, bool> predicate)
        {
            foreach (TreeNodeViewModel node in nodes)
            {
                if (predicate(node))
                {
                    return node;
                }
                if (node.Children != null && node.Children.Count > 0)
                {
                    TreeNodeViewModel match = FindNode(node.Children, predicate);
                    if (match != null)
                    {
                        return match;
                    }
                }
            }
            return null;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ExpandAncestors(TreeNodeViewModel target)
        {
            // The target itself is included because FindPath adds it, so it is expanded too. If
            // the target is not under rootNodes, nothing changes.
            List<TreeNodeViewModel> path = new List<TreeNodeViewModel>();
            FindPath(rootNodes, target, path);
            foreach (TreeNodeViewModel node in path)
            {
                node.IsExpanded = true;
            }
        }
        /// <summary>
        /// Backtracking search that compares nodes by reference. When it returns true, path holds
        /// the chain from the root to the target inclusive; for targets A &gt; B &gt; C it yields
        /// [A, B, C]. When it returns false, each pushed parent has been popped, so path is left as
        /// it was on entry. Non-matching leaves are never pushed.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool FindPath(IEnumerable<TreeNodeViewModel> nodes, TreeNodeViewModel target, List<TreeNodeViewModel> path)
        {
            foreach (TreeNodeViewModel node in nodes)
            {
                if (node == target)
                {
                    path.Add(node);
                    return true;
                }
                if (node.Children != null && node.Children.Count > 0)
                {
                    path.Add(node);
                    if (FindPath(node.Children, target, path))
                    {
                        return true;
                    }
                    path.RemoveAt(path.Count - 1);
                }
            }
            return false;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RevealNode(TreeNodeViewModel target)
        {
            // Reveals the target in the visual tree by descending the model path one ItemsControl
            // at a time, starting from navigationTree.
            if (navigationTree == null)
            {
                return;
            }
            List<TreeNodeViewModel> path = new List<TreeNodeViewModel>();
            if (!FindPath(rootNodes, target, path) || path.Count == 0)
            {
                return;
            }
            ItemsControl parent = navigationTree;
            System.Windows.Controls.TreeViewItem targetItem = null;
            for (int i = 0; i < path.Count; i++)
            {
                // ApplyTemplate and UpdateLayout force this level to generate its item containers
                // before it is queried.
                parent.ApplyTemplate();
                parent.UpdateLayout();
                System.Windows.Controls.TreeViewItem item = parent.ItemContainerGenerator.ContainerFromItem(path[i]) as System.Windows.Controls.TreeViewItem;
                if (item == null)
                {
                    // Under virtualization, an off-screen item has no container.
                    // BringIndexIntoViewPublic realizes it, and the query is then retried after
                    // another layout.
                    VirtualizingStackPanel panel = FindVisualChild<VirtualizingStackPanel>(parent);
                    if (panel != null)
                    {
                        int index = parent.Items.IndexOf(path[i]);
                        if (index >= 0)
                        {
                            panel.BringIndexIntoViewPublic(index);
                            parent.UpdateLayout();
                            item = parent.ItemContainerGenerator.ContainerFromItem(path[i]) as System.Windows.Controls.TreeViewItem;
                        }
                    }
                    if (item == null)
                    {
                        // Stops descending. targetItem keeps the deepest container reached, and
                        // that ancestor is the one selected below.
                        break;
                    }
                }
                item.IsExpanded = true;
                targetItem = item;
                parent = item;
            }
            if (targetItem != null)
            {
                targetItem.IsExpanded = true;
                targetItem.UpdateLayout();
                // Only children whose containers already exist are expanded, since OfType drops
                // the null results for unrealized items.
                foreach (System.Windows.Controls.TreeViewItem childItem in targetItem.Items.Cast<object>().Select((childData) => targetItem.ItemContainerGenerator.ContainerFromItem(childData)).OfType<System.Windows.Controls.TreeViewItem>())
                {
                    childItem.IsExpanded = true;
                }
                // Selection, focus and BringIntoView all act on the final container, so the tree
                // scrolls to it and keyboard focus lands on it.
                targetItem.IsSelected = true;
                targetItem.Focus();
                targetItem.BringIntoView();
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree below parent, excluding parent itself, that
        /// returns the first descendant of type T or null.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }
                T descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }
            return null;
        }
    }
}
