/*
 * Builds the event drop-down for the selected designer object and reacts when another object is
 * picked in the object combo box. A click on the event box either refreshes check marks on a list
 * already loaded for the same window, object and type key, or fetches the component's events over
 * the host pipe and opens the drop-down once it is filled. Picking an object saves pending edits,
 * shows its properties and selects it in the window's designer. A stack-based file walker that
 * skips named directories sits alongside.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Field order and types follow the Win32 CHOOSECOLOR structure, and a struct's default
        /// sequential layout keeps that order for marshalling.
        /// </summary>
        private struct ColorChooserData
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public int rgbResult;
            public IntPtr lpCustColors;
            public int Flags;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public IntPtr lpTemplateName;
        }

        /// <summary>
        /// Returns true only when the box ends up with at least one item. A blank type, a missing
        /// module or any exception clears the list and the loaded key, while a stale result returns
        /// false and leaves both untouched.
        /// </summary>
        private async Task<bool> LoadEventListAsync(string objectType)
        {
            if (string.IsNullOrWhiteSpace(objectType))
            {
                eventComboBox.Items.Clear();
                loadedEventListKey = null;
                return false;
            }

            // Captured before the await so that a selection change during the pipe call can be
            // detected afterwards.
            string requestedObjectName = currentObjectName;
            try
            {
                var allMeta = WindowDesignerManager.Instance.GetAllComponentsMetadata();
                // Takes the first metadata entry whose 名称 matches the type exactly by ordinal
                // comparison; no match leaves moduleName null and ends the load.
                var compMeta = allMeta?.FirstOrDefault(item => string.Equals(item.名称, objectType, StringComparison.Ordinal));
                string moduleName = compMeta?.模块名;
                if (string.IsNullOrWhiteSpace(moduleName))
                {
                    eventComboBox.Items.Clear();
                    loadedEventListKey = null;
                    return false;
                }

                // Task.Run keeps the blocking pipe call off the UI thread; the await resumes on
                // the UI context, so the combo box can be changed afterwards.
                var items = await Task.Run(() => Designer.HostPipeClient.Instance().GetComponentEvents(moduleName, objectType));
                // If the object or its type changed while waiting, the fetched events are thrown
                // away, and because the key is not updated the next click loads again.
                if (!string.Equals(requestedObjectName, currentObjectName, StringComparison.Ordinal) ||
                    !string.Equals(objectType, GetCurrentObjectType(), StringComparison.Ordinal))
                {
                    return false;
                }

                eventComboBox.Items.Clear();
                // An event is shown checked when its WindowName is among the events already bound
                // for this window and object.
                var boundEvents = EventBindings.BindingService.GetDefaultEvents(currentWindowName, requestedObjectName, objectType);
                // The component's own events come first, the common events (IsVisible carries the
                // host's IsCommon) after the separator.
                var ownEvents = items.Where(CachedSelectors.Instance.IsOwnEvent).ToList();
                var commonEvents = items.Where(CachedSelectors.Instance.IsCommonEvent).ToList();

                foreach (var item in ownEvents)
                {
                    eventComboBox.Items.Add(new CheckableMenuItem(item, boundEvents.Contains(item.WindowName)));
                }

                // The separator is added only when both groups have items, and it is neither
                // hit-testable nor focusable, so it can't be chosen.
                if (ownEvents.Count > 0 && commonEvents.Count > 0)
                {
                    eventComboBox.Items.Add(new ComboBoxItem
                    {
                        Style = (Style)FindResource("DefaultEventSeparatorStyle"),
                        IsHitTestVisible = false,
                        Focusable = false
                    });
                }

                foreach (var item in commonEvents)
                {
                    eventComboBox.Items.Add(new CheckableMenuItem(item, boundEvents.Contains(item.WindowName)));
                }

                // Recorded only after a complete fill, so MouseDown can skip reloading for the
                // same window, object and type.
                loadedEventListKey = JoinKey(currentWindowName, requestedObjectName, objectType);
                return eventComboBox.Items.Count > 0;
            }
            catch (Exception)
            {
                eventComboBox.Items.Clear();
                loadedEventListKey = null;
                return false;
            }
        }

        /// <summary>
        /// When the key matches, the event is left unhandled so the combo box opens as usual with
        /// refreshed checks. Otherwise the click is swallowed and the drop-down is opened by code
        /// after loading, and clicks during a load are ignored.
        /// </summary>
        private async void EventComboBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string objectType = GetCurrentObjectType();
            if (string.IsNullOrWhiteSpace(objectType))
            {
                e.Handled = true;
                return;
            }

            string requestedKey = JoinKey(currentWindowName, currentObjectName, objectType);
            if (string.Equals(loadedEventListKey, requestedKey, StringComparison.Ordinal))
            {
                RefreshEventCheckStates(objectType);
                return;
            }

            e.Handled = true;
            if (isLoadingEventList)
            {
                return;
            }

            isLoadingEventList = true;
            try
            {
                if (await LoadEventListAsync(objectType))
                {
                    // 打开组合框下拉菜单
                    eventComboBox.IsDropDownOpen = true;
                }
            }
            finally
            {
                // Reset in finally so a later click can start a load even if this one threw.
                isLoadingEventList = false;
            }
        }

        // 窗口中选中一个或多个控件后，com对象下拉框选项改变时触发
        private async void objectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 如果没有选中任何对象，退出方法
            if (objectComboBox.SelectedItem == null)
                return;

            if (this.isRefreshing)
                return;

            if(objectComboBox.SelectedItem == multiSelectionItem)
                return;

            if (isLoadingObjects)
            {
                return;
            }

            // While the drop-down is open the window refresh is deferred; it runs at the end only
            // if the drop-down has closed by then, otherwise the flag stays set.
            if (objectComboBox.IsDropDownOpen)
            {
                isRefreshQueued = true;
            }

            // 先保存之前可能在编辑的Event
            CommitPendingEdits();

            String selectedText = GetObjectNameFromItem(objectComboBox.SelectedItem);

            // 如果没有选中有效文本，退出
            if (string.IsNullOrEmpty(selectedText))
            {
                return;
            }

            currentObjectName = selectedText;
            RefreshMultiSelectionItem();

            await ShowObjectProperties(selectedText);
            // When no designer is registered for the window name, the selection in the designer is
            // skipped.
            DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(currentWindowName)?.SelectByObjectName(selectedText);

            if (isRefreshQueued && !objectComboBox.IsDropDownOpen)
            {
                QueueWindowRefresh();
            }
        }

        /// <summary>
        /// Walks depth-first with an explicit stack and yields lazily. A directory's files come
        /// before anything beneath it, and subdirectories are visited in reverse listing order.
        /// </summary>
        private static IEnumerable<string> EnumerateFiles(string root, HashSet<string> skipDirs)
        {
            var pendingDirs = new Stack<string>();
            pendingDirs.Push(root);
            while (pendingDirs.Count > 0)
            {
                string dir = pendingDirs.Pop();
                string[] files;
                try
                {
                    // A directory that can't be listed is skipped whole, subdirectories included.
                    files = Directory.GetFiles(dir);
                }
                catch
                {
                    continue;
                }

                string[] subDirs;
                try
                {
                    subDirs = Directory.GetDirectories(dir);
                }
                catch
                {
                    // If only the subdirectory listing fails, the files already found are still
                    // yielded.
                    subDirs = new string[0];
                }

                foreach (string file in files)
                {
                    yield return file;
                }

                foreach (string subDir in subDirs)
                {
                    string name = Path.GetFileName(subDir);
                    // Matches on the last path segment alone, using the set's own comparer; the
                    // root is never checked.
                    if (!skipDirs.Contains(name))
                    {
                        pendingDirs.Push(subDir);
                    }
                }
            }
        }
    }
}
