/*
 * Hosts a native window, built from a window's XML description, inside a WPF user control so that
 * it can be edited in a visual designer. This part creates child controls when a toolbox drop or
 * insert completes, clears the pending and drag state, and keeps the property panel in step with
 * the current selection. It also tears down and rebuilds the embedded native window, applies
 * caption-button styles and remote size changes to it, and renames controls across every cache.
 * The instance fields are shared across all these methods, and designedWindowName is the key into
 * WindowDesignerManager and ComponentRegistry. A rebuild must release the old window before the
 * new one is created and embedded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Windows.Media.Effects;
using System.Threading.Tasks;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using System.Windows.Forms;
using ComponentTargets;
using DesignerEnvironment;
using DesignerServices;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Runs once, before the type is first used, and sets the static defaults: smart alignment
        /// off, alignment guides shown, and the background brush handle zeroed.
        /// </summary>
        static WindowDesignerControl()
        {
            EnableSmartAlignmentByDefault = false;
            ShowAlignmentGuides = true;
            hostBackgroundBrush = System.IntPtr.Zero;
        }

        /// <summary>
        /// Completes a pending toolbox create in one of three ways. An insert into a parent is
        /// docked at index 0,0; a plain create is placed at Location; a drop is sized from the
        /// ghost rectangle relative to its container. Every path clears the pending fields, and a
        /// missing control type ends the method without creating anything.
        /// </summary>
        private void CreateChildControlAt(WindowDesignerControl.POINT screenPoint)
        {
            // The control type and drop flag are read before ClearToolboxCreateModeState, and the
            // parent, index and insert mode after it, so moving these reads across that call would
            // change which values are used.
            string controlType = pendingCreateName;
            bool dropPending = isDropPending;
            ClearToolboxCreateModeState(screenPoint, null);
            string parentName = pendingParentName;
            int childIndex = pendingChildIndex;
            AnchorSide insertMode = pendingInsertMode;
            pendingCreateName = null;
            isDropPending = false;
            ClearOutline();
            ResetHookDrawState();
            string contextControlType;
            // A control type from the active create-control context replaces the pending toolbox
            // name whenever it is non-empty.
            DesignerEnvironmentHelper.GetActiveWindowDesignerCreateControlContext(out contextControlType);
            if (!string.IsNullOrEmpty(contextControlType))
            {
                controlType = contextControlType;
            }
            if (string.IsNullOrEmpty(controlType))
            {
                return;
            }

            // In insert mode the control is created at 0,0 under the named parent and positioned
            // by docking. Snapshots taken before and after the create are stored together as one
            // history entry for the creation.
            if (insertMode != AnchorSide.None && !string.IsNullOrEmpty(parentName))
            {
                pendingSourceName = null;
                pendingSourceIndex = -1;
                var manager = WindowDesignerManager.Instance;
                WindowDesignerManager.WindowStateSnapshot beforeSnapshot = manager.CaptureWindowStateSnapshot(designedWindowName);
                var createdControl = manager.CreateChildControl(designedWindowName, controlType,
                    0f, 0f, null, null, parentName, childIndex, false);
                // If the create fails, nothing is recorded in history and the pending source
                // fields stay cleared.
                if (createdControl == null)
                {
                    return;
                }
                _childControls[createdControl.WindowHandle] = createdControl;
                // When docking on the requested side fails, the container's size is measured and
                // saved instead, so the layout still reflects the new child.
                if (!TryDockControl(parentName, createdControl.Name, insertMode))
                {
                    DetectAndSaveContainerSize(createdControl.Name);
                }
                var afterSnapshot = manager.CaptureWindowStateSnapshot(designedWindowName);
                manager.RecordControlCreationHistory(designedWindowName, createdControl.Name, parentName, childIndex, beforeSnapshot, afterSnapshot);
                RefreshCreateMode(false, false);
                SetSelectedControl(createdControl, true);
                return;
            }

            // Without a pending drop, the control is placed at the control's current Location,
            // with no size given.
            if (!dropPending)
            {
                AddChildControlAt(controlType,
                    Location.X, Location.Y, null, null);
                pendingSourceName = null;
                pendingSourceIndex = -1;
                return;
            }
            var sourceParentName = pendingSourceName;
            var sourceIndex = pendingSourceIndex;
            pendingSourceName = null;
            pendingSourceIndex = -1;
            // The screen rectangle is converted to container-relative DIPs. For example, a left
            // edge at 300 px, a container origin X of 100 and a scale of 1.5 give (300-100)/1.5 ≈
            // 133.3. Left and top are clamped at 0, and width and height at 1.
            RECT screenRect = GetWebViewScreenContentRectangle(screenPoint);
            POINT containerOrigin = new POINT { X = 0, Y = 0 };
            // If the container origin can't be resolved, the create is dropped, even though the
            // pending state has already been cleared above.
            if (!TryGetContainerScreenOrigin(sourceParentName, sourceIndex, ref containerOrigin))
            {
                return;
            }
            double scale = GetDpiScale();
            float left = (float)Math.Max(0.0, (screenRect.Left - containerOrigin.X) / scale);
            float top = (float)Math.Max(0.0, (screenRect.Top - containerOrigin.Y) / scale);
            float width = (float)Math.Max(1.0, (screenRect.Right - screenRect.Left) / scale);
            float height = (float)Math.Max(1.0, (screenRect.Bottom - screenRect.Top) / scale);
            // With a source index of 0 or more, the control is inserted at that index with zero
            // position, and its bounds are applied afterwards from the screen rectangle.
            var childControl = WindowDesignerManager.Instance.CreateChildControl(designedWindowName, controlType,
                sourceIndex >= 0 ? 0f : left,
                sourceIndex >= 0 ? 0f : top,
                width, height, sourceParentName,
                sourceIndex, true);
            if (childControl == null)
            {
                return;
            }
            if (sourceIndex >= 0)
            {
                ApplyChildControlBounds(childControl, screenRect, true);
            }
            // Controls are cached by native window handle, which is what later lookups such as
            // SelectDesignerObject scan through.
            _childControls[childControl.WindowHandle] = childControl;
            DetectAndSaveContainerSize(childControl.Name);
            RefreshCreateMode(false, false);
            SetSelectedControl(childControl, true);
            // The corner guide is drawn from the child's actual window rectangle, and only if that
            // handle can still be resolved.
            if (TryGetWindowRectByHandle(childControl.WindowHandle, out RECT windowRect))
            {
                ShowCornerGuide(windowRect);
            }
        }
        /// <summary>
        /// Drops the pending create and source, and clears the hook drawing, overlay, outline and
        /// guides. pendingParentName, pendingChildIndex and pendingInsertMode are left unchanged.
        /// </summary>
        private void ResetPendingState()
        {
            pendingCreateName = null;
            pendingSourceName = null;
            pendingSourceIndex = -1;
            isDropPending = false;
            ResetHookDrawState();
            ResetCreateControlOverlayState();
            ClearOutline();
            HideAlignmentGuides();
        }
        /// <summary>
        /// Moves the toolbox ghost to the pointer, but only while a drag is in progress.
        /// </summary>
        internal void UpdatePointerDrag(int x, int y)
        {
            if (dragState != ComponentFlags.None)
            {
                ShowToolboxPanelControlGhost(new POINT { X = x, Y = y });
            }
        }
        /// <summary>
        /// Cancelling an active drag goes through CommitDragChanges. With no drag in progress, the
        /// call does nothing.
        /// </summary>
        internal void CancelPointerDrag()
        {
            if (dragState != ComponentFlags.None)
            {
                CommitDragChanges();
            }
        }
        /// <summary>
        /// Clears every drag, pan and resize flag first, then the pending create state.
        /// </summary>
        internal void ResetDragState()
        {
            dragState = ComponentFlags.None;
            isDragPending = false;
            isDragActive = false;
            isPanning = false;
            isResizeActive = false;

            ResetPendingState();
            ClearOutline();
        }

        /// <summary>
        /// Passes the visibility flag to the registry's snapshot skipping for this window. Any
        /// failure is ignored, and nothing happens while no window name is set.
        /// </summary>
        internal void SetWindowVisibility(bool visible)
        {
            try
            {
                if (!string.IsNullOrEmpty(designedWindowName))
                {
                    ComponentRegistry.GetInstance().SkipSnapshot(designedWindowName, visible);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reloads the whole window XML into the property panel, selects the object by name and
        /// then records the window size. It returns early if the panel or the loaded XML is
        /// missing.
        /// </summary>
        private void RefreshPropertyPanel(string objectName)
        {
            var propertyPanel = GetPropertyPanel();
            var loadedWindow = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            if (propertyPanel == null || loadedWindow?.XmlDocument == null)
            {
                return;
            }
            propertyPanel.LoadWindowXml(loadedWindow.XmlDocument, loadedWindow.WindowName, null);
            propertyPanel.SelectObjectByName(objectName);
            DetectAndSaveWindowSize();
        }

        /// <summary>
        /// With zero or one selected object, the single-object path is used, falling back to the
        /// window name when no designer is current.
        /// </summary>
        private void UpdatePropertyPanelSelection()
        {
            if (_selectedObjects.Count <= 1)
            {
                RefreshPropertyPanel(currentDesigner?.Name ?? designedWindowName);
                return;
            }

            var propertyPanel = GetPropertyPanel();
            var loadedWindow = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            if (propertyPanel == null || loadedWindow?.XmlDocument == null)
            {
                return;
            }

            // Each selected object is copied into a multi-selection entry. The root object uses
            // the handle looked up by window name, with an empty name when none is set, rather
            // than its own stored handle.
            propertyPanel.LoadMultiSelection(
                loadedWindow.XmlDocument,
                designedWindowName,
                _selectedObjects.Select(o => new PropertyPanelControl.MultiSelectionObject
                {
                    Name = o.Name,
                    IsRoot = o.IsRoot,
                    ControlType = o.ControlType,
                    ControlClass = o.ControlClass,
                    ParentName = o.ParentName,
                    ParentHandle = o.ParentHandle,
                    X = o.X,
                    Y = o.Y,
                    Width = o.Width,
                    Height = o.Height,
                    WindowHandle = o.IsRoot ? WindowDesignerManager.GetWindowHandleByName(designedWindowName ?? "") : o.WindowHandle
                }));
            // The layout designer is switched off whenever several objects are shown together.
            propertyPanel.SetLayoutDesignerEnabled(false, null);
        }
        /// <summary>
        /// Debounces refreshes. The timer is created once at Background priority with a 200 ms
        /// interval, and each call restarts it, so several calls within 200 ms produce one tick.
        /// The most recent objectName wins.
        /// </summary>
        private void ScheduleDelayedRefresh(string objectName)
        {
            pendingSelectionName = objectName;
            if (_pushWindowSizeTimer == null)
            {
                _pushWindowSizeTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, this.Dispatcher);
                _pushWindowSizeTimer.Interval = TimeSpan.FromMilliseconds(200);
                _pushWindowSizeTimer.Tick += PushWindowSizeTimer_Tick;
            }
            _pushWindowSizeTimer.Stop();
            _pushWindowSizeTimer.Start();
        }
        /// <summary>
        /// Converts both corners from the window's client coordinates to screen coordinates through
        /// ClientToScreen. For example, a client rectangle (0,0)-(50,20) with its client origin at
        /// screen (400,300) becomes (400,300)-(450,320).
        /// </summary>
        private RECT ConvertRectToClient(nint windowHandle, RECT clientRect)
        {
            POINT topLeft = new POINT { X = clientRect.Left, Y = clientRect.Top };
            POINT bottomRight = new POINT { X = clientRect.Right, Y = clientRect.Bottom };
            ClientToScreen(windowHandle, ref topLeft);
            ClientToScreen(windowHandle, ref bottomRight);
            return new RECT
            {
                Left = topLeft.X,
                Top = topLeft.Y,
                Right = bottomRight.X,
                Bottom = bottomRight.Y
            };
        }

        /// <summary>
        /// Tears down everything tied to the current embedded window. The MDI attachment and timers
        /// go first, then the selection, overlays, cached region and child cache, and finally the
        /// native parent link and registry entry. Overlays are nulled after disposal, so their
        /// null-conditional disposal is skipped on a repeated call.
        /// </summary>
        public void ReleaseEmbeddedWindow()
        {
            DesignerEnvironmentHelper.DetachWindowDesignerMdiControl(this);
            _pushWindowSizeTimer?.Stop();
            refreshTimer?.Stop();
            idleTimer.Stop();

            dragState = ComponentFlags.None;
            currentDesigner = null;

            HideResizeHandles();
            ResetCreateControlOverlayState();
            ClearOutline();
            outlineOverlay?.Dispose();
            outlineOverlay = null;

            activeOverlay?.Dispose();
            activeOverlay = null;

            // The picture box is removed from the design surface only while the surface is alive,
            // and it is disposed in either case.
            if (overlayPictureBox != null)
            {
                overlayPictureBox.Image = null;
                if (designSurface != null && !designSurface.IsDisposed)
                {
                    designSurface.Controls.Remove(overlayPictureBox);
                }
                overlayPictureBox.Dispose();
                overlayPictureBox = null;
            }

            cachedRegion?.Dispose();
            cachedRegion = null;

            _childControls.Clear();

            // Reparenting to 0 detaches the host window from this control before the registry
            // entry is dropped. Failures here are swallowed.
            try
            {
                if (_embeddedHwnd != System.IntPtr.Zero)
                {
                    SetHostParent(_embeddedHwnd, 0);
                }
                if (!string.IsNullOrEmpty(designedWindowName))
                {
                    ComponentRegistry.GetInstance().DetachWindow(designedWindowName);
                }
            }
            catch (Exception)
            {
                // 释放过程中窗口可能已被销毁
            }
            finally
            {
                // The finally block resets the handle, window-procedure and scroll fields even
                // when the native calls above throw, so later calls see an empty host.
                hostTimer.Stop();

                isSizeSynced = false;
                _embeddedHwnd = System.IntPtr.Zero;
                originalWndProc = System.IntPtr.Zero;
                wndProcDelegate = null;

                if (designSurface != null && !designSurface.IsDisposed)
                {
                    designSurface.AutoScrollMinSize = System.Drawing.Size.Empty;
                    designSurface.AutoScrollPosition = System.Drawing.Point.Empty;
                }
            }
        }
        /// <summary>
        /// Rebuilds the native window from the same XML root after a change that needs a new
        /// window. It returns false when there is no name or XML, when creation or embedding fails,
        /// or when any exception occurs.
        /// </summary>
        public bool RecreateEmbeddedWindowForBorderChange(bool refreshPropertyPanel = true)
        {
            try
            {
                if (string.IsNullOrEmpty(designedWindowName))
                {
                    return false;
                }

                var oldWindow = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
                if (oldWindow?.RootElement == null)
                {
                    return false;
                }

                // The MDI frame state must be read before ReleaseEmbeddedWindow, because that call
                // detaches the MDI control.
                bool wasMdiFrame = DesignerEnvironmentHelper.GetWindowDesignerMdiFrameState(this);
                ReleaseEmbeddedWindow();

                // oldWindow still holds the XML root after the release, so the new window is built
                // from the unchanged description.
                var newHandle = WindowDesignerManager.Instance.CreateWindowFromXml(oldWindow.RootElement, oldWindow.WindowName);
                if (newHandle == System.IntPtr.Zero)
                {
                    return false;
                }

                // If embedding fails, the registry entry for the window is detached, so no
                // half-registered window is left behind.
                if (!EmbedExternalWindow(newHandle, oldWindow.RootElement, refreshPropertyPanel))
                {
                    ComponentRegistry.GetInstance().DetachWindow(oldWindow.WindowName);
                    return false;
                }

                if (wasMdiFrame)
                {
                    DesignerEnvironmentHelper.SetWindowDesignerMdiControl(this, true, false);
                }

                SelectRootWindow(false);

                if (refreshPropertyPanel)
                {
                    RefreshPropertyPanel(designedWindowName);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Rebuilds the window without refreshing the panel and then reselects the named control by
        /// searching the rebuilt child cache. When the name is empty or not found, it falls back to
        /// the root window and still returns true. It returns false only when the rebuild fails.
        /// </summary>
        internal bool SelectDesignerObject(string objectName, bool refreshPropertyPanel = true)
        {
            var selection = new { selectedObjectName = objectName };
            if (!RecreateEmbeddedWindowForBorderChange(false))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(selection.selectedObjectName))
            {
                var selectedControl = _childControls.Values.FirstOrDefault(c => c.Name == selection.selectedObjectName);
                if (selectedControl != null)
                {
                    SetSelectedControl(selectedControl, false);
                    if (refreshPropertyPanel)
                    {
                        RefreshPropertyPanel(selectedControl.Name);
                    }

                    return true;
                }
            }

            SelectRootWindow(false);
            if (refreshPropertyPanel)
            {
                RefreshPropertyPanel(designedWindowName);
            }

            return true;
        }
        /// <summary>
        /// Rebuilds the caption-button style bits of the embedded window from the XML properties,
        /// disables two system-menu commands, and forces a frame update. It returns false when
        /// there is no window, no name or no XML root, or when an exception occurs.
        /// </summary>
        public bool ApplyRootCaptionButtonStylesFromXml()
        {
            try
            {
                if (_embeddedHwnd == System.IntPtr.Zero || string.IsNullOrEmpty(designedWindowName))
                {
                    return false;
                }

                var rootElement = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement;
                if (rootElement == null)
                {
                    return false;
                }

                var manager = WindowDesignerManager.Instance;
                var maximizeStyleValue = manager.GetEffectivePropertyValue(rootElement, "最大化按钮风格", "最大化按钮风格");
                // An unparseable value falls back to 2, which is non-zero, so the outer test then
                // depends only on the first flag.
                if (!WindowDesignerManager.TryParseInt(maximizeStyleValue, out int maximizeStyle))
                {
                    maximizeStyle = 2;
                }
                bool systemMenuEnabled = IsTrueString(manager.GetEffectivePropertyValue(rootElement, "显示最小化按钮", "显示最小化按钮标志"));
                bool minimizeBoxEnabled = IsTrueString(manager.GetEffectivePropertyValue(rootElement, "勿显示标题栏控制按钮", "勿显示标题栏控制按钮标志"));
                bool maximizeBoxEnabled = IsTrueString(manager.GetEffectivePropertyValue(rootElement, "勿显示标题栏最大化按钮", "勿显示标题栏最大化按钮标志"));
                int style = GetWindowLong(_embeddedHwnd, -16);
                // 0x000B0000 is the union of the three bits that may be set below (0x80000,
                // 0x20000 and 0x10000), so all of them are cleared before being reapplied.
                style &= ~0x000B0000;
                // Both operands are always evaluated. The two inner bits are added only when the
                // outer bit is added.
                if (maximizeStyle != 0 & systemMenuEnabled)
                {
                    style |= 0x00080000;
                    if (minimizeBoxEnabled)
                    {
                        style |= 0x00020000;
                    }
                    if (maximizeBoxEnabled)
                    {
                        style |= 0x00010000;
                    }
                }
                SetWindowLong(_embeddedHwnd, -16, style);

                var systemMenu = GetSystemMenu(_embeddedHwnd, false);
                if (systemMenu != System.IntPtr.Zero)
                {
                    const uint COMMAND_FLAGS = 0x00000003; // MF_GRAYED | MF_DISABLED
                    EnableMenuItem(systemMenu, 0xF020u, COMMAND_FLAGS);
                    EnableMenuItem(systemMenu, 0xF030u, COMMAND_FLAGS);
                    DrawMenuBar(_embeddedHwnd);
                }
                // Called after the style change, so the frame is redrawn with the new buttons. The
                // registry is then told the external change has been applied.
                SetWindowPos(_embeddedHwnd, System.IntPtr.Zero, 0, 0, 0, 0, 0x0037u);
                ComponentRegistry.GetInstance().MarkExternalChangeApplied(designedWindowName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Takes a size reported from the hosted window and writes it into the width and height
        /// fields of the root's "外形" attribute. Each changed dimension is recorded as a property
        /// change sharing one timestamp, and the window is marked dirty. Non-positive sizes or an
        /// empty name are ignored, and any exception is swallowed.
        /// </summary>
        public void ApplyRemoteResize(int width, int height)
        {
            try
            {
                if (width <= 0 || height <= 0 || string.IsNullOrEmpty(designedWindowName))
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

                // A missing attribute falls back to "0,0,100,100", and a value that doesn't have
                // exactly four parts is replaced by that same default.
                string[] bounds = (loadedWindow.RootElement.Attribute("外形")?.Value ?? "0,0,100,100").Split(',');
                if (bounds.Length != 4)
                {
                    bounds = new[] { "0", "0", "100", "100" };
                }
                string oldWidth = bounds[2];
                string oldHeight = bounds[3];
                // An unchanged size still refreshes the create mode and reapplies the target
                // bounds, but records no history and does not mark the window dirty.
                if (oldWidth == width.ToString() && oldHeight == height.ToString())
                {
                    RefreshCreateMode(false, false);
                    ApplyTargetBounds();
                    return;
                }

                // For example, "10,20,300,200" resized to 400×200 becomes "10,20,400,200", and
                // only the width change is recorded, with old value "300" and new value "400".
                bounds[2] = width.ToString();
                bounds[3] = height.ToString();
                loadedWindow.RootElement.SetAttributeValue("外形", string.Join(",", bounds));

                RefreshCreateMode(false, false);
                ApplyTargetBounds();
                UpdatePropertyPanelSize(width, height);

                var widthMeta = manager.GetPropertyMetadata(loadedWindow.RootElement.Name.LocalName, "宽度");
                var heightMeta = manager.GetPropertyMetadata(loadedWindow.RootElement.Name.LocalName, "高度");
                long timestamp = Environment.TickCount;

                // A change is recorded only when metadata exists for that property name, so a
                // dimension without metadata changes silently.
                if (widthMeta != null && oldWidth != bounds[2])
                {
                    manager.RecordPropertyChange(
                        designedWindowName,
                        "宽度",
                        oldWidth,
                        bounds[2],
                        widthMeta.序号,
                        widthMeta.类型,
                        timestamp,
                        null
                    );
                }
                if (heightMeta != null && oldHeight != bounds[3])
                {
                    manager.RecordPropertyChange(
                        designedWindowName,
                        "高度",
                        oldHeight,
                        bounds[3],
                        heightMeta.序号,
                        heightMeta.类型,
                        timestamp,
                        null
                    );
                }

                manager.MarkDirty(designedWindowName);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Restores the saved window procedure before removing the parent, and does so only while
        /// the window still exists. The handle fields are cleared in every case.
        /// </summary>
        [Obsolete("Window lifetime is owned by BEWin32.host.exe.")]
        private void DetachEmbeddedWindow()
        {
            try
            {
                if (_embeddedHwnd != System.IntPtr.Zero && IsWindow(_embeddedHwnd))
                {
                    if (originalWndProc != System.IntPtr.Zero)
                    {
                        SetWindowLongPtr(_embeddedHwnd, -4, originalWndProc);
                    }
                    SetParent(_embeddedHwnd, System.IntPtr.Zero);
                }
                _embeddedHwnd = System.IntPtr.Zero;
                originalWndProc = System.IntPtr.Zero;
                wndProcDelegate = null;
            }
            catch (Exception)
            {
            }
        }
        public void SetWindowName(string windowName)
        {
            designedWindowName = windowName;
        }
        public void SetXmlFilePath(string xmlFilePath)
        {
            this.xmlFilePath = xmlFilePath;
        }
        public string GetXmlFilePath()
        {
            return xmlFilePath;
        }
        public void SetStatus(string status)
        {
        }
        public string CurrentWindowName
        {
            get
            {
                return designedWindowName;
            }
        }

        // 同步改写所有子控件的名称与 ParentName，确保后续按名查找父控件不会失败
        internal void RenameControl(string oldName, string newName)
        {
            // Null, empty or identical names do nothing. All comparisons are ordinal, so names
            // that differ only in case are treated as different controls.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) ||
                string.Equals(oldName, newName, StringComparison.Ordinal))
            {
                return;
            }
            foreach (var childControl in _childControls.Values)
            {
                if (string.Equals(childControl.Name, oldName, StringComparison.Ordinal))
                {
                    childControl.Name = newName;
                }
                if (string.Equals(childControl.ParentName, oldName, StringComparison.Ordinal))
                {
                    childControl.ParentName = newName;
                }
            }
            // The handle, bounds and index caches are keyed by name and are moved under the new
            // key so later lookups still find them.
            RenameDictionaryKey<List<System.Windows.Forms.Panel>>(handlesByControl, oldName, newName);
            RenameDictionaryKey<RECT>(boundsByName, oldName, newName);
            RenameDictionaryKey<int>(indexByName, oldName, newName);
            // Remove returns true only when the old name was present, so the new name is added to
            // the locked and excluded sets only in that case.
            if (lockedControlNames.Remove(oldName))
            {
                lockedControlNames.Add(newName);
            }
            if (excludedIds.Remove(oldName))
            {
                excludedIds.Add(newName);
            }
            if (string.Equals(pendingSourceName, oldName, StringComparison.Ordinal))
            {
                pendingSourceName = newName;
            }
            if (string.Equals(pendingParentName, oldName, StringComparison.Ordinal))
            {
                pendingParentName = newName;
            }
            if (string.Equals(lastSelectedName, oldName, StringComparison.Ordinal))
            {
                lastSelectedName = newName;
            }
            if (string.Equals(pendingSelectionName, oldName, StringComparison.Ordinal))
            {
                pendingSelectionName = newName;
            }
            // The selection is redrawn after all renames so the displayed names match the cache.
            RefreshSelection();
        }
        /// <summary>
        /// Moves a value to a new key. A null dictionary or a missing old key does nothing, and an
        /// existing entry under the new key is overwritten.
        /// </summary>
        private static void RenameDictionaryKey<TValue>(Dictionary<string, TValue> dictionary, string oldKey, string newKey)
        {
            if (dictionary == null || !dictionary.TryGetValue(oldKey, out var value))
            {
                return;
            }

            dictionary.Remove(oldKey);
            dictionary[newKey] = value;
        }
        /// <summary>
        /// Returns the window name when the window itself is selected or no designer is current.
        /// Otherwise it returns the current designer's name.
        /// </summary>
        internal string GetActiveWindowName()
        {
            if (isWindowSelected || currentDesigner == null)
            {
                return designedWindowName;
            }

            return currentDesigner.Name;
        }
        public nint EmbeddedWindowHandle
        {
            get { return _embeddedHwnd; }
        }
        /// <summary>
        /// Starts activation on the thread pool and returns without waiting. Nothing is started
        /// when no window name is set.
        /// </summary>
        public void ForceActivateTitleBar()
        {
            var activator = new ActivationRequest();
            activator.windowName = designedWindowName;
            if (string.IsNullOrEmpty(activator.windowName))
            {
                return;
            }
            Task.Run(new Action(activator.ForceActivate));
        }
        /// <summary>
        /// Sends the message with wParam 1, and only while the handle still refers to a live
        /// window. Any exception is ignored.
        /// </summary>
        [Obsolete("The WndProc is installed in BEWin32.host.exe.")]
        private void SendNcActivate()
        {
            try
            {
                if (_embeddedHwnd != System.IntPtr.Zero && IsWindow(_embeddedHwnd))
                {
                    SendMessage(_embeddedHwnd, 0x0086u, (System.IntPtr)1, System.IntPtr.Zero);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Guarded by isComponentLoaded, so the designer root is created and set as Content only on
        /// the first call.
        /// </summary>
        public void InitializeComponent()
        {
            if (isComponentLoaded)
            {
                return;
            }
            isComponentLoaded = true;
            designerHost = new DesignerRootElement();
            Content = designerHost;
        }

        private void OnUndoClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // The handler doesn't undo anything itself. It queues the request for this window
            // through PersistedWindowWPFControl with the flag set to true.
            PersistedWindowWPFControl.QueueUndoRedoInternal(designedWindowName, true, "删除选中控件");
        }

        private void OnPrimaryActionClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            ExecutePrimaryAction();
        }

        /// <summary>
        /// The layout designer buttons both go through SetLayoutDesignerMode, which receives false
        /// from this handler and true from the next.
        /// </summary>
        private void OnLayoutDesignerDisabled(object sender, System.Windows.RoutedEventArgs e)
        {
            SetLayoutDesignerMode(false);
        }

        private void OnLayoutDesignerEnabled(object sender, System.Windows.RoutedEventArgs e)
        {
            SetLayoutDesignerMode(true);
        }

        /// <summary>
        /// The three command buttons each call their own Execute method directly.
        /// </summary>
        private void OnPrimaryCommandClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            ExecutePrimaryCommand();
        }

        private void OnSecondaryCommandClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            ExecuteSecondaryCommand();
        }

        private void OnTertiaryCommandClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            ExecuteTertiaryCommand();
        }
    }
}
