/*
 * Redo and history recording for a window designer work on per-window undo and redo stacks of
 * PropertyChange entries. Redo pops the top entry and branches on its kind: whole-window
 * snapshots, custom data bytes, control rects, control creation or deletion, and plain property
 * values. It applies the entry to the loaded window XML and CustomDataStore, then pushes it onto
 * the undo stack; the last three kinds also pull in adjacent entries that share a nonzero GroupId.
 * The results are published through the Last* properties, which Redo clears first, and each
 * success calls MarkDirty. The two Record methods push new undo entries and clear the window's
 * redo stack, so a fresh edit discards what could be redone.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using Designer;
using DesignerRegistry;
using ProjectPaths;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerManager
    {
        /// <summary>
        /// Returns true only when at least one entry was applied. appliedChanges gets name and
        /// display pairs for snapshot, custom data and plain property redos, and stays empty for
        /// rect and structure redos, which report through the Last* properties instead.
        /// </summary>
        public bool Redo(string windowName, out List<(string name, string displayValue)> appliedChanges)
        {
            // Every output is reset before any early return, so a failed redo leaves no results
            // from an earlier call.
            appliedChanges = [];
            LastStructureHistoryChange = null;
            LastStructureHistoryChanges = [];
            LastControlRectHistoryChange = null;
            LastControlRectHistoryChanges = [];
            LastPropertyHistoryObjectName = null;
            LastWindowSnapshotHistory = false;

            try
            {
                // An unknown window or an empty redo stack means nothing to redo, and nothing is
                // popped.
                if (!redoStacks.ContainsKey(windowName) || redoStacks[windowName].Count == 0)
                    return false;

                // The undo stack is created on demand, because a window can have redo history
                // before it has any undo entries.
                if (!undoStacks.ContainsKey(windowName))
                    undoStacks[windowName] = new Stack<PropertyChange>();

                // Only this top entry's kind picks the branch below; the grouping loops then take
                // further entries only when they have the same kind.
                var redoChange = redoStacks[windowName].Pop();
                if (redoChange.Kind == PropertyChange.ChangeKind.WindowSnapshot)
                {
                    var snapshotWindowData = GetLoadedWindow(windowName);
                    // If the window is not loaded or has no root XML in the snapshot, the entry
                    // goes back onto the redo stack, so the stacks are left as they were.
                    if (snapshotWindowData == null || !RestoreWindowSnapshot(snapshotWindowData, redoChange.NewWindowSnapshot))
                    {
                        redoStacks[windowName].Push(redoChange);
                        return false;
                    }

                    undoStacks[windowName].Push(redoChange);
                    LastPropertyHistoryObjectName = redoChange.ObjectName;
                    LastWindowSnapshotHistory = true;
                    // The display value is a fixed string-table text, not data from the snapshot.
                    appliedChanges.Add((redoChange.PropertyName, StringTable.StringTable.Lookup(136716)));
                    MarkDirty(windowName);
                    return true;
                }
                if (redoChange.Kind == PropertyChange.ChangeKind.CustomData)
                {
                    var customWindowData = GetLoadedWindow(windowName);
                    // ApplyCustomData fails when the target object can't be found in the XML, or
                    // when the multi-tab reselect fails; in both cases the entry is returned to
                    // the redo stack.
                    if (customWindowData == null || !ApplyCustomData(customWindowData, redoChange, redoChange.NewData))
                    {
                        redoStacks[windowName].Push(redoChange);
                        return false;
                    }

                    undoStacks[windowName].Push(redoChange);
                    LastPropertyHistoryObjectName = redoChange.ObjectName;
                    // Non-empty new data reports the same fixed text as a snapshot redo; null or
                    // zero-length data reports an empty string.
                    appliedChanges.Add((redoChange.PropertyName, redoChange.NewData != null && redoChange.NewData.Length > 0 ? StringTable.StringTable.Lookup(136716) : string.Empty));
                    MarkDirty(windowName);
                    return true;
                }

                if (redoChange.Kind == PropertyChange.ChangeKind.ControlRect)
                {
                    var rectChanges = new List<PropertyChange> { redoChange };
                    // GroupId 0 means ungrouped. For example, with entries A(5), B(5), C(7) on top
                    // of the redo stack, redoing A also pops B and stops at C.
                    if (redoChange.GroupId != 0)
                    {
                        while (redoStacks[windowName].Count > 0
                               && redoStacks[windowName].Peek().Kind == PropertyChange.ChangeKind.ControlRect
                               && redoStacks[windowName].Peek().GroupId == redoChange.GroupId)
                        {
                            rectChanges.Add(redoStacks[windowName].Pop());
                        }
                    }

                    var restoredRectChanges = new List<ControlRectHistoryChange>();
                    // Entries are applied in pop order, which is the order they sit on the redo
                    // stack.
                    foreach (var rectChange in rectChanges)
                    {
                        // This writes the rect into the control's rect attribute. It returns false
                        // when no control has that name or the rect is empty.
                        if (!SetControlRect(windowName, rectChange.ControlName, rectChange.NewValue))
                            continue;

                        // Only rects that were actually written go onto the undo stack and into
                        // the reported list.
                        undoStacks[windowName].Push(rectChange);
                        restoredRectChanges.Add(new ControlRectHistoryChange
                        {
                            ControlName = rectChange.ControlName,
                            Rect = rectChange.NewValue
                        });
                    }

                    // When no rect in the group could be written, the Last* rect properties stay
                    // as they were reset.
                    if (restoredRectChanges.Count == 0)
                        return false;

                    LastControlRectHistoryChanges = restoredRectChanges;
                    // The single-change property always mirrors the last item of the list.
                    LastControlRectHistoryChange = restoredRectChanges[restoredRectChanges.Count - 1];
                    MarkDirty(windowName);
                    return true;
                }

                // Redoing a creation inserts the saved control XML again, and redoing a deletion
                // removes the control whose name matches that XML.
                if (redoChange.Kind == PropertyChange.ChangeKind.ControlDeletion
                    || redoChange.Kind == PropertyChange.ChangeKind.ControlCreation)
                {
                    var structureChanges = new List<PropertyChange> { redoChange };
                    if (redoChange.GroupId != 0)
                    {
                        while (redoStacks[windowName].Count > 0
                               && redoStacks[windowName].Peek().Kind == redoChange.Kind
                               && redoStacks[windowName].Peek().GroupId == redoChange.GroupId)
                        {
                            structureChanges.Add(redoStacks[windowName].Pop());
                        }
                    }

                    var restoredStructureChanges = new List<StructureHistoryChange>();
                    foreach (var structureChange in structureChanges)
                    {
                        var restored = structureChange.Kind == PropertyChange.ChangeKind.ControlCreation
                            ? InsertControlElement(windowName, structureChange)
                            : RemoveControlElement(windowName, structureChange);
                        if (!restored)
                            continue;

                        // An entry that carries a new window snapshot also has its whole root and
                        // custom data replaced after the insert or remove. The result of that
                        // restore is not checked.
                        if (structureChange.NewWindowSnapshot?.RootXml != null)
                        {
                            var snapshotWindowData = GetLoadedWindow(windowName);
                            if (snapshotWindowData != null)
                                RestoreWindowSnapshot(snapshotWindowData, structureChange.NewWindowSnapshot);
                        }

                        undoStacks[windowName].Push(structureChange);
                        // CreateStructureChange copies the control XML, so the reported change
                        // doesn't share an element with the history entry.
                        restoredStructureChanges.Add(CreateStructureChange(structureChange));
                    }

                    if (restoredStructureChanges.Count == 0)
                        return false;

                    LastStructureHistoryChanges = restoredStructureChanges;
                    LastStructureHistoryChange = restoredStructureChanges[restoredStructureChanges.Count - 1];

                    MarkDirty(windowName);
                    return true;
                }

                // Plain property edits group on GroupId and kind, so adjacent entries of the same
                // kind with the same nonzero id are redone together.
                var groupId = redoChange.GroupId;
                // Grouping mirrors the rect and structure branches: same kind and same nonzero
                // GroupId.
                var changes = new List<PropertyChange> { redoChange };

                if (groupId != 0)
                {
                    while (redoStacks[windowName].Count > 0
                           && redoStacks[windowName].Peek().Kind == redoChange.Kind
                           && redoStacks[windowName].Peek().GroupId == groupId)
                    {
                        changes.Add(redoStacks[windowName].Pop());
                    }
                }

                // The window is looked up once for the whole group. If it is not loaded, the
                // popped entries are not applied or pushed.
                var windowData = GetLoadedWindow(windowName);
                if (windowData == null)
                    return false;

                var changed = false;
                foreach (var change in changes)
                {
                    // Each entry is pushed onto the undo stack before it is applied, whether or
                    // not the apply below succeeds.
                    undoStacks[windowName].Push(change);

                    // A null result, from an unknown property type code or a conversion exception,
                    // skips the apply for that entry.
                    var serialized = ConvertPropertyValue(change.PropertyType, change.NewValue);
                    if (serialized != null && TryResolveTarget(
                        windowData,
                        change,
                        out var objName,
                        out var rawClass))
                    {
                        ApplyPropertyChange(rawClass, objName, change.PropertyIndex, serialized, change.PropertyName, change.NewValue, false, windowName);
                        // After the loop this holds the target of the last applied entry, and it
                        // is the window name when that entry targeted the window itself.
                        LastPropertyHistoryObjectName = objName;
                        appliedChanges.Add((change.PropertyName, change.NewValue));
                        changed = true;
                    }
                }

                // Bounds are reapplied only when the last applied target is the window and some
                // entry in the group is the structured panel items property.
                if (changed
                    && string.Equals(LastPropertyHistoryObjectName, windowName, StringComparison.Ordinal)
                    && changes.Any(static change => StructuredPanelItemsProperty.IsPropertyName(change.PropertyName)))
                {
                    ApplyWindowBounds(windowData);
                }

                if (changed)
                    MarkDirty(windowName);
                return changed;
            }
            catch (Exception)
            {
                // Any exception is reported as false, and the stacks keep whatever state they had
                // reached.
                return false;
            }
        }

        /// <summary>
        /// The root is deep-copied with the XElement copy constructor, so later edits to the live
        /// document don't change the snapshot. Returns null when the window is not loaded or has no
        /// root element.
        /// </summary>
        public WindowStateSnapshot CaptureWindowStateSnapshot(string windowName)
        {
            var windowData = GetLoadedWindow(windowName);
            if (windowData?.RootElement == null)
                return null;

            return new WindowStateSnapshot
            {
                RootXml = new XElement(windowData.RootElement),
                CustomData = CustomDataStore.GetScopeEntries(windowData.ProjectPath, windowData.WindowName)
            };
        }

        /// <summary>
        /// Both snapshots must carry root XML, or nothing is recorded and false is returned. The
        /// entry takes currentGroupId, and the whole redo stack for the window is cleared.
        /// </summary>
        public bool RecordWindowSnapshotChange(string windowName, string objectName, string propertyName, int propertyIndex, WindowStateSnapshot oldSnapshot, WindowStateSnapshot newSnapshot)
        {
            if (oldSnapshot?.RootXml == null || newSnapshot?.RootXml == null)
                return false;

            if (!undoStacks.ContainsKey(windowName))
                undoStacks[windowName] = new Stack<PropertyChange>();

            undoStacks[windowName].Push(new PropertyChange
            {
                Kind = PropertyChange.ChangeKind.WindowSnapshot,
                PropertyName = propertyName,
                PropertyIndex = propertyIndex,
                PropertyType = 10,
                ObjectName = objectName,
                OldWindowSnapshot = oldSnapshot,
                NewWindowSnapshot = newSnapshot,
                GroupId = currentGroupId
            });

            if (redoStacks.ContainsKey(windowName))
                redoStacks[windowName].Clear();

            MarkDirty(windowName);
            return true;
        }

        /// <summary>
        /// Null arrays are treated as empty, so null versus empty counts as no change and records
        /// nothing. ToArray stores copies, so later changes to the caller's arrays don't alter
        /// history.
        /// </summary>
        public bool RecordCustomPropertyChange(string windowName, string objectName, string propertyName, int propertyIndex, byte[] oldData, byte[] newData)
        {
            oldData ??= Array.Empty<byte>();
            newData ??= Array.Empty<byte>();
            if (oldData.SequenceEqual(newData))
                return false;

            if (!undoStacks.ContainsKey(windowName))
                undoStacks[windowName] = new Stack<PropertyChange>();

            // The same binding id goes into both OldValue and NewValue, because the changing part
            // of this entry is the byte data, not the text value.
            var binding = CustomDataStore.BuildId(windowName, objectName, propertyName);
            undoStacks[windowName].Push(new PropertyChange
            {
                Kind = PropertyChange.ChangeKind.CustomData,
                PropertyName = propertyName,
                OldValue = binding,
                NewValue = binding,
                PropertyIndex = propertyIndex,
                PropertyType = 10,
                ObjectName = objectName,
                OldData = oldData.ToArray(),
                NewData = newData.ToArray(),
                GroupId = currentGroupId
            });

            if (redoStacks.ContainsKey(windowName))
                redoStacks[windowName].Clear();

            MarkDirty(windowName);
            return true;
        }

        /// <summary>
        /// The custom data scope is replaced first, then a copy of the snapshot root is installed,
        /// so the same snapshot can be restored again by later undo or redo. The three branches
        /// cover no document, a document without a root, and an existing root to swap out.
        /// RootElement is re-read afterwards because ReplaceWith detaches the old element.
        /// </summary>
        private bool RestoreWindowSnapshot(WindowXmlData windowData, WindowStateSnapshot snapshot)
        {
            if (windowData == null || snapshot?.RootXml == null)
                return false;

            CustomDataStore.ReplaceScopeEntries(windowData.ProjectPath, windowData.WindowName, snapshot.CustomData);

            var restoredRoot = new XElement(snapshot.RootXml);
            if (windowData.XmlDocument == null)
                windowData.XmlDocument = new XDocument(restoredRoot);
            else if (windowData.XmlDocument.Root == null)
                windowData.XmlDocument.Add(restoredRoot);
            else
                windowData.XmlDocument.Root.ReplaceWith(restoredRoot);

            windowData.RootElement = windowData.XmlDocument.Root;
            return windowData.RootElement != null;
        }

        /// <summary>
        /// Writes the bytes to CustomDataStore under the window, object and property id, syncs
        /// multi-tab pages, and then updates the property with the packed bytes, using the id as
        /// the text value. Null data is stored as an empty array.
        /// </summary>
        private bool ApplyCustomData(WindowXmlData windowData, PropertyChange change, byte[] data)
        {
            if (!TryResolveTarget(windowData, change, out var objectName, out var rawClassName))
                return false;

            var key = CustomDataStore.BuildId(windowData.WindowName, objectName, change.PropertyName);
            var value = data ?? [];
            CustomDataStore.Write(windowData.ProjectPath, key, value);
            SyncMultiTabPages(windowData.WindowName, objectName, value);
            var updated = ApplyPropertyChange(
                rawClassName,
                objectName,
                change.PropertyIndex,
                FB.Pack(value),
                change.PropertyName,
                key,
                false,
                windowData.WindowName);
            // For multi-tab components the designer rebuilds the window from the XML, keeping the
            // object selected, so the result is false when no designer is open for the window.
            if (updated && IsMultiTabComponent(rawClassName))
                updated = WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName)?.SelectNamedObject(objectName, false) ?? false;

            return updated;
        }

        /// <summary>
        /// On success, objectName is the resolved name and rawClassName is the local name of the
        /// target element. For example, a change with an empty ObjectName on window "Main" resolves
        /// to ("Main", the root element's local name).
        /// </summary>
        private static bool TryResolveTarget(WindowXmlData windowData, PropertyChange change, out string objectName, out string rawClassName)
        {
            objectName = null;
            rawClassName = null;
            if (windowData?.RootElement == null || change == null)
                return false;

            // An empty ObjectName targets the window itself. Controls are matched on the name
            // attribute, and the first hit in document order wins.
            var targetObjectName = string.IsNullOrEmpty(change.ObjectName)
                ? windowData.WindowName
                : change.ObjectName;
            var targetElement = string.Equals(targetObjectName, windowData.WindowName, StringComparison.Ordinal)
                ? windowData.RootElement
                : windowData.RootElement.Descendants().FirstOrDefault(element =>
                    string.Equals(element.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value, targetObjectName, StringComparison.Ordinal));

            if (targetElement == null)
                return false;

            objectName = targetObjectName;
            rawClassName = targetElement.Name.LocalName;
            return !string.IsNullOrEmpty(rawClassName);
        }

        /// <summary>
        /// ControlName is taken from the name attribute of the saved XML, not from the change's
        /// ControlName, and it is null when the XML is missing.
        /// </summary>
        private static StructureHistoryChange CreateStructureChange(PropertyChange change)
        {
            return new StructureHistoryChange
            {
                ControlName = change.ControlXml?.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value,
                ParentControlName = change.ParentControlName,
                ParentTabIndex = change.ParentTabIndex,
                ControlXml = change.ControlXml == null ? null : new XElement(change.ControlXml),
                IsCreation = change.Kind == PropertyChange.ChangeKind.ControlCreation
            };
        }

        /// <summary>
        /// Custom data is restored before the element is inserted. A ChildIndex at or past the
        /// sibling count appends the control, and a negative one inserts it first. For example,
        /// with three siblings, index 1 places the control before the second sibling, and index 5
        /// appends it.
        /// </summary>
        private bool InsertControlElement(string windowName, PropertyChange change)
        {
            var windowData = GetLoadedWindow(windowName);
            var parent = FindParentElement(windowData, change.ParentControlName, change.ParentTabIndex);
            if (parent == null || change.ControlXml == null)
                return false;

            ApplyStructureCustomData(windowData, change.StructureCustomData, restore: true);

            var restoredControl = new XElement(change.ControlXml);
            var siblings = parent.Elements().ToArray();
            if (change.ChildIndex >= siblings.Length)
            {
                parent.Add(restoredControl);
            }
            else
            {
                siblings[Math.Max(0, change.ChildIndex)].AddBeforeSelf(restoredControl);
            }

            return true;
        }

        /// <summary>
        /// The control is found by the name attribute in the saved XML, first match in document
        /// order. Its custom data keys are deleted before the element is removed.
        /// </summary>
        private bool RemoveControlElement(string windowName, PropertyChange change)
        {
            var windowData = GetLoadedWindow(windowName);
            var controlName = change.ControlXml?.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value;
            var control = windowData?.RootElement?
                .Descendants()
                .FirstOrDefault(element => string.Equals(
                    element.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value,
                    controlName,
                    StringComparison.Ordinal));
            if (control == null)
                return false;

            ApplyStructureCustomData(windowData, change.StructureCustomData, restore: false);

            control.Remove();
            return true;
        }

        /// <summary>
        /// Walks the control and all its descendants. For each named node whose component info is
        /// known, it records every custom property under its built id: a cloned byte array when the
        /// store holds a value under the normalized key, otherwise null. ApplyStructureCustomData
        /// later treats a null as a delete.
        /// </summary>
        private Dictionary<string, byte[]> CollectDynamicPropertyValues(WindowXmlData windowData, XElement controlXml)
        {
            var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            if (windowData == null || controlXml == null)
                return result;

            var currentData = CustomDataStore.GetScopeEntries(windowData.ProjectPath, windowData.WindowName);
            foreach (var node in controlXml.DescendantsAndSelf())
            {
                var controlName = node.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value;
                if (string.IsNullOrEmpty(controlName))
                    continue;

                var componentInfo = FindComponentInfo(node.Name.LocalName);
                if (componentInfo == null)
                    continue;

                foreach (var property in componentInfo.属性列表.Where(static property => property.IsCustomProperty))
                {
                    var key = CustomDataStore.BuildId(windowData.WindowName, controlName, property.名称);
                    if (CustomDataStore.TryNormalizeId(key, out var storageKey)
                        && currentData.TryGetValue(storageKey, out var value))
                        result[key] = value == null ? [] : (byte[])value.Clone();
                    else
                        result[key] = null;
                }
            }

            return result;
        }

        /// <summary>
        /// With restore true, non-null values are written and null values are deleted. With restore
        /// false, every key is deleted whatever its value.
        /// </summary>
        private static void ApplyStructureCustomData(WindowXmlData windowData, IDictionary<string, byte[]> customData, bool restore)
        {
            if (windowData == null || customData == null)
                return;

            foreach (var item in customData)
            {
                if (restore && item.Value != null)
                    CustomDataStore.Write(windowData.ProjectPath, item.Key, item.Value);
                else
                    CustomDataStore.Delete(windowData.ProjectPath, item.Key);
            }
        }

        private bool SetControlRect(string windowName, string controlName, string rect)
        {
            var windowData = GetLoadedWindow(windowName);
            var control = windowData?.RootElement?
                .Descendants()
                .FirstOrDefault(element => string.Equals(
                    element.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value,
                    controlName,
                    StringComparison.Ordinal));
            // An empty rect string is rejected, so the attribute is never cleared through this
            // path.
            if (control == null || string.IsNullOrEmpty(rect))
                return false;

            control.SetAttributeValue(StringTable.StringTable.Lookup(136618), rect);
            return true;
        }

        /// <summary>
        /// The window name resolves to the root element. Any other name is matched by the name
        /// attribute, first in document order.
        /// </summary>
        private static XElement FindParentElement(WindowXmlData windowData, string parentControlName, int parentTabIndex = -1)
        {
            if (windowData?.RootElement == null || string.IsNullOrEmpty(parentControlName))
                return null;

            if (string.Equals(parentControlName, windowData.WindowName, StringComparison.Ordinal))
                return windowData.RootElement;

            var parent = windowData.RootElement.Descendants().FirstOrDefault(element =>
                string.Equals(element.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value, parentControlName, StringComparison.Ordinal));
            // A negative tab index returns the named control itself. Otherwise it returns that tab
            // page child of the control, so index 1 gives the second tab page element, or null
            // when there are fewer pages.
            if (parent == null || parentTabIndex < 0)
                return parent;

            return parent.Elements(XName.Get(DesignerTabPageIndexService.TabPageElementName)).ElementAtOrDefault(parentTabIndex);
        }

        /// <summary>
        /// Maps a property type code and text to packed bytes. Parse failures pack a zero or false
        /// default, an unknown code returns null, and any exception also returns null; Redo uses a
        /// null result to skip the entry.
        /// </summary>
        internal byte[] ConvertPropertyValue(int propType, string value)
        {
            try
            {
                switch (propType)
                {
                    case 0:
                        string intValue = value ?? "";
                        // 考虑尺寸这样的小数值
                        int dotIndex = intValue.IndexOf('.');
                        // The fraction is cut off, not rounded: "12.7" becomes 12. A leading dot
                        // such as ".5" gives index 0, so the text is kept whole, fails to parse,
                        // and packs 0.
                        if (dotIndex > 0)
                        {
                            intValue = intValue.Substring(0, dotIndex);
                        }

                        if (int.TryParse(intValue, out int intVal))
                        {
                            return FB.Pack(intVal);
                        }
                        return FB.Pack(0);

                    case 1:
                        // The same texts as the stored defaults and TryParseBooleanText; anything else
                        // packs false.
                        bool boolVal;
                        return FB.Pack(TryParseBooleanText(value, out boolVal) && boolVal);

                    case 2:
                        // Colors are parsed as a plain decimal integer, so any other text form
                        // packs 0.
                        if (int.TryParse(value, out int colorVal))
                        {
                            return FB.Pack(colorVal);
                        }

                        return FB.Pack(0);

                    case 3:
                        if (int.TryParse(value, out int numberVal))
                        {
                            return FB.Pack(numberVal);
                        }

                        return FB.Pack(0);

                    case 4:
                        // double.TryParse uses the current culture, so the decimal separator
                        // depends on the machine.
                        if (double.TryParse(value, out double doubleVal))
                        {
                            return FB.Pack(doubleVal);
                        }
                        return FB.Pack(0.0);

                    case 5:

                        return FB.Pack(0);

                    case 6:

                        // A null text is packed as an empty string.
                        return FB.PackW(value ?? "");

                    case 7:

                        return FB.Pack(0);
                    default:

                        return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Resizes the window from the width and height in the root's rect attribute. The designer
        /// is tried first; only when no designer is found or TrySetLogicalSize returns false does
        /// it send DPI-scaled bounds to the host.
        /// </summary>
        private void ApplyWindowBounds(WindowXmlData windowData)
        {
            if (windowData?.RootElement == null)
                return;

            // A missing rect attribute falls back to the default rect. The value must split into
            // exactly four parts, and parts 2 and 3 are read as width and height.
            var rect = (windowData.RootElement.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(138740))
                .Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
            if (rect.Length != 4)
                return;

            // float.TryParse also uses the current culture, and a part that fails to parse leaves
            // the bounds unchanged.
            if (!float.TryParse(rect[2], out float width) || !float.TryParse(rect[3], out float height))
                return;

            var control = WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName);
            if (control?.TrySetLogicalSize(width, height) == true)
                return;

            // The scale is the screen's horizontal DPI over 96. For example, at 144 DPI it is 1.5,
            // so a width of 400 becomes 600.
            float dpi = 1f;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                dpi = g.DpiX / 96f;

            // The position is always 10 by 10 scaled by the same factor, so it becomes 15 at a
            // scale of 1.5.
            HostPipeClient.Instance()
                .SetBounds(
                    windowData.WindowName,
                    (int)Math.Round(10f * dpi),
                    (int)Math.Round(10f * dpi),
                    (int)Math.Round(width * dpi),
                    (int)Math.Round(height * dpi));
        }
    }
}
