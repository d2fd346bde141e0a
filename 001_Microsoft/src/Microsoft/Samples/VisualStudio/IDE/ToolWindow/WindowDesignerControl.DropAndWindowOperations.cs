using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using WinFormsColor = System.Drawing.Color;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    using SyncTry = PeldeRia.BEVCPP.SCG.HJC.SyncTry;

    /// <summary>
    /// WindowDesignerControl.xaml 的交互逻辑
    /// </summary>
    public partial class WindowDesignerControl : UserControl
    {
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static WindowDesignerControl()
        {
            // 默认禁用智能对齐
            EnableSmartAlignmentByDefault = false;
            // 但显示对齐辅助线
            ShowAlignmentGuides = true;
            hostBackgroundBrush = IntPtr.Zero;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void HandleDrop(POINT dropPoint)
        {
            string componentType = pendingComponentType;
            bool positionFromDrop = pendingPositionFromDrop;

            ResolveCreateTargetParent(dropPoint, null);
            string parentName = pendingParentName;
            int insertPageIndex = pendingInsertPageIndex;
            PlacementEdge insertEdge =
                pendingInsertEdge;

            pendingComponentType = null;
            pendingPositionFromDrop = false;
            HideOverlay();
            ResetEmbeddedPick();

            string takenComponentType;
            DesignerRegistry.WindowDesignerRegistry.TakePendingComponent(
                out takenComponentType);
            if (!string.IsNullOrEmpty(takenComponentType))
            {
                componentType = takenComponentType;
            }

            if (string.IsNullOrEmpty(componentType))
            {
                return;
            }

            if (insertEdge != default(PlacementEdge) &&
                !string.IsNullOrEmpty(parentName))
            {
                pendingDropTargetName = null;
                pendingDropIndex = -1;

                var manager = WindowDesignerManager.Instance;
                var beforeState =
                    manager.CaptureWindowStateSnapshot(designedWindowName);

                var createdControl = manager.CreateChildControl(
                    designedWindowName,
                    componentType,
                    0.0f,
                    0.0f,
                    null,
                    null,
                    parentName,
                    insertPageIndex,
                    false);
                if (createdControl == null)
                {
                    return;
                }

                controlsByHandle[createdControl.WindowHandle] = createdControl;
                if (!InsertEdgeTrack(
                        parentName,
                        createdControl.Name,
                        insertEdge))
                {
                    EnsureControlAttributes(
                        createdControl.Name);
                }

                var afterState =
                    manager.CaptureWindowStateSnapshot(designedWindowName);

                manager.RecordControlCreationHistory(
                    designedWindowName,
                    createdControl.Name,
                    parentName,
                    insertPageIndex,
                    beforeState,
                    afterState);

                RefreshOpenWindowFromManager(false, false);
                SelectControl(createdControl, true);
                return;
            }

            if (!positionFromDrop)
            {
                CreateControlAtPoint(
                    componentType,
                    lastDropPoint.X,
                    lastDropPoint.Y,
                    null,
                    null);

                pendingDropTargetName = null;
                pendingDropIndex = -1;
                return;
            }

            string createTargetParentName = pendingDropTargetName;
            int createTargetParentIndex = pendingDropIndex;
            pendingDropTargetName = null;
            pendingDropIndex = -1;

            var dropRect = GetDropRect(dropPoint);
            POINT parentOffset = new POINT
            {
                X = 0,
                Y = 0
            };
            if (!TryGetParentPoint(
                    createTargetParentName,
                    createTargetParentIndex,
                    ref parentOffset))
            {
                return;
            }

            double scale =
                GetDesignerRenderDpiScale();
            float localX = (float)Math.Max(
                0.0,
                (dropRect.Left - parentOffset.X) / scale);
            float localY = (float)Math.Max(
                0.0,
                (dropRect.Top - parentOffset.Y) / scale);
            float localWidth = (float)Math.Max(
                1.0,
                (dropRect.Right - dropRect.Left) / scale);
            float localHeight = (float)Math.Max(
                1.0,
                (dropRect.Bottom - dropRect.Top) / scale);

            var createdChildControl =
                WindowDesignerManager.Instance.CreateChildControl(
                designedWindowName,
                componentType,
                createTargetParentIndex >= 0 ? 0.0f : localX,
                createTargetParentIndex >= 0 ? 0.0f : localY,
                localWidth,
                localHeight,
                createTargetParentName,
                createTargetParentIndex,
                true);
            if (createdChildControl == null)
            {
                return;
            }

            if (createTargetParentIndex >= 0)
            {
                ApplyChildBounds(
                    createdChildControl,
                    dropRect,
                    true);
            }

            controlsByHandle[createdChildControl.WindowHandle] =
                createdChildControl;
            EnsureControlAttributes(
                createdChildControl.Name);
            RefreshOpenWindowFromManager(false, false);
            SelectControl(createdChildControl, true);
            if (TryGetWindowRect(
                    createdChildControl.WindowHandle,
                    out RECT childRect))
            {
                ShowCornerMarker(childRect);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ReleaseCreateControlMode()
        {
            pendingComponentType = null;
            pendingDropTargetName = null;
            pendingDropIndex = -1;
            pendingPositionFromDrop = false;
            ResetEmbeddedPick();
            ClearSelection();
            HideOverlay();
            HideAlignmentGuides();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void NotifyPointerMove(int X, int Y)
        {
            if (interactionState != ResizeHandle.None)
            {
                ContinueDrag(
                    new POINT
                    {
                        X = X,
                        Y = Y
                    });
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void CompleteInteraction()
        {
            if (interactionState != ResizeHandle.None)
            {
                CommitMove();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void ResetInteractionState()
        {
            interactionState = ResizeHandle.None;
            isDraggingControl = false;
            isResizingControl = false;
            isMarqueeActive = false;
            isPlacementPending = false;
            ReleaseCreateControlMode();
            HideOverlay();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void SetWindowLockState(bool enabled)
        {
            try
            {
                if (!string.IsNullOrEmpty(designedWindowName))
                {
                    Designer.HostPipeClient.Instance()
                        .SetDesignCursor(designedWindowName, enabled);
                }
            }
            catch (Exception)
            {
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowSelectedObjectInPanel(
            string preferredSelectionName)
        {
            var propertyPanel = FindPropertyPanel();
            var loadedWindow = WindowDesignerManager.Instance
                .GetLoadedWindow(designedWindowName);
            if (propertyPanel == null ||
                loadedWindow?.XmlDocument == null)
            {
                return;
            }

            propertyPanel.LoadWindowXml(
                loadedWindow.XmlDocument,
                loadedWindow.WindowName,
                null);
            propertyPanel.SelectObjectByName(preferredSelectionName);
            RefreshLayout();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ShowSelectionInPanel()
        {
            if (selectedControls.Count <= 1)
            {
                ShowSelectedObjectInPanel(
                    selectedDesigner?.Name ?? designedWindowName);
                return;
            }

            var propertyPanel = FindPropertyPanel();
            var loadedWindow = WindowDesignerManager.Instance
                .GetLoadedWindow(designedWindowName);
            if (propertyPanel == null ||
                loadedWindow?.XmlDocument == null)
            {
                return;
            }

            propertyPanel.LoadMultiSelection(
                loadedWindow.XmlDocument,
                designedWindowName,
                selectedControls.Select(control =>
                    new PropertyPanelControl.MultiSelectionObject
                    {
                        Name = control.Name,
                        ObjectType = control.ComponentType
                    }));
            propertyPanel.SetLayoutDesignerEnabled(false, null);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ScheduleRefresh(
            string selectionName)
        {
            pendingSelectionName = selectionName;
            if (selectionTimer == null)
            {
                selectionTimer = new DispatcherTimer(
                    DispatcherPriority.Background,
                    Dispatcher)
                {
                    Interval = TimeSpan.FromMilliseconds(200)
                };
                selectionTimer.Tick += OnSelectionTimerTick;
            }

            selectionTimer.Stop();
            selectionTimer.Start();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private RECT ConvertRectToClient(
            nint nativeWindowHandle,
            RECT screenRect)
        {
            POINT topLeft =
                new POINT
                {
                    X = screenRect.Left,
                    Y = screenRect.Top
                };
            POINT bottomRight =
                new POINT
                {
                    X = screenRect.Right,
                    Y = screenRect.Bottom
                };
            ScreenToClient(nativeWindowHandle, ref topLeft);
            ScreenToClient(nativeWindowHandle, ref bottomRight);
            return new RECT
            {
                Left = topLeft.X,
                Top = topLeft.Y,
                Right = bottomRight.X,
                Bottom = bottomRight.Y
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ReleaseEmbeddedWindow()
        {
            DesignerRegistry.WindowDesignerRegistry.UnregisterDesigner(this);
            selectionTimer?.Stop();
            layoutTimer?.Stop();
            interactionState =
                ResizeHandle.None;
            selectedDesigner = null;
            HideResizeHandles();
            ClearSelection();
            HideOverlay();
            dragBorderLayer?.Dispose();
            dragBorderLayer = null;
            highlightBorderLayer?.Dispose();
            highlightBorderLayer = null;
            if (overlayPicture != null)
            {
                overlayPicture.Image = null;
                if (hostPanel != null &&
                    !hostPanel.IsDisposed)
                {
                    hostPanel.Controls.Remove(overlayPicture);
                }
                overlayPicture.Dispose();
                overlayPicture = null;
            }
            capturedImage?.Dispose();
            capturedImage = null;
            controlsByHandle.Clear();
            try
            {
                if (hostWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(hostWindowHandle, 0);
                }

                if (!string.IsNullOrEmpty(designedWindowName))
                {
                    Designer.HostPipeClient.Instance().DestroyWindow(designedWindowName);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                syncTimer.Stop();

                isSizeSynced = false;
                hostWindowHandle = IntPtr.Zero;
                originalWndProc = IntPtr.Zero;
                wndProcHook = null;
                if (hostPanel != null &&
                    !hostPanel.IsDisposed)
                {
                    hostPanel.AutoScrollMinSize =
                        System.Drawing.Size.Empty;
                    hostPanel.AutoScrollPosition =
                        System.Drawing.Point.Empty;
                }
            }
        }

        /// <summary>
        /// 改变边框后，使用 XML 重建外部窗口。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool RecreateEmbeddedWindowForBorderChange(
            bool refreshPropertyPanel = true)
        {
            try
            {
                if (string.IsNullOrEmpty(designedWindowName))
                {
                    return false;
                }

                var loadedWindow = WindowDesignerManager.Instance
                    .GetLoadedWindow(designedWindowName);
                if (loadedWindow?.RootElement == null)
                {
                    return false;
                }

                bool wasActive = DesignerRegistry.WindowDesignerRegistry
                    .IsActiveDesigner(this);
                ReleaseEmbeddedWindow();

                nint childHandle = WindowDesignerManager.Instance
                    .CreateWindowFromXml(
                        loadedWindow.RootElement,
                        loadedWindow.WindowName);
                if (childHandle == IntPtr.Zero)
                {
                    return false;
                }

                if (!EmbedExternalWindow(
                        childHandle,
                        loadedWindow.RootElement,
                        refreshPropertyPanel))
                {
                    Designer.HostPipeClient.Instance().DestroyWindow(loadedWindow.WindowName);
                    return false;
                }

                if (wasActive)
                {
                    DesignerRegistry.WindowDesignerRegistry.SetActiveDesigner(
                        this,
                        true,
                        false);
                }

                SelectWindow(false);
                if (refreshPropertyPanel)
                {
                    ShowSelectedObjectInPanel(designedWindowName);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal bool SelectNamedObject(
            string selectedObjectName,
            bool refreshPropertyPanel = true)
        {
            var targetName = selectedObjectName;
            if (!RecreateEmbeddedWindowForBorderChange(false))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(targetName))
            {
                var selectedControl = controlsByHandle.Values.FirstOrDefault(
                    control =>
                        string.Equals(
                            control.Name,
                            targetName,
                            StringComparison.Ordinal));
                if (selectedControl != null)
                {
                    SelectControl(
                        selectedControl,
                        false);
                    if (refreshPropertyPanel)
                    {
                        ShowSelectedObjectInPanel(
                            selectedControl.Name);
                    }
                    return true;
                }
            }

            SelectWindow(false);
            if (refreshPropertyPanel)
            {
                ShowSelectedObjectInPanel(designedWindowName);
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ApplyRootCaptionButtonStylesFromXml()
        {
            try
            {
                if (hostWindowHandle == IntPtr.Zero ||
                    string.IsNullOrEmpty(designedWindowName))
                {
                    return false;
                }

                var rootElement = WindowDesignerManager.Instance.GetLoadedWindow(
                    designedWindowName)?.RootElement;
                if (rootElement == null)
                {
                    return false;
                }

                var manager = WindowDesignerManager.Instance;

                int captionState;
                if (!WindowDesignerManager.TryParseIntegerPrefix(
                        manager.GetEffectivePropertyValue(
                            rootElement,
                            StringTable.StringTable.Lookup(138770),
                            StringTable.StringTable.Lookup(138778)),
                        out captionState))
                {
                    captionState = 2;
                }
                bool showSystemMenu = IsTruthyValue(
                    manager.GetEffectivePropertyValue(
                        rootElement,
                        StringTable.StringTable.Lookup(138784),
                        StringTable.StringTable.Lookup(50456)));
                bool showMinimize = IsTruthyValue(
                    manager.GetEffectivePropertyValue(
                        rootElement,
                        StringTable.StringTable.Lookup(138796),
                        StringTable.StringTable.Lookup(50442)));
                bool showMaximize = IsTruthyValue(
                    manager.GetEffectivePropertyValue(
                        rootElement,
                        StringTable.StringTable.Lookup(138810),
                        StringTable.StringTable.Lookup(50442)));

                int style = GetWindowLong(
                    hostWindowHandle,
                    -16);
                style &= ~(0x00080000 | 0x00020000 | 0x00010000);
                if (captionState != 0 && showSystemMenu)
                {
                    style |= 0x00080000;
                    if (showMinimize)
                        style |= 0x00020000;
                    if (showMaximize)
                        style |= 0x00010000;
                }

                SetWindowLong(
                    hostWindowHandle,
                    -16,
                    style);
                nint systemMenu = GetSystemMenu(
                    hostWindowHandle,
                    false);
                if (systemMenu != IntPtr.Zero)
                {
                    const uint minimizeMenuItem = 0xF020;
                    const uint maximizeMenuItem = 0xF030;
                    uint disabledByCommand = 0x00000003;

                    EnableMenuItem(
                        systemMenu,
                        minimizeMenuItem,
                        disabledByCommand);
                    EnableMenuItem(
                        systemMenu,
                        maximizeMenuItem,
                        disabledByCommand);

                    DrawMenuBar(
                        hostWindowHandle);
                }

                SetWindowPos(
                    hostWindowHandle,
                    IntPtr.Zero,
                    0,
                    0,
                    0,
                    0,
                    0x0020 | 0x0010 | 0x0004 | 0x0002 | 0x0001);
                Designer.HostPipeClient.Instance().ForceActivate(designedWindowName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ApplyRemoteResize(int width, int height)
        {
            try
            {
                if (width <= 0 || height <= 0 ||
                    string.IsNullOrEmpty(designedWindowName))
                {
                    return;
                }

                remoteWidth = width;
                remoteHeight = height;
                isSizeSynced = false;

                var manager = WindowDesignerManager.Instance;
                var loadedWindow = manager.GetLoadedWindow(designedWindowName);
                if (loadedWindow?.RootElement == null)
                {
                    return;
                }

                string sizeText = loadedWindow.RootElement
                    .Attribute(StringTable.StringTable.Lookup(136618))
                    ?.Value ?? StringTable.StringTable.Lookup(138740);
                string[] sizeParts = sizeText.Split(
                    new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                if (sizeParts.Length != 4)
                {
                    sizeParts = new[]
                    {
                        StringTable.StringTable.Lookup(138844),
                        StringTable.StringTable.Lookup(138844),
                        StringTable.StringTable.Lookup(138824),
                        StringTable.StringTable.Lookup(138834)
                    };
                }

                string oldWidth = sizeParts[2];
                string oldHeight = sizeParts[3];
                if (oldWidth == width.ToString() &&
                    oldHeight == height.ToString())
                {
                    RefreshOpenWindowFromManager(false, false);
                    ApplyTargetBounds();
                    return;
                }

                sizeParts[2] = width.ToString();
                sizeParts[3] = height.ToString();
                loadedWindow.RootElement.SetAttributeValue(
                    StringTable.StringTable.Lookup(136618),
                    string.Join(StringTable.StringTable.Lookup(99150), sizeParts));
                RefreshOpenWindowFromManager(false, false);
                ApplyTargetBounds();
                UpdatePropertyPanelSize(width, height);

                var widthMeta = manager.GetPropertyMetadata(
                    loadedWindow.RootElement.Name.LocalName,
                    StringTable.StringTable.Lookup(133886));
                var heightMeta = manager.GetPropertyMetadata(
                    loadedWindow.RootElement.Name.LocalName,
                    StringTable.StringTable.Lookup(133894));
                long timestamp = Environment.TickCount;
                if (widthMeta != null && oldWidth != sizeParts[2])
                {
                    manager.RecordPropertyChange(
                        designedWindowName,
                        StringTable.StringTable.Lookup(133886),
                        oldWidth,
                        sizeParts[2],
                        widthMeta.序号,
                        widthMeta.类型,
                        timestamp,
                        null);
                }
                if (heightMeta != null && oldHeight != sizeParts[3])
                {
                    manager.RecordPropertyChange(
                        designedWindowName,
                        StringTable.StringTable.Lookup(133894),
                        oldHeight,
                        sizeParts[3],
                        heightMeta.序号,
                        heightMeta.类型,
                        timestamp,
                        null);
                }

                manager.MarkDirty(designedWindowName);
            }
            catch (Exception)
            {
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Obsolete("Window lifetime is owned by BEWin32.host.exe.")]
        private void RestoreOriginalWindow()
        {
            try
            {
                if (hostWindowHandle != IntPtr.Zero && IsWindow(hostWindowHandle))
                {
                    if (originalWndProc != IntPtr.Zero)
                    {
                        SetWindowLongPtr(hostWindowHandle, -4, originalWndProc);
                    }
                    SetParent(hostWindowHandle, IntPtr.Zero);
                }
                hostWindowHandle = IntPtr.Zero;
                originalWndProc = IntPtr.Zero;
                wndProcHook = null;
            }
            catch (Exception)
            {
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetWindowName(string windowName)
        {
            designedWindowName = windowName;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetXmlFilePath(string xmlFilePath)
        {
            currentXmlFilePath = xmlFilePath;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetXmlFilePath()
        {
            return currentXmlFilePath;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetStatus(string status)
        {
        }


        public string CurrentWindowName
        {
            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return designedWindowName; }
        }

        /// <summary>
        /// 名称修改时，把父子关系、选择组和拖放缓存
        /// 中仍指向旧名字的引用切换到新名字。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal void RenameControl(
            string oldName,
            string newName)
        {
            if (string.IsNullOrEmpty(oldName) ||
                string.IsNullOrEmpty(newName) ||
                string.Equals(
                    oldName,
                    newName,
                    StringComparison.Ordinal))
            {
                return;
            }

            foreach (var createdControl in controlsByHandle.Values)
            {
                if (string.Equals(
                        createdControl.Name,
                        oldName,
                        StringComparison.Ordinal))
                {
                    createdControl.Name = newName;
                }

                if (string.Equals(
                        createdControl.ParentName,
                        oldName,
                        StringComparison.Ordinal))
                {
                    createdControl.ParentName = newName;
                }
            }

            RenameDictionaryKey<List<System.Windows.Forms.Panel>>(
                secondaryHandlePanels,
                oldName,
                newName);
            RenameDictionaryKey<RECT>(
                savedRectangles,
                oldName,
                newName);
            RenameDictionaryKey<int>(
                controlPageIndexes,
                oldName,
                newName);

            if (lockedControlNames.Remove(oldName))
            {
                lockedControlNames.Add(newName);
            }

            if (excludedNames.Remove(oldName))
            {
                excludedNames.Add(newName);
            }

            if (string.Equals(
                    pendingDropTargetName,
                    oldName,
                    StringComparison.Ordinal))
            {
                pendingDropTargetName = newName;
            }

            if (string.Equals(
                    pendingParentName,
                    oldName,
                    StringComparison.Ordinal))
            {
                pendingParentName = newName;
            }

            if (string.Equals(
                    pendingSelectionName2,
                    oldName,
                    StringComparison.Ordinal))
            {
                pendingSelectionName2 = newName;
            }

            if (string.Equals(
                    pendingSelectionName,
                    oldName,
                    StringComparison.Ordinal))
            {
                pendingSelectionName = newName;
            }

            RefreshAllHandles();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RenameDictionaryKey<TValue>(
            Dictionary<string, TValue> dictionary,
            string oldName,
            string newName)
        {
            if (dictionary == null ||
                !dictionary.TryGetValue(oldName, out var value))
            {
                return;
            }

            dictionary.Remove(oldName);
            dictionary[newName] = value;
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal string GetActiveWindowName()
        {
            if (isWindowSelected || selectedDesigner == null)
            {
                return designedWindowName;
            }

            return selectedDesigner.Name;
        }

        public nint EmbeddedWindowHandle
        {
            [System.Runtime.CompilerServices.MethodImpl(
                System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get { return hostWindowHandle; }
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ForceActivateTitleBar()
        {
            var windowName = designedWindowName;
            if (string.IsNullOrEmpty(windowName))
            {
                return;
            }

            Task.Run(() =>
            {
                SyncTry.TryCatch(
                    () => Designer.HostPipeClient.Instance().ForceActivate(windowName),
                    exception =>
                    {
                    });
            });
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [System.Obsolete("The WndProc is installed in BEWin32.host.exe.")]
        private void SendNcActivate()
        {
            try
            {
                if (hostWindowHandle != IntPtr.Zero && IsWindow(hostWindowHandle))
                {
                    SendMessage(
                        hostWindowHandle,
                        134u,
                        (IntPtr)1,
                        IntPtr.Zero);
                }
            }
            catch (Exception)
            {
            }
        }

        #region 菜单命令事件处理
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnUndoClick(object sender, RoutedEventArgs e)
        {
            // 撤销
            PersistedWindowWPFControl.QueueUndoRedoInternal(
                designedWindowName, true, StringTable.StringTable.Lookup(138958));
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            ReloadDesigner();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            CopySelectionToClipboard(false);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnCutClick(object sender, RoutedEventArgs e)
        {
            CopySelectionToClipboard(true);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnPasteClick(object sender, RoutedEventArgs e)
        {
            PasteFromClipboard();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnToggleGridLayoutClick(object sender, RoutedEventArgs e)
        {
            ToggleGridLayout();
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSwapControlsClick(object sender, RoutedEventArgs e)
        {
            SwapTwoControls();
        }

        #endregion
    }
}
