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
        /// <summary>
        /// Returns true only when at least one missing attribute was added, so a caller can tell
        /// whether the XML changed. It returns false for an empty name, no loaded window, no
        /// matching element, or a parent that is not a grid container. Attributes that already
        /// exist keep their values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool EnsureControlAttributes(string a)
        {
            string b = a;
            if (string.IsNullOrEmpty(b) || string.IsNullOrEmpty(designedWindowName))
            {
                return false;
            }
            XElement c = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement;
            // Finds the first element anywhere in the window tree whose name attribute matches
            // exactly (ordinal, case-sensitive). If names repeat, later matches are ignored.
            XElement d = c?.Descendants().FirstOrDefault((XElement e) => string.Equals(e.Attribute((XName)StringTable.StringTable.Lookup(134806))?.Value, b, StringComparison.Ordinal));
            if (d == null)
            {
                return false;
            }
            if (!IsGridContainer(GetLayoutParent(c, d)))
            {
                return false;
            }
            bool e0 = false;
            if (d.Attribute((XName)StringTable.StringTable.Lookup(134356)) == null)
            {
                d.SetAttributeValue((XName)StringTable.StringTable.Lookup(134356), (object)StringTable.StringTable.Lookup(134574));
                e0 = true;
            }
            if (d.Attribute((XName)StringTable.StringTable.Lookup(134604)) == null)
            {
                d.SetAttributeValue((XName)StringTable.StringTable.Lookup(134604), (object)StringTable.StringTable.Lookup(1184));
                e0 = true;
            }
            if (d.Attribute((XName)StringTable.StringTable.Lookup(134702)) == null)
            {
                d.SetAttributeValue((XName)StringTable.StringTable.Lookup(134702), (object)StringTable.StringTable.Lookup(1184));
                e0 = true;
            }
            if (d.Attribute((XName)StringTable.StringTable.Lookup(134766)) == null)
            {
                d.SetAttributeValue((XName)StringTable.StringTable.Lookup(134766), (object)StringTable.StringTable.Lookup(134788));
                e0 = true;
            }
            return e0;
        }

        /// <summary>
        /// Switches the selected container between grid and non-grid layout. Snapshots are taken
        /// before and after the edit, so undo restores the full prior state in one step.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ToggleGridLayout()
        {
            if (!TryGetComponentName(out string a))
            {
                return;
            }
            XElement b = FindElementByName(a);
            if (b == null)
            {
                return;
            }
            WindowDesignerManager c = WindowDesignerManager.Instance;
            // This must be captured before any attribute is touched, or the recorded "before"
            // state would already contain the edit.
            WindowDesignerManager.WindowStateSnapshot d = c.CaptureWindowStateSnapshot(designedWindowName);
            bool e = !HasDesignerAttributes(a);
            if (e)
            {
                b.SetAttributeValue((XName)StringTable.StringTable.Lookup(134384), (object)StringTable.StringTable.Lookup(97548));
                b.SetAttributeValue((XName)StringTable.StringTable.Lookup(134422), (object)StringTable.StringTable.Lookup(97548));
                // These two attributes are always removed when switching to grid, even if they
                // were set before.
                b.Attribute((XName)StringTable.StringTable.Lookup(134824))?.Remove();
                b.Attribute((XName)StringTable.StringTable.Lookup(134860))?.Remove();
                // Defaults are written only when missing, so values the user set on an earlier
                // grid pass are kept.
                if (b.Attribute((XName)StringTable.StringTable.Lookup(134464)) == null)
                {
                    b.SetAttributeValue((XName)StringTable.StringTable.Lookup(134464), (object)StringTable.StringTable.Lookup(134498));
                }
                if (b.Attribute((XName)StringTable.StringTable.Lookup(134530)) == null)
                {
                    b.SetAttributeValue((XName)StringTable.StringTable.Lookup(134530), (object)StringTable.StringTable.Lookup(134556));
                }
                // Children get their grid attributes before ArrangeGridChildren runs, since
                // arranging reads them.
                foreach (XElement w in GetNamedElements(b))
                {
                    EnsureLayoutAttributes(w);
                }
                TryAutoArrange(a);
            }
            else
            {
                b.Attribute((XName)StringTable.StringTable.Lookup(134384))?.Remove();
                b.Attribute((XName)StringTable.StringTable.Lookup(134422))?.Remove();
                b.Attribute((XName)StringTable.StringTable.Lookup(134824))?.Remove();
                b.Attribute((XName)StringTable.StringTable.Lookup(134860))?.Remove();
                b.Attribute((XName)StringTable.StringTable.Lookup(134464))?.Remove();
                b.Attribute((XName)StringTable.StringTable.Lookup(134530))?.Remove();
                foreach (XElement x in GetNamedElements(b))
                {
                    RemoveGridAttributes(x);
                }
            }
            WindowDesignerManager.WindowStateSnapshot f = c.CaptureWindowStateSnapshot(designedWindowName);
            c.RecordWindowSnapshotChange(designedWindowName, a, StringTable.StringTable.Lookup(133814), -1, d, f);
            // The XML is saved and marked dirty only after the history entry is recorded.
            c.SaveWindowXml(designedWindowName, true, false);
            c.MarkDirty(designedWindowName);
            UpdateDesignerState(!e);
            FindPropertyPanel()?.RefreshLayoutDesignerForCurrentObject();
            if (gridLayoutMenuItem != null)
            {
                // The header shows the action now available, so it flips with the new state.
                gridLayoutMenuItem.Header = (e ? StringTable.StringTable.Lookup(138496) : StringTable.StringTable.Lookup(138114));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RefreshLayout()
        {
            FindPropertyPanel()?.RefreshLayoutDesignerForCurrentObject();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void OpenControlDesigner(string a)
        {
            UpdateDesignerState(true);
            // An empty or null argument falls back to the active window name.
            string b = GetActiveWindowName();
            if (!string.IsNullOrEmpty(a))
            {
                b = a;
            }
            ShowSelectedObjectInPanel(b);
            RefreshLayout();
        }

        /// <summary>
        /// Any failure is swallowed, so a missing or closed persisted window leaves the tabs
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SelectMainTab()
        {
            try
            {
                Microsoft.VisualStudio.Shell.WindowPane b = PackageToolWindow.GetInstance()?.GetPersistedWindow();
                if (b?.Content is PersistedWindowWPFControl a0)
                {
                    // With several controls selected the panel shows the whole selection;
                    // otherwise it shows one object, falling back to the window itself.
                    if (selectedControls.Count > 1)
                    {
                        ShowSelectionInPanel();
                    }
                    else
                    {
                        ShowSelectedObjectInPanel(selectedDesigner?.Name ?? designedWindowName);
                    }
                    a0.mainTabControl.SelectedIndex = 1;
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Index -10 is the window-class background brush. The change applies to every window of
        /// the parent's class, not only this one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyDesignerCursor()
        {
            if (hostPanel == null || hostPanel.IsDisposed)
            {
                return;
            }
            System.IntPtr a = GetParent(hostPanel.Handle);
            if (a == System.IntPtr.Zero)
            {
                return;
            }
            // The brush is created once and cached. Its color is fixed by the theme that is active
            // at that moment.
            if (defaultHandle == System.IntPtr.Zero)
            {
                defaultHandle = CreateSolidBrush((uint)(isDarkTheme ? 2499877 : 15326166));
            }
            if (defaultHandle != System.IntPtr.Zero)
            {
                SetClassLongPtr(a, -10, defaultHandle);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ShowContextMenuAt(POINT a)
        {
            // The menu is built lazily, but its items are updated on every open to match the
            // current selection.
            if (designerContextMenu == null)
            {
                BuildContextMenu();
            }
            UpdateMenuState();
            try
            {
                // PointFromScreen throws when this control is not connected to a presentation
                // source. In that case the menu falls back to raw screen coordinates.
                System.Windows.Point b = PointFromScreen(new System.Windows.Point(a.X, a.Y));
                designerContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
                designerContextMenu.PlacementTarget = this;
                designerContextMenu.HorizontalOffset = b.X;
                designerContextMenu.VerticalOffset = b.Y;
            }
            catch
            {
                designerContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
                designerContextMenu.PlacementTarget = null;
                designerContextMenu.HorizontalOffset = a.X;
                designerContextMenu.VerticalOffset = a.Y;
            }
            designerContextMenu.IsOpen = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CopySelectionToClipboard(bool a)
        {
            if (selectedControls.Count == 0)
            {
                return;
            }
            WindowDesignerManager.WindowXmlData b = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            if (b?.RootElement == null)
            {
                return;
            }
            // Selected controls with no matching XML element are dropped silently.
            List<XElement> c = selectedControls.Select(a0 => b.RootElement.Descendants().FirstOrDefault(x => string.Equals(x.Attribute((XName)StringTable.StringTable.Lookup(134806))?.Value, a0.Name, StringComparison.Ordinal))).Where(a0 => a0 != null).ToList();
            List<WindowDesignerManager.DesignerClipboardCustomData> d = WindowDesignerManager.Instance.CaptureCustomDataForClipboard(designedWindowName, c);
            // Elements are deep-copied, so the clipboard XML is detached from the live tree. Null
            // names become empty strings and null data becomes an empty array before Base64
            // encoding.
            XElement e = new XElement((XName)StringTable.StringTable.Lookup(138522), c.Select(a0 => new XElement(a0)), new XElement((XName)StringTable.StringTable.Lookup(138560), d.Select(a0 => new XElement((XName)StringTable.StringTable.Lookup(138602), new XAttribute((XName)StringTable.StringTable.Lookup(138622), a0.ObjectName ?? string.Empty), new XAttribute((XName)StringTable.StringTable.Lookup(43352), a0.PropertyName ?? string.Empty), Convert.ToBase64String(a0.Data ?? System.Array.Empty<byte>())))));
            System.Windows.Forms.DataObject f = new System.Windows.Forms.DataObject();
            f.SetData(StringTable.StringTable.Lookup(138434), (object)e.ToString(SaveOptions.DisableFormatting));
            // copy: true keeps the data on the clipboard after this process exits.
            System.Windows.Forms.Clipboard.SetDataObject((object)f, copy: true);
            if (a)
            {
                DeleteSelectedControls();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PasteFromClipboard()
        {
            if (!System.Windows.Forms.Clipboard.ContainsData(StringTable.StringTable.Lookup(138434)))
            {
                return;
            }
            if (!(System.Windows.Forms.Clipboard.GetData(StringTable.StringTable.Lookup(138434)) is string a) || string.IsNullOrEmpty(a))
            {
                return;
            }
            XElement b;
            try
            {
                // Clipboard text that is not well-formed XML is ignored with no message.
                b = XElement.Parse(a);
            }
            catch
            {
                return;
            }

            List<WindowDesignerManager.DesignerClipboardCustomData> c = new List<WindowDesignerManager.DesignerClipboardCustomData>();
            XElement d = b.Element((XName)StringTable.StringTable.Lookup(138560));
            if (d != null)
            {
                foreach (XElement e in d.Elements((XName)StringTable.StringTable.Lookup(138602)))
                {
                    try
                    {
                        c.Add(new WindowDesignerManager.DesignerClipboardCustomData
                        {
                            ObjectName = e.Attribute((XName)StringTable.StringTable.Lookup(138622))?.Value,
                            PropertyName = e.Attribute((XName)StringTable.StringTable.Lookup(43352))?.Value,
                            Data = Convert.FromBase64String(e.Value ?? string.Empty),
                        });
                    }
                    catch (System.FormatException)
                    {
                    }
                }
            }

            WindowDesignerManager f = WindowDesignerManager.Instance;
            string g = ResolvePasteParent(f, out int h);
            // All pasted elements share one history group. The group is closed in finally, so it
            // cannot stay open if pasting throws.
            long i = f.BeginHistoryGroup();
            List<WindowDesignerManager.CreatedDesignerControl> j;
            try
            {
                // Every root child except the custom-data block is treated as a control to paste.
                j = f.PasteControlElements(designedWindowName, b.Elements().Where(a0 => !string.Equals(a0.Name.LocalName, StringTable.StringTable.Lookup(138560), StringComparison.Ordinal)), g, h, c);
            }
            finally
            {
                f.EndHistoryGroup(i);
            }
            if (j.Count == 0)
            {
                return;
            }
            foreach (WindowDesignerManager.CreatedDesignerControl k in j)
            {
                controlsByHandle[k.WindowHandle] = k;
            }
            WindowDesignerManager.WindowXmlData l = f.GetLoadedWindow(designedWindowName);
            // Only controls that have a native handle and appear in the loaded XML are kept. If
            // none qualify, all created controls are used, so the selection is never empty here.
            List<WindowDesignerManager.CreatedDesignerControl> m = j
                .Where(n => n.WindowHandle != System.IntPtr.Zero && l?.RootElement?.Descendants().Any(x => string.Equals(x.Attribute((XName)StringTable.StringTable.Lookup(134806))?.Value, n.Name, StringComparison.Ordinal)) == true)
                .ToList();
            if (m.Count == 0)
            {
                m = j.ToList();
            }
            foreach (WindowDesignerManager.CreatedDesignerControl n in m)
            {
                // Names are added to the exclusion set before arranging. FindControlElement then
                // treats these controls as outside grid layout.
                excludedNames.Add(n.Name);
            }
            foreach (WindowDesignerManager.CreatedDesignerControl n in m)
            {
                ArrangeControlBounds(n);
            }
            RefreshOpenWindowFromManager(false, false);
            selectedControls.Clear();
            selectedControls.AddRange(m);
            // The last pasted control becomes the primary selection.
            selectedDesigner = m.Last();
            isWindowSelected = false;
            ApplyLoadedWindow();
            RefreshAllHandles();
            ShowSelectionInPanel();
            ScheduleRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ArrangeControlBounds(WindowDesignerManager.CreatedDesignerControl a)
        {
            if (a == null || a.WindowHandle == System.IntPtr.Zero || !IsWindow(a.WindowHandle))
            {
                return;
            }
            WindowDesignerManager.WindowXmlData b = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
            XElement c = b?.RootElement?.Descendants().FirstOrDefault(a0 => string.Equals(a0.Attribute((XName)StringTable.StringTable.Lookup(134806))?.Value, a.Name, StringComparison.Ordinal));
            if (c == null || !IsGridContainer(c) || !GetWindowRect(a.WindowHandle, out RECT d))
            {
                return;
            }
            System.IntPtr e = FindControlHandle(a.Name);
            POINT f = new POINT { X = 0, Y = 0 };
            if (e == System.IntPtr.Zero || !ClientToScreen(e, ref f))
            {
                return;
            }
            MoveWindow(a.WindowHandle, d.Left - f.X, d.Top - f.Y, System.Math.Max(1, d.Right - d.Left), System.Math.Max(1, d.Bottom - d.Top), true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ResolvePasteParent(WindowDesignerManager a, out int b)
        {
            // -1 means no tab page. It stays -1 unless the target has component type 2.
            b = -1;
            if (selectedDesigner == null || a == null)
            {
                return designedWindowName;
            }
            WindowDesignerManager.DynamicComponentInfo c = a.GetAllComponentsMetadata().FirstOrDefault(MatchesComponentTypeInfo);
            if (c == null)
            {
                return designedWindowName;
            }
            // Type 2 pastes into the tab page last remembered for this control, or into page 0 if
            // none was recorded.
            if (c.组件类型 == 2)
            {
                if (!controlPageIndexes.TryGetValue(selectedDesigner.Name, out b))
                {
                    b = 0;
                }
                return selectedDesigner.Name;
            }
            // Only types 1, 2 and 4 accept pasted children; anything else pastes into the window
            // itself.
            if (c.组件类型 != 1 && c.组件类型 != 4)
            {
                return designedWindowName;
            }
            return selectedDesigner.Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool FindControlElement(string a, out XElement b, out XElement c)
        {
            b = null;
            c = null;
            string d = a;
            if (string.IsNullOrEmpty(d))
            {
                return false;
            }
            if (excludedNames.Contains(d))
            {
                return false;
            }
            b = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName)?.RootElement?.Descendants().FirstOrDefault(a0 => string.Equals(a0.Attribute((XName)StringTable.StringTable.Lookup(134806))?.Value, d, StringComparison.Ordinal));
            if (b == null)
            {
                return false;
            }
            // A single wrapper element between the control and its container is skipped to reach
            // the layout parent.
            c = string.Equals(b.Parent?.Name.LocalName, StringTable.StringTable.Lookup(138638), StringComparison.Ordinal) ? b.Parent?.Parent : b.Parent;
            // True only for a control inside a grid container that already has the cell attribute
            // that EnsureControlAttributes adds.
            return c != null && IsGridContainer(c) && b.Attribute((XName)StringTable.StringTable.Lookup(134356)) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool HasControlElement(string a)
        {
            return FindControlElement(a, out XElement _, out XElement _);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CanUnwrapSingleControl()
        {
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
            if (isWindowSelected || selectedControls.Count != 2)
            {
                return false;
            }
            if (!FindControlElement(selectedControls[0].Name, out XElement a, out XElement b) || !FindControlElement(selectedControls[1].Name, out XElement c, out XElement d))
            {
                return false;
            }
            // Swapping requires the same layout container, the same direct XML parent, and the
            // cell attribute on both controls.
            return object.ReferenceEquals(b, d)
                && object.ReferenceEquals(a.Parent, c.Parent)
                && a.Attribute((XName)StringTable.StringTable.Lookup(134356)) != null
                && c.Attribute((XName)StringTable.StringTable.Lookup(134356)) != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SwapTwoControls()
        {
            if (!CanSwapTwoControls())
            {
                return;
            }
            WindowDesignerManager a = WindowDesignerManager.Instance;
            // The conditions are checked again because the XML may have changed since
            // CanSwapTwoControls ran.
            if (!FindControlElement(selectedControls[0].Name, out XElement b, out XElement c) || !FindControlElement(selectedControls[1].Name, out XElement d, out XElement e) || !object.ReferenceEquals(c, e))
            {
                return;
            }

            WindowDesignerManager.WindowStateSnapshot f = a.CaptureWindowStateSnapshot(designedWindowName);
            string g = b.Attribute((XName)StringTable.StringTable.Lookup(134356))?.Value;
            string h = d.Attribute((XName)StringTable.StringTable.Lookup(134356))?.Value;
            // Empty or equal values return before any edit, so no history entry is recorded.
            if (string.IsNullOrEmpty(g) || string.IsNullOrEmpty(h) || string.Equals(g, h, StringComparison.Ordinal))
            {
                return;
            }
            b.SetAttributeValue((XName)StringTable.StringTable.Lookup(134356), (object)h);
            d.SetAttributeValue((XName)StringTable.StringTable.Lookup(134356), (object)g);
            WindowDesignerManager.WindowStateSnapshot i = a.CaptureWindowStateSnapshot(designedWindowName);
            // A history entry for the root container is recorded under the window name; otherwise
            // under the container's own attribute.
            string j = object.ReferenceEquals(c, a.GetLoadedWindow(designedWindowName)?.RootElement) ? designedWindowName : c.Attribute((XName)StringTable.StringTable.Lookup(134806))?.Value;
            a.RecordWindowSnapshotChange(designedWindowName, j, StringTable.StringTable.Lookup(133828), -1, f, i);
            RefreshOpenWindowFromManager(false, false);
            RefreshAllHandles();
            ShowSelectionInPanel();
            ScheduleRefresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HandleClipboardCommand(int a)
        {
            if (a == 4)
            {
                CopySelectionToClipboard(false);
                return;
            }
            if (a == 5)
            {
                CopySelectionToClipboard(true);
                return;
            }
            if (a == 6)
            {
                PasteFromClipboard();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSelectionLocked(bool locked)
        {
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
        private void ReorderControls(bool a)
        {
            // Each control's flag is sent to the host first and then applied to the loaded XML.
            foreach (WindowDesignerManager.CreatedDesignerControl b in selectedControls)
            {
                Designer.HostPipeClient.Instance().SetBoolProperty(designedWindowName, b.Name, a);
                WindowDesignerManager.Instance.ReorderControl(designedWindowName, b.Name, a);
            }
            ApplyLoadedWindow();
            RaiseAllWindows();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryGetCommonParentHandle(out List<WindowDesignerManager.CreatedDesignerControl> a, out System.IntPtr b)
        {
            a = selectedControls.Where(a0 => a0 != null).ToList();
            b = System.IntPtr.Zero;
            // True only for two or more native windows that share one valid native parent. Any
            // control that is in lockedControlNames or in grid layout makes this return false.
            if (isWindowSelected || a.Count < 2)
            {
                return false;
            }
            foreach (WindowDesignerManager.CreatedDesignerControl c in a)
            {
                if (lockedControlNames.Contains(c.Name) || HasControlElement(c.Name) || c.WindowHandle == System.IntPtr.Zero || !IsWindow(c.WindowHandle))
                {
                    return false;
                }
                System.IntPtr d = GetParent(c.WindowHandle);
                if (d == System.IntPtr.Zero || !IsWindow(d))
                {
                    return false;
                }
                if (b == System.IntPtr.Zero)
                {
                    b = d;
                }
                else if (d != b)
                {
                    return false;
                }
            }
            return b != System.IntPtr.Zero;
        }
    }
}
