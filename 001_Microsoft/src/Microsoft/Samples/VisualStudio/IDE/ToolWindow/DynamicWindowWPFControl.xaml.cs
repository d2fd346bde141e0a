/*
 * Code-behind for a tool window that shows designer components as a grouped tree and passes them
 * to the window designer through WindowDesignerRegistry. After the first Loaded event, a
 * background task fetches the component metadata and the tree is rebuilt on the UI thread, grouped
 * by category with "默认" first. Pressing a creatable item and dragging it starts placement in the
 * designer, while selecting it only marks it pending. Selection also flows the other way: the
 * registry's ComponentChanged event selects the matching node, and a flag stops that programmatic
 * selection from being echoed back to the registry.
 */
using DesignerRegistry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class DynamicWindowWPFControl : System.Windows.Controls.UserControl
    {
        #region 内部变量
        /// <summary>
        /// Bound as the tree's ItemsSource in the constructor; it is cleared and refilled in place,
        /// never replaced, so the binding stays valid.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ComponentCategory> _componentCategories;
        private WindowStatus _currentState;
        /// <summary>
        /// Item under the last left-button press, kept only while it is creatable and no drag has
        /// started; null means mouse moves are ignored.
        /// </summary>
        private ComponentItem _dragItem;
        /// <summary>
        /// Press position relative to the tree view, compared with later positions to detect the
        /// drag threshold.
        /// </summary>
        private Point _dragStartPoint;
        #endregion

        #region 启动控件
        public DynamicWindowWPFControl()
        {
            this.InitializeComponent();
            ApplyThemeColors();
            _componentCategories = new System.Collections.ObjectModel.ObservableCollection<ComponentCategory>();
            componentTreeView.ItemsSource = _componentCategories;

            // 订阅全局的组件选中事件
            WindowDesignerRegistry.ComponentChanged += (componentName) =>
            {
                // The event can arrive on any thread; SetSelectedComponent reposts itself to the
                // dispatcher when needed.
                SetSelectedComponent(componentName);
            };

            // 延迟加载组件，确保 DLL 已完全初始化
            this.Loaded += DynamicWindowWPFControl_Loaded;
        }

        private void ApplyThemeColors()
        {
            uint themeColor = GlobalConfig.GetVsThemeBackgroundColor();
            // The color is unpacked with red in the low byte, green in the next and blue in the
            // third. Example: 0x001E1E1E gives 30 per channel, so the dark branch runs.
            int r = (int)(themeColor & 0xFF);
            int g = (int)((themeColor >> 8) & 0xFF);
            int b = (int)((themeColor >> 16) & 0xFF);

            // One channel at or below 200 is enough to count as dark. Example: 0x00FFFF80 gives
            // red 128, green 255 and blue 255, so it is dark; only a background like 0x00F0F0F0,
            // with 240 in all three channels, takes the light colors.
            bool isDarkTheme = r <= 200 || g <= 200 || b <= 200;

            // 设置选中颜色
            if (isDarkTheme)
            {
                // 深色主题：使用 RGB(30,57,81) 作为选中颜色
                this.Resources["SelectedItemColor"] = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(30, 57, 81));
                this.Resources["TextForeground"] = Brushes.White;
            }
            else
            {
                // 浅色主题：使用 RGB(204,204,204) 作为选中颜色
                this.Resources["SelectedItemColor"] = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(204, 204, 204));
                this.Resources["TextForeground"] = Brushes.Black;
            }
        }

        public WindowStatus CurrentState
        {
            get { return _currentState; }
            set
            {
                // A null state is rejected with ArgumentNullException whose message comes from the
                // string table.
                if (value == null)
                {
                    throw new ArgumentNullException(StringTable.StringTable.Lookup(109734));
                }
                _currentState = value;
                _currentState.StatusChange += (a, b) => { };
            }
        }

        private void DynamicWindowWPFControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself first, so the delayed load runs once even if Loaded fires
            // again.
            this.Loaded -= DynamicWindowWPFControl_Loaded;

            //异步延迟加载组件
            _ = Task.Run(async () =>
            {
                // 等待一段时间确保 DLL 完全初始化
                await Task.Delay(200);

                // 先获取组件列表（在当前线程）
                try
                {
                    // This runs on a pool thread and ignores both the result and any exception;
                    // the UI-thread load below calls the manager again and uses its own result.
                    WindowDesignerManager.Instance.GetAllComponentsMetadata();
                }
                catch (Exception) { }

                // 然后在 UI 线程更新界面
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    // Background priority lets pending input and rendering run before the tree is
                    // rebuilt.
                    LoadComponentsDirectly();
                }));
            });
        }

        #endregion

        #region 加载所有控件
        /// <summary>
        /// Rebuilds the tree from the manager's metadata, then reselects the designer's default
        /// target.
        /// </summary>
        private void LoadComponentsDirectly()
        {
            try
            {
                // 获取组件列表
                List<WindowDesignerManager.DynamicComponentInfo> components = WindowDesignerManager.Instance.GetAllComponentsMetadata();
                // A null or empty list returns before Clear, so a tree built by an earlier call
                // stays as it was.
                if (components == null || components.Count == 0)
                {
                    return;
                }

                // Categories are only added back at the end, so an exception after this clear
                // leaves the tree empty; the catch below ignores it.
                _componentCategories.Clear();

                // 按分组组织组件
                Dictionary<string, ComponentCategory> categoryDict = new Dictionary<string, ComponentCategory>();

                // Components are added in list order, so each category keeps the order the manager
                // returned.
                for (int i = 0; i < components.Count; i++)
                {
                    WindowDesignerManager.DynamicComponentInfo comp = components[i];
                    // A null group name falls into "默认", the only category that starts expanded.
                    string groupName = comp.分组名 ?? "默认";

                    // 获取或创建分类
                    if (!categoryDict.TryGetValue(groupName, out ComponentCategory category))
                    {
                        category = new ComponentCategory
                        {
                            Name = groupName,
                            IsExpanded = groupName == "默认"
                        };
                        categoryDict[groupName] = category;
                    }

                    // 加载图标
                    BitmapSource iconImage = null;
                    if (comp.图标数据 != null && comp.图标数据.Length > 0)
                    {
                        // A decode failure is swallowed and leaves the item without an icon.
                        try
                        {
                            using (MemoryStream ms = new MemoryStream(comp.图标数据))
                            {
                                BitmapImage bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                // OnLoad decodes the whole image during EndInit, so the
                                // MemoryStream can be disposed when the using block ends.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.StreamSource = ms;
                                bitmap.EndInit();
                                // Freezing makes the bitmap read-only and usable across threads.
                                bitmap.Freeze();
                                iconImage = bitmap;
                            }
                        }
                        catch (Exception) { }
                    }

                    // An item is creatable only with a non-zero fn创建 and a name other than
                    // "自定义组件", so that entry can be selected but never dragged or marked pending.
                    string displayName = comp.名称;
                    // The "自定义组件" entry in "默认" is shown as "窗口", while ComponentName keeps the
                    // real name used for lookups and selection.
                    if (groupName == "默认" && displayName == "自定义组件")
                    {
                        displayName = "窗口";
                    }

                    // 添加组件
                    category.Components.Add(new ComponentItem
                    {
                        Name = displayName,
                        ComponentName = comp.名称,
                        CanCreate = comp.fn创建 != IntPtr.Zero && comp.名称 != "自定义组件",
                        IconImage = iconImage,
                        HeaderFile = ""
                    });
                }

                // 添加到集合（"默认" 分类放在最前面）
                foreach (ComponentCategory category in categoryDict.Values
                    .OrderBy(c => c.Name == "默认" ? 0 : 1)
                    .ThenBy(c => c.Name, StringComparer.Ordinal)
                    .ToList())
                {
                    // "默认" comes first and the rest follow in ordinal name order, so groups "B",
                    // "默认" and "A" appear as 默认, A, B.
                    _componentCategories.Add(category);
                }

                // 加载所有组件后，尝试选中设计器中当前选择的项目
                TrySelectCurrentTarget();
            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region 拖拽
        // 记录按下的组件项
        private void ComponentTreeView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 首先尝试获取被点击的 ComponentItem
            ComponentItem item = GetParent<ComponentItem>(e.OriginalSource as DependencyObject);

            // 如果是组件项且可创建，准备拖拽
            if (item != null && item.CanCreate)
            {
                // Only creatable items arm a drag; a press anywhere else, including a category
                // header, clears it.
                _dragItem = item;
                _dragStartPoint = e.GetPosition(componentTreeView);
            }
            else
            {
                _dragItem = null;
            }
        }

        // 拖拽开始
        private void ComponentTreeView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed)
                return;

            Point currentPosition = e.GetPosition(componentTreeView);
            double horizontalChange = Math.Abs(currentPosition.X - _dragStartPoint.X);
            double verticalChange = Math.Abs(currentPosition.Y - _dragStartPoint.Y);

            // The move is ignored only while both offsets stay under the system minimums;
            // exceeding either starts placement. Example: with minimums of 4, moving 1 pixel
            // across and 6 down starts it.
            if (horizontalChange < SystemParameters.MinimumHorizontalDragDistance &&
                verticalChange < SystemParameters.MinimumVerticalDragDistance)
                return;

            // 通知设计器开始放置组件
            string componentName = _dragItem.ComponentName;
            // Clearing the item before notifying the designer means placement starts once per
            // press; later moves stop at the first check.
            _dragItem = null;
            componentTreeView.ReleaseMouseCapture();
            WindowDesignerRegistry.BeginComponentPlacement(componentName);
            e.Handled = true;
        }

        // 鼠标释放时重置拖拽状态
        private void ComponentTreeView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release without enough movement ends the gesture here, so nothing is placed.
            _dragItem = null;
            if (componentTreeView.IsMouseCaptured)
            {
                componentTreeView.ReleaseMouseCapture();
            }
        }
        #endregion

        #region 分组节点展开/收起
        private void ComponentTreeView_ItemDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem item = sender as TreeViewItem;
            if (item?.DataContext is ComponentCategory category)
            {
                // Only category rows toggle; on an item row the DataContext is a ComponentItem and
                // the event is left unhandled. The armed drag is dropped so the double-click
                // cannot start a placement.
                category.IsExpanded = !category.IsExpanded;
                _dragItem = null;
                e.Handled = true;
            }
        }
        #endregion

        #region 选中变化
        private bool ignoreSelectionChanged = false;

        private void ComponentTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Set while TrySelectCurrentTarget selects a node, so selections made on behalf of the
            // registry are not sent back to it.
            if (ignoreSelectionChanged) return;

            // Category nodes and items that are not creatable, such as the "窗口" entry, clear the
            // pending component instead.
            if (e.NewValue is ComponentItem item && item.CanCreate)
            {
                WindowDesignerRegistry.SetPendingComponentName(item.ComponentName);
            }
            else
            {
                WindowDesignerRegistry.ClearPendingComponent();
            }
        }

        private void SetSelectedComponent(string componentName)
        {
            // Tree containers may only be touched on the UI thread, so a call from another thread
            // reposts itself and returns.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(() => SetSelectedComponent(componentName)));
                return;
            }

            TrySelectCurrentTarget(componentName);
        }

        /// <summary>
        /// 内部选中方法，目标组件名为 null 或空时视为"自定义组件"（显示为"窗口"）
        /// </summary>
        private void TrySelectCurrentTarget(string componentName = null)
        {
            // With no name the target is "自定义组件", the row shown as "窗口"; the load path uses this
            // form.
            bool isExplicitSelection = !string.IsNullOrEmpty(componentName);
            string targetName = string.IsNullOrEmpty(componentName) ? "自定义组件" : componentName;

            ComponentCategory foundCategory = null;
            ComponentItem foundItem = null;
            // Categories are searched in tree order, and the first ordinal match wins if a name
            // repeats.
            foreach (ComponentCategory category in _componentCategories)
            {
                foundItem = category.Components.FirstOrDefault(item =>
                    string.Equals(item.ComponentName, targetName, StringComparison.Ordinal));
                if (foundItem != null)
                {
                    foundCategory = category;
                    break;
                }
            }

            if (foundItem == null || foundCategory == null)
            {
                return;
            }

            // 未指定组件名时，只在该分组已展开时才更新选中
            if (!isExplicitSelection && !foundCategory.IsExpanded)
            {
                // An implicit call respects a category the user collapsed. After the first load
                // "默认" is expanded, so "窗口" gets selected; if it was collapsed, nothing changes.
                // An explicit name always expands its category.
                return;
            }

            foundCategory.IsExpanded = true;
            // UpdateLayout forces containers to be generated for the newly expanded category;
            // without it ContainerFromItem can return null and the method gives up.
            componentTreeView.UpdateLayout();

            TreeViewItem categoryItem = componentTreeView.ItemContainerGenerator.ContainerFromItem(foundCategory) as TreeViewItem;
            if (categoryItem == null)
            {
                return;
            }

            // The container is expanded and laid out so its child containers exist before the item
            // lookup.
            categoryItem.IsExpanded = true;
            categoryItem.UpdateLayout();

            TreeViewItem itemContainer = categoryItem.ItemContainerGenerator.ContainerFromItem(foundItem) as TreeViewItem;
            if (itemContainer == null)
            {
                return;
            }

            // The flag is reset in finally, so an exception during selection cannot leave later
            // user selections ignored.
            ignoreSelectionChanged = true;
            try
            {
                itemContainer.IsSelected = true;
            }
            finally
            {
                ignoreSelectionChanged = false;
            }
        }
        #endregion

        #region 视觉树查找
        /// <summary>
        /// Walks up the visual tree from the clicked element and returns the first DataContext of
        /// type T, so a click anywhere inside an item's template finds its ComponentItem. Returns
        /// null when obj is null or no ancestor matches.
        /// </summary>
        private static T GetParent<T>(DependencyObject obj) where T : class
        {
            DependencyObject parent = obj;
            while (parent != null)
            {
                if (parent is FrameworkElement fe && fe.DataContext is T result)
                {
                    return result;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
        #endregion
    }
}
