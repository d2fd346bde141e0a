/*
 * Edits the XML of the window being designed for clipboard transfer, grid layout and selection
 * actions. The edits are reflected in the live native controls and the property panel. Each action
 * finds a control's element by matching its name attribute ordinally against the descendants of
 * the loaded window's root, and the first match in document order wins. Layout changes are
 * bracketed by before and after snapshots from WindowDesignerManager so they are recorded as one
 * history change. Most actions end by refreshing the window, the selection handles and the panel
 * in that order. The selection state is shared across all of them: selectedControls,
 * selectedDesigner, isWindowSelected, excludedNames and lockedControlNames.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.Win32;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// 窗体设计器控件
    /// 用于管理和显示CreatedDesignerControl的属性并操作设计器窗口
    /// </summary>
    public partial class WindowDesignerControl : UserControl
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool EnsureControlAttributes(string controlName)
        {
            // Returns false without touching the XML when either name is empty, no element
            // matches, or the element's layout parent is not a grid container.
            if (string.IsNullOrEmpty(controlName) || string.IsNullOrEmpty(designedWindowName))
            {
                return false;
            }
            XElement root = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement;
            XElement element = root?.Descendants().FirstOrDefault((XElement e) => string.Equals(e.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal));
            if (element == null)
            {
                return false;
            }
            if (!IsGridContainer(GetLayoutParent(root, element)))
            {
                return false;
            }
            // Each of the four attributes is filled with a default only when absent, so existing
            // values survive. The result is true when at least one was added. For example, an
            // element that already has two of them gets the other two and returns true, and one
            // that has all four returns false.
            bool added = false;
            if (element.Attribute(StringTable.StringTable.Lookup(134356)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134356), StringTable.StringTable.Lookup(134574));
                added = true;
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134604)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134604), StringTable.StringTable.Lookup(1184));
                added = true;
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134702)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134702), StringTable.StringTable.Lookup(1184));
                added = true;
            }
            if (element.Attribute(StringTable.StringTable.Lookup(134766)) == null)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134766), StringTable.StringTable.Lookup(134788));
                added = true;
            }
            return added;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ToggleGridLayout()
        {
            // Works on the component named by TryGetComponentName and does nothing when there is
            // no name or no matching element.
            if (!TryGetComponentName(out string name))
            {
                return;
            }
            XElement element = FindElementByName(name);
            if (element == null)
            {
                return;
            }
            WindowDesignerManager manager = WindowDesignerManager.Instance;
            // The snapshot is taken before any attribute changes so the recorded history entry can
            // restore the prior layout.
            WindowDesignerManager.WindowStateSnapshot before = manager.CaptureWindowStateSnapshot(designedWindowName);
            // The direction is decided once here: a component without designer attributes is
            // switched to grid, and one with them is switched back.
            bool toGrid = !HasDesignerAttributes(name);
            if (toGrid)
            {
                element.SetAttributeValue(StringTable.StringTable.Lookup(134384), StringTable.StringTable.Lookup(97548));
                element.SetAttributeValue(StringTable.StringTable.Lookup(134422), StringTable.StringTable.Lookup(97548));
                // Two attributes are forced and two removed, while the next two are only defaulted
                // when missing, so values set by an earlier grid session are reused.
                element.Attribute(StringTable.StringTable.Lookup(134824))?.Remove();
                element.Attribute(StringTable.StringTable.Lookup(134860))?.Remove();
                if (element.Attribute(StringTable.StringTable.Lookup(134464)) == null)
                {
                    element.SetAttributeValue(StringTable.StringTable.Lookup(134464), StringTable.StringTable.Lookup(134498));
                }
                if (element.Attribute(StringTable.StringTable.Lookup(134530)) == null)
                {
                    element.SetAttributeValue(StringTable.StringTable.Lookup(134530), StringTable.StringTable.Lookup(134556));
                }
                // Named children get layout attributes before TryAutoArrange runs, so the
                // arrangement sees every child with cell data.
                foreach (XElement child in GetNamedElements(element))
                {
                    EnsureLayoutAttributes(child);
                }
                TryAutoArrange(name);
            }
            else
            {
                // Reverting removes all six attributes set or cleared on the grid path, and strips
                // grid attributes from the named children as well.
                element.Attribute(StringTable.StringTable.Lookup(134384))?.Remove();
                element.Attribute(StringTable.StringTable.Lookup(134422))?.Remove();
                element.Attribute(StringTable.StringTable.Lookup(134824))?.Remove();
                element.Attribute(StringTable.StringTable.Lookup(134860))?.Remove();
                element.Attribute(StringTable.StringTable.Lookup(134464))?.Remove();
                element.Attribute(StringTable.StringTable.Lookup(134530))?.Remove();
                foreach (XElement child in GetNamedElements(element))
                {
                    RemoveGridAttributes(child);
                }
            }
            WindowDesignerManager.WindowStateSnapshot after = manager.CaptureWindowStateSnapshot(designedWindowName);
            // The change is recorded as a single snapshot pair with page index -1, then saved and
            // marked dirty so undo and persistence see the same state.
            manager.RecordWindowSnapshotChange(designedWindowName, name, StringTable.StringTable.Lookup(133814), -1, before, after);
            manager.SaveWindowXml(designedWindowName, true, false);
            manager.MarkDirty(designedWindowName);
            UpdateDesignerState(!toGrid);
            FindPropertyPanel()?.RefreshLayoutDesignerForCurrentObject();
            if (gridLayoutMenuItem != null)
            {
                // The header is chosen from the new state so the same menu item offers the
                // opposite action next time.
                gridLayoutMenuItem.Header = (toGrid ? StringTable.StringTable.Lookup(138496) : StringTable.StringTable.Lookup(138114));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshLayout()
        {
            FindPropertyPanel()?.RefreshLayoutDesignerForCurrentObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OpenControlDesigner(string controlName)
        {
            // When controlName is null or empty the active window itself is shown in the panel.
            UpdateDesignerState(true);
            string objectName = GetActiveWindowName();
            if (!string.IsNullOrEmpty(controlName))
            {
                objectName = controlName;
            }
            ShowSelectedObjectInPanel(objectName);
            RefreshLayout();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectMainTab()
        {
            try
            {
                Microsoft.VisualStudio.Shell.WindowPane persistedWindow = PackageToolWindow.GetInstance()?.GetPersistedWindow();
                if (persistedWindow?.Content is PersistedWindowWPFControl persistedControl)
                {
                    // With several controls selected the panel shows the whole selection;
                    // otherwise it shows the selected control, or the designed window when nothing
                    // is selected.
                    if (selectedControls.Count > 1)
                    {
                        ShowSelectionInPanel();
                    }
                    else
                    {
                        ShowSelectedObjectInPanel(selectedDesigner?.Name ?? designedWindowName);
                    }
                    // Tab index 1 is chosen after the panel content is set. Any exception is
                    // swallowed, so a missing tool window leaves the UI unchanged.
                    persistedControl.mainTabControl.SelectedIndex = 1;
                }
            }
            catch (System.Exception)
            {
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyHostBackgroundBrush()
        {
            // Needs a live host panel with a native parent; otherwise nothing is changed.
            if (hostPanel == null || hostPanel.IsDisposed)
            {
                return;
            }
            System.IntPtr parentHandle = GetParent(hostPanel.Handle);
            if (parentHandle == System.IntPtr.Zero)
            {
                return;
            }
            // The brush is created once and reused while the field is nonzero, with its colour
            // chosen from isDarkTheme at creation time. If creation fails the field stays zero and
            // the class value is left as it was.
            if (hostBackgroundBrush == System.IntPtr.Zero)
            {
                hostBackgroundBrush = CreateSolidBrush((uint)(isDarkTheme ? 2499877 : 15326166));
            }
            if (hostBackgroundBrush != System.IntPtr.Zero)
            {
                SetClassLongPtr(parentHandle, -10, hostBackgroundBrush);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowContextMenuAt(POINT screenPoint)
        {
            // The menu is built lazily on first use, and its item states are updated on every
            // opening.
            if (designerContextMenu == null)
            {
                BuildContextMenu();
            }
            UpdateMenuState();
            try
            {
                // PointFromScreen throws when this control is not connected to a presentation
                // source. In that case the catch block places the menu at the raw screen
                // coordinates with no placement target.
                System.Windows.Point localPoint = PointFromScreen(new System.Windows.Point(screenPoint.X, screenPoint.Y));
                designerContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                designerContextMenu.PlacementTarget = this;
                designerContextMenu.HorizontalOffset = localPoint.X;
                designerContextMenu.VerticalOffset = localPoint.Y;
            }
            catch
            {
                designerContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
                designerContextMenu.PlacementTarget = null;
                designerContextMenu.HorizontalOffset = screenPoint.X;
                designerContextMenu.VerticalOffset = screenPoint.Y;
            }
            designerContextMenu.IsOpen = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CopySelectionToClipboard(bool cut)
        {
            // An empty selection, or a window with no loaded XML, leaves the clipboard untouched.
            if (selectedControls.Count == 0)
            {
                return;
            }
            WindowDesignerManager.WindowXmlData windowData = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            if (windowData?.RootElement == null)
            {
                return;
            }
            // Selected controls whose names have no element in the XML are dropped, so the
            // clipboard holds only controls that exist in the document.
            List<XElement> elements = selectedControls.Select(a0 => windowData.RootElement.Descendants().FirstOrDefault(x => string.Equals(x.Attribute(StringTable.StringTable.Lookup(134806))?.Value, a0.Name, StringComparison.Ordinal))).Where(a0 => a0 != null).ToList();
            List<WindowDesignerManager.DesignerClipboardCustomData> customData = WindowDesignerManager.Instance.CaptureCustomDataForClipboard(designedWindowName, elements);
            // The payload root holds deep copies of the selected elements plus one custom-data
            // child. Each entry of that child carries an object name and property name, with null
            // written as empty, and its bytes as Base64 text.
            XElement clipboardXml = new XElement(StringTable.StringTable.Lookup(138522), elements.Select(a0 => new XElement(a0)), new XElement(StringTable.StringTable.Lookup(138560), customData.Select(a0 => new XElement(StringTable.StringTable.Lookup(138602), new XAttribute(StringTable.StringTable.Lookup(138622), a0.ObjectName ?? string.Empty), new XAttribute(StringTable.StringTable.Lookup(43352), a0.PropertyName ?? string.Empty), Convert.ToBase64String(a0.Data ?? System.Array.Empty<byte>())))));
            System.Windows.Forms.DataObject dataObject = new System.Windows.Forms.DataObject();
            dataObject.SetData(StringTable.StringTable.Lookup(138434), clipboardXml.ToString(SaveOptions.DisableFormatting));
            // Passing copy: true asks Windows Forms to keep the data on the clipboard after the
            // application exits.
            System.Windows.Forms.Clipboard.SetDataObject(dataObject, copy: true);
            if (cut)
            {
                // Cut deletes only after the data is on the clipboard, so a failure while building
                // the payload leaves the controls in place.
                DeleteSelectedControls();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PasteFromClipboard()
        {
            // Returns silently when the custom format is missing, its data is not a non-empty
            // string, or the text is not well-formed XML.
            if (!System.Windows.Forms.Clipboard.ContainsData(StringTable.StringTable.Lookup(138434)))
            {
                return;
            }
            if (!(System.Windows.Forms.Clipboard.GetData(StringTable.StringTable.Lookup(138434)) is string text) || string.IsNullOrEmpty(text))
            {
                return;
            }
            XElement clipboardXml;
            try
            {
                clipboardXml = XElement.Parse(text);
            }
            catch
            {
                return;
            }

            List<WindowDesignerManager.DesignerClipboardCustomData> customData = new List<WindowDesignerManager.DesignerClipboardCustomData>();
            XElement customDataElement = clipboardXml.Element(StringTable.StringTable.Lookup(138560));
            if (customDataElement != null)
            {
                foreach (XElement item in customDataElement.Elements(StringTable.StringTable.Lookup(138602)))
                {
                    // A malformed Base64 entry is skipped on its own, and the rest of the custom
                    // data is still pasted.
                    try
                    {
                        customData.Add(new WindowDesignerManager.DesignerClipboardCustomData
                        {
                            ObjectName = item.Attribute(StringTable.StringTable.Lookup(138622))?.Value,
                            PropertyName = item.Attribute(StringTable.StringTable.Lookup(43352))?.Value,
                            Data = Convert.FromBase64String(item.Value ?? string.Empty),
                        });
                    }
                    catch (System.FormatException)
                    {
                    }
                }
            }

            WindowDesignerManager manager = WindowDesignerManager.Instance;
            // The parent and page index come from the current selection; see ResolvePasteParent.
            string parentName = ResolvePasteParent(manager, out int pageIndex);
            // The paste runs inside one history group, and the finally block closes the group even
            // when PasteControlElements throws.
            long historyGroup = manager.BeginHistoryGroup();
            List<WindowDesignerManager.CreatedDesignerControl> pasted;
            try
            {
                // Every child of the payload except the custom-data element is passed as a control
                // element.
                pasted = manager.PasteControlElements(designedWindowName, clipboardXml.Elements().Where(a0 => !string.Equals(a0.Name.LocalName, StringTable.StringTable.Lookup(138560), StringComparison.Ordinal)), parentName, pageIndex, customData);
            }
            finally
            {
                manager.EndHistoryGroup(historyGroup);
            }
            if (pasted.Count == 0)
            {
                return;
            }
            foreach (WindowDesignerManager.CreatedDesignerControl control in pasted)
            {
                // All pasted controls are registered by window handle before filtering, so the
                // handle map covers them even if they are not selected.
                controlsByHandle[control.WindowHandle] = control;
            }
            WindowDesignerManager.WindowXmlData windowData = manager.GetLoadedWindow(designedWindowName);
            // Only controls with a native window whose name is present in the reloaded XML are
            // kept. If none qualify, all pasted controls are used so the selection is never empty.
            // For example, pasting three where one has a zero handle selects the other two.
            List<WindowDesignerManager.CreatedDesignerControl> kept = pasted
                .Where(control => control.WindowHandle != System.IntPtr.Zero && windowData?.RootElement?.Descendants().Any(x => string.Equals(x.Attribute(StringTable.StringTable.Lookup(134806))?.Value, control.Name, StringComparison.Ordinal)) == true)
                .ToList();
            if (kept.Count == 0)
            {
                kept = pasted.ToList();
            }
            foreach (WindowDesignerManager.CreatedDesignerControl control in kept)
            {
                // Kept names go into excludedNames, which makes FindControlElement report them as
                // outside grid layout.
                excludedNames.Add(control.Name);
            }
            foreach (WindowDesignerManager.CreatedDesignerControl control in kept)
            {
                ArrangeControlBounds(control);
            }
            RefreshOpenWindowFromManager(false, false);
            selectedControls.Clear();
            selectedControls.AddRange(kept);
            // kept is non-empty here because pasted was, so Last() cannot throw. The last pasted
            // control becomes the primary selection.
            selectedDesigner = kept.Last();
            isWindowSelected = false;
            ApplyLoadedWindow();
            RefreshAllHandles();
            ShowSelectionInPanel();
            ScheduleRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ArrangeControlBounds(WindowDesignerManager.CreatedDesignerControl control)
        {
            // Acts only on a live native window whose XML element is a grid container and whose
            // screen rectangle can be read.
            if (control == null || control.WindowHandle == System.IntPtr.Zero || !IsWindow(control.WindowHandle))
            {
                return;
            }
            WindowDesignerManager.WindowXmlData windowData = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            XElement element = windowData?.RootElement?.Descendants().FirstOrDefault(a0 => string.Equals(a0.Attribute(StringTable.StringTable.Lookup(134806))?.Value, control.Name, StringComparison.Ordinal));
            if (element == null || !IsGridContainer(element) || !GetWindowRect(control.WindowHandle, out RECT rect))
            {
                return;
            }
            // The handle found for the control's name is the reference whose client origin, in
            // screen coordinates, turns the screen rectangle into client coordinates.
            System.IntPtr parentHandle = FindControlHandle(control.Name);
            POINT origin = new POINT { X = 0, Y = 0 };
            if (parentHandle == System.IntPtr.Zero || !ClientToScreen(parentHandle, ref origin))
            {
                return;
            }
            // For example, a window rectangle of (300,200)-(400,260) with a client origin at
            // (250,150) is moved to (50,50) with size 100 by 60. Width and height are kept at
            // least 1.
            MoveWindow(control.WindowHandle, rect.Left - origin.X, rect.Top - origin.Y, System.Math.Max(1, rect.Right - rect.Left), System.Math.Max(1, rect.Bottom - rect.Top), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ResolvePasteParent(WindowDesignerManager manager, out int pageIndex)
        {
            // The default is the designed window itself with page index -1, used when nothing is
            // selected or no metadata matches.
            pageIndex = -1;
            if (selectedDesigner == null || manager == null)
            {
                return designedWindowName;
            }
            WindowDesignerManager.DynamicComponentInfo componentInfo = manager.GetAllComponentsMetadata().FirstOrDefault(MatchesComponentTypeInfo);
            if (componentInfo == null)
            {
                return designedWindowName;
            }
            // For type 2 the selected control is the parent and the paste goes to its recorded
            // page, or page 0 when none is recorded.
            if (componentInfo.组件类型 == 2)
            {
                if (!controlPageIndexes.TryGetValue(selectedDesigner.Name, out pageIndex))
                {
                    pageIndex = 0;
                }
                return selectedDesigner.Name;
            }
            // Types 1 and 4 also take the selected control as parent but leave the page index at
            // -1; every other type pastes into the window.
            if (componentInfo.组件类型 != 1 && componentInfo.组件类型 != 4)
            {
                return designedWindowName;
            }
            return selectedDesigner.Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool FindControlElement(string controlName, out XElement element, out XElement layoutParent)
        {
            // The outputs are assigned before any check, so on a false return element may still
            // hold the found element; callers must use the return value.
            element = null;
            layoutParent = null;
            if (string.IsNullOrEmpty(controlName))
            {
                return false;
            }
            // Names in excludedNames, such as freshly pasted controls, are always treated as not
            // in grid layout.
            if (excludedNames.Contains(controlName))
            {
                return false;
            }
            element = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement?.Descendants().FirstOrDefault(a0 => string.Equals(a0.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal));
            if (element == null)
            {
                return false;
            }
            // When the direct parent has the wrapper local name, the layout parent is the
            // wrapper's parent, so one wrapper level is skipped.
            layoutParent = string.Equals(element.Parent?.Name.LocalName, StringTable.StringTable.Lookup(138638), StringComparison.Ordinal) ? element.Parent?.Parent : element.Parent;
            // True only when the layout parent is a grid container and the element carries the
            // cell attribute that SwapTwoControls exchanges.
            return layoutParent != null && IsGridContainer(layoutParent) && element.Attribute(StringTable.StringTable.Lookup(134356)) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasControlElement(string controlName)
        {
            return FindControlElement(controlName, out XElement _, out XElement _);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanUnwrapSingleControl()
        {
            // This and IsSingleWrappedControl share the same drag conditions and differ only in
            // the grid test, so at most one of them is true at a time.
            return interactionState == ResizeHandle.Move && isDraggingControl && selectedControls.Count == 1 && !HasControlElement(selectedControls[0].Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsSingleWrappedControl()
        {
            return interactionState == ResizeHandle.Move && isDraggingControl && selectedControls.Count == 1 && HasControlElement(selectedControls[0].Name);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanSwapTwoControls()
        {
            // Swapping needs exactly two selected controls, no window selection, and both in grid
            // layout.
            if (isWindowSelected || selectedControls.Count != 2)
            {
                return false;
            }
            if (!FindControlElement(selectedControls[0].Name, out XElement first, out XElement firstParent) || !FindControlElement(selectedControls[1].Name, out XElement second, out XElement secondParent))
            {
                return false;
            }
            // Both must share the same layout parent and the same direct parent, so a control
            // inside a wrapper cannot swap with one outside it.
            return object.ReferenceEquals(firstParent, secondParent)
                && object.ReferenceEquals(first.Parent, second.Parent)
                && first.Attribute(StringTable.StringTable.Lookup(134356)) != null
                && second.Attribute(StringTable.StringTable.Lookup(134356)) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SwapTwoControls()
        {
            // The checks are repeated here because the XML may have changed since the menu state
            // was computed.
            if (!CanSwapTwoControls())
            {
                return;
            }
            WindowDesignerManager manager = WindowDesignerManager.Instance;
            if (!FindControlElement(selectedControls[0].Name, out XElement first, out XElement firstParent) || !FindControlElement(selectedControls[1].Name, out XElement second, out XElement secondParent) || !object.ReferenceEquals(firstParent, secondParent))
            {
                return;
            }

            WindowDesignerManager.WindowStateSnapshot before = manager.CaptureWindowStateSnapshot(designedWindowName);
            string firstCell = first.Attribute(StringTable.StringTable.Lookup(134356))?.Value;
            string secondCell = second.Attribute(StringTable.StringTable.Lookup(134356))?.Value;
            // Empty or identical cell values return before any change, and no history entry is
            // recorded.
            if (string.IsNullOrEmpty(firstCell) || string.IsNullOrEmpty(secondCell) || string.Equals(firstCell, secondCell, StringComparison.Ordinal))
            {
                return;
            }
            first.SetAttributeValue(StringTable.StringTable.Lookup(134356), secondCell);
            second.SetAttributeValue(StringTable.StringTable.Lookup(134356), firstCell);
            WindowDesignerManager.WindowStateSnapshot after = manager.CaptureWindowStateSnapshot(designedWindowName);
            // The history entry is named after the window when the grid is the root element, and
            // otherwise after the grid container's name attribute.
            string historyName = object.ReferenceEquals(firstParent, manager.GetLoadedWindow(designedWindowName)?.RootElement) ? designedWindowName : firstParent.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
            manager.RecordWindowSnapshotChange(designedWindowName, historyName, StringTable.StringTable.Lookup(133828), -1, before, after);
            RefreshOpenWindowFromManager(false, false);
            RefreshAllHandles();
            ShowSelectionInPanel();
            ScheduleRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HandleClipboardCommand(int command)
        {
            // Command 4 copies, 5 cuts and 6 pastes; any other value is ignored.
            if (command == 4)
            {
                CopySelectionToClipboard(false);
                return;
            }
            if (command == 5)
            {
                CopySelectionToClipboard(true);
                return;
            }
            if (command == 6)
            {
                PasteFromClipboard();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSelectionLocked(bool locked)
        {
            // Adding an already locked name or removing an unlocked one has no effect, and handles
            // are redrawn to show the new lock state.
            foreach (WindowDesignerManager.CreatedDesignerControl control in selectedControls)
            {
                if (locked)
                {
                    lockedControlNames.Add(control.Name);
                }
                else
                {
                    lockedControlNames.Remove(control.Name);
                }
            }
            RefreshAllHandles();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReorderControls(bool toFront)
        {
            // Each control is reordered in the host pipe client and in the manager, in selection
            // order, before the window is reapplied and raised.
            foreach (WindowDesignerManager.CreatedDesignerControl control in selectedControls)
            {
                Designer.HostPipeClient.Instance().ReorderControl(designedWindowName, control.Name, toFront);
                WindowDesignerManager.Instance.ReorderControl(designedWindowName, control.Name, toFront);
            }
            ApplyLoadedWindow();
            RaiseAllWindows();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetCommonParentHandle(out List<WindowDesignerManager.CreatedDesignerControl> controls, out System.IntPtr parentHandle)
        {
            controls = selectedControls.Where(a0 => a0 != null).ToList();
            parentHandle = System.IntPtr.Zero;
            // True only for two or more native windows that share one valid native parent. Any
            // control that is in lockedControlNames or in grid layout makes this return false.
            if (isWindowSelected || controls.Count < 2)
            {
                return false;
            }
            foreach (WindowDesignerManager.CreatedDesignerControl control in controls)
            {
                if (lockedControlNames.Contains(control.Name) || HasControlElement(control.Name) || control.WindowHandle == System.IntPtr.Zero || !IsWindow(control.WindowHandle))
                {
                    return false;
                }
                System.IntPtr controlParent = GetParent(control.WindowHandle);
                if (controlParent == System.IntPtr.Zero || !IsWindow(controlParent))
                {
                    return false;
                }
                // The first control fixes the expected parent and each later control must match
                // it. For example, three controls whose parents are A, A and B return false at the
                // third.
                if (parentHandle == System.IntPtr.Zero)
                {
                    parentHandle = controlParent;
                }
                else if (controlParent != parentHandle)
                {
                    return false;
                }
            }
            return parentHandle != System.IntPtr.Zero;
        }
    }
}
