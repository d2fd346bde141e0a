/*
 * Shows and edits the properties of objects in a window-design XML document. LoadWindowXml fills
 * the object combo with the root and each named descendant. Selecting an entry goes through
 * OnObjectSelectionChanged and ShowObjectProperties, which turn the element's attributes and the
 * manager's property metadata into PropertyRow editors. Edits come back through CommitEdit or
 * OnComboSelectionChanged and are written by SetPropertyValue via WindowDesignerManager.
 * LoadMultiSelection instead shows the properties that two or more objects share, and then writes
 * go to every selected object inside one history group. The methods share currentWindowName,
 * currentObjectName, designDocument, objectInfos, multiSelectedObjects, propertyRows and
 * currentIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using EventBindings;
using ProjectPaths;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PropertyPanelControl : UserControl
    {
        /// <summary>
        /// Treats the event combo as a menu: picking an event toggles its binding for the current
        /// object. The combo then returns to no selection.
        /// </summary>
        private void OnEventSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedItem = eventComboBox.SelectedItem as CheckableMenuItem;
            // Resetting SelectedIndex to -1 below raises SelectionChanged again with no selected
            // item, and that nested call stops here.
            if (selectedItem == null || selectedItem.GetEventInfo() == null)
            {
                return;
            }

            // Clearing the selection means that picking the same event again is still a change and
            // raises this handler again.
            eventComboBox.SelectedIndex = -1;
            eventComboBox.IsDropDownOpen = false;

            try
            {
                string objectType = GetCurrentObjectType();
                // A toggle needs a window, an object and a known object type. With any of them
                // empty, the pick is dropped after the combo has already been reset.
                if (string.IsNullOrEmpty(currentWindowName) || string.IsNullOrEmpty(currentObjectName) || string.IsNullOrEmpty(objectType))
                {
                    return;
                }

                // A true result clears loadedEventListKey, so the next click on the event list
                // loads it again for the current object after the toggle.
                bool shouldInvokeCallback = BindingService.ToggleEventBinding(currentWindowName, currentObjectName, objectType, selectedItem.GetEventInfo());
                if (shouldInvokeCallback)
                {
                    loadedEventListKey = null;
                }
            }
            catch (Exception ex)
            {
                // Failures from the binding service only go to debug output, so the UI stays as it
                // was.
                System.Diagnostics.Debug.WriteLine($"[PropertyPanelControl.OnEventSelectionChanged] EXCEPTION: {ex}");
            }
        }

        #region Event handler combo

        /// <summary>
        /// Marks each event item as checked when the binding service reports it bound for the
        /// current window, object and type.
        /// </summary>
        private void RefreshEventCheckStates(string objectType)
        {
            HashSet<string> boundEvents = BindingService.GetBoundEvents(currentWindowName, currentObjectName, objectType);
            foreach (var item in eventComboBox.Items)
            {
                var menuItem = item as CheckableMenuItem;
                // Items that are not CheckableMenuItem, or that have no event info, are left
                // alone.
                if (menuItem?.GetEventInfo() != null)
                {
                    // The match uses the event info's WindowName against the set of bound names.
                    menuItem.SetChecked(boundEvents.Contains(menuItem.GetEventInfo().WindowName));
                }
            }
            // Items.Refresh redraws the items so the new check marks appear.
            eventComboBox.Items.Refresh();
        }

        #endregion

        /// <summary>
        /// Builds a key of three parts separated by "::", with null parts as empty. For example,
        /// JoinKey("main", null, "Left") gives "main::::Left".
        /// </summary>
        private static string JoinKey(string windowName, string objectName, string propertyName)
        {
            return (windowName ?? string.Empty) + "::" + (objectName ?? string.Empty) + "::" + (propertyName ?? string.Empty);
        }

        /// <summary>
        /// Rebuilds the object list from a window document and selects one object, which fills the
        /// property panel through the combo's selection handler. isLoadingObjects stays true for
        /// the whole load and is reset in finally, even when an exception is logged.
        /// </summary>
        public void LoadWindowXml(XDocument windowXml, string windowName = null, string selectedObjectName = null)
        {
            try
            {
                isLoadingObjects = true;
                // Any earlier multi-selection is dropped, so later writes go to a single object
                // again.
                multiSelectedObjects.Clear();
                designDocument = windowXml;
                objectInfos.Clear();
                ClearMultiSelectionMenu();

                objectComboBox.Items.Clear();
                
                // A null document, or one with no root, empties the panels, the rows and the
                // commit handler, and forgets both current names.
                if (windowXml == null || windowXml.Root == null)
                {
                    propListPanel.Children.Clear();
                    if (layoutPropertyPanel != null)
                    {
                        layoutPropertyPanel.Children.Clear();
                    }
                    SetLayoutDesignerEnabled(false, null);
                    commitHandler = null;
                    propertyRows.Clear();
                    currentObjectName = null;
                    currentWindowName = null;
                    return;
                }
                
                var rootElement = windowXml.Root;
                
                // A null or empty windowName becomes "root". The same name is the key of the
                // root's ObjectInfo and is what FindElementByName matches for the root.
                if (string.IsNullOrEmpty(windowName))
                {
                    windowName = "root";
                }
                
                currentWindowName = windowName;
                
                string windowType = rootElement.Name.LocalName;
                
                // The root element's local name is its object type. The root is always added
                // first, so it sits at combo index 0.
                objectInfos[windowName] = new ObjectInfo
                {
                    ObjectType = windowType,
                    DllPath = System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "DistControlDLL.dll")
                };
                
                objectComboBox.Items.Add(windowName + " (" + windowType + ")");
                
                // Adds each named descendant in depth-first document order. A repeated name
                // replaces the earlier ObjectInfo, but each element still gets its own combo item.
                CollectChildWindowObjects(rootElement);
                
                if (objectComboBox.Items.Count > 0)
                {
                    // A requested name that is unknown falls back to the window itself. For
                    // example, asking for "btn9" with no such entry selects "root (type)" at index
                    // 0.
                    string selectedName = !string.IsNullOrEmpty(selectedObjectName) && objectInfos.ContainsKey(selectedObjectName)
                        ? selectedObjectName
                        : windowName;
                    int selectedIndex = 0;
                    for (int index = 0; index < objectComboBox.Items.Count; index++)
                    {
                        if (string.Equals(GetObjectNameFromItem(objectComboBox.Items[index]), selectedName, StringComparison.Ordinal))
                        {
                            selectedIndex = index;
                            break;
                        }
                    }

                    // Setting SelectedIndex raises the object selection handler, which shows the
                    // properties. currentObjectName is then set to the name that was chosen.
                    objectComboBox.SelectedIndex = selectedIndex;
                    currentObjectName = selectedName;
                    RefreshMultiSelectionItem();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"LoadWindowXml error: {ex.Message}");
            }
            finally
            {
                isLoadingObjects = false;
            }
        }
        
        /// <summary>
        /// Shows one property list for two or more objects at once. A null list, fewer than two
        /// non-null objects, or a document with no root leaves the panel unchanged.
        /// </summary>
        public void LoadMultiSelection(XDocument windowXml, string windowName, IEnumerable<MultiSelectionObject> objects)
        {
            var selected = (objects == null ? null : objects.Where(o => o != null).ToList()) ?? new List<MultiSelectionObject>();

            if (selected.Count < 2 || windowXml == null || windowXml.Root == null)
            {
                return;
            }

            isLoadingObjects = true;
            try
            {
                multiSelectedObjects.Clear();
                multiSelectedObjects.AddRange(selected);
                designDocument = windowXml;
                currentWindowName = windowName;
                // The combo shows one synthetic entry built from the count. That entry is also the
                // objectInfos key, and its type is taken from the first object.
                currentObjectName = $"{selected.Count}项";

                objectInfos.Clear();
                ClearMultiSelectionMenu();
                objectComboBox.Items.Clear();
                objectInfos[currentObjectName] = new ObjectInfo
                {
                    ObjectType = selected[0].ObjectType
                };
                objectComboBox.Items.Add(currentObjectName);
                objectComboBox.SelectedIndex = 0;

                var manager = WindowDesignerManager.Instance;
                // Keeps only the first object's properties that every selected object also has
                // with the same type id. Properties missing on any object, or typed differently,
                // are left out.
                var metas = manager.GetComponentProperties(selected[0].ObjectType)
                    .Where(m => selected.All(o => manager.GetPropertyMetadata(o.ObjectType, m.名称)?.类型 == m.类型))
                    .ToList();

                var rows = new List<PropertyRowInfo>();
                foreach (var meta in metas)
                {
                    var firstValue = manager.GetCurrentPropertyTextValue(selected[0].Name, meta.名称, windowName);
                    // A property shows its value only when all objects' text values match by
                    // ordinal comparison. Otherwise the value is empty and the row is marked 不确定值.
                    var allSame = selected.Skip(1).All(o => string.Equals(manager.GetCurrentPropertyTextValue(o.Name, meta.名称, windowName), firstValue, StringComparison.Ordinal));
                    rows.Add(new PropertyRowInfo
                    {
                        名称 = meta.名称,
                        类型 = GetTypeName(meta.类型),
                        TypeId = meta.类型,
                        值 = allSame ? firstValue : "",
                        可空 = meta.可空 == 1,
                        枚举值 = meta.枚举值 ?? "",
                        子项 = meta.子项 != 0,
                        不确定值 = !allSame
                    });
                }

                // No name row is added, because the synthetic entry cannot be renamed. The layout
                // designer is turned off for multi-selection.
                PopulatePropertyPanel(currentObjectName, rows, false);
                isInitialized = true;

                if (layoutPropertyPanel != null)
                {
                    layoutPropertyPanel.Children.Clear();
                }
                SetLayoutDesignerEnabled(false, null);
            }
            finally
            {
                isLoadingObjects = false;
            }
        }
        
        /// <summary>
        /// Walks the whole subtree recursively. An element whose name attribute is missing or empty
        /// gets no entry, but its children are still visited.
        /// </summary>
        private void CollectChildWindowObjects(XElement element)
        {
            foreach (var child in element.Elements())
            {
                // The same attribute lookup is used by FindElementByName, so only names listed
                // here can be found there.
                string objectName = child.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                
                if (!string.IsNullOrEmpty(objectName))
                {
                    objectInfos[objectName] = new ObjectInfo
                    {
                        ObjectType = child.Name.LocalName,
                        DllPath = System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                            "DistControlDLL.dll")
                    };
                    
                    // Combo text is "name (type)". RenameObject keeps the part after the name when
                    // it renames an entry.
                    objectComboBox.Items.Add(objectName + " (" + child.Name.LocalName + ")");
                }
                
                CollectChildWindowObjects(child);
            }
        }

        /// <summary>
        /// Selects an object by its name. Asking for the current object again redraws it directly,
        /// because setting the same index would raise no selection change.
        /// </summary>
        public void SelectObjectByName(string objectName)
        {
            if (string.IsNullOrEmpty(objectName))
            {
                return;
            }

            if (currentObjectName == objectName)
            {
                ShowObjectProperties(objectName);
                return;
            }

            // Changing SelectedIndex raises objectComboBox_SelectionChanged, which redraws the panel. A
            // name that is not found leaves the selection as it was.
            for (int i = 0; i < objectComboBox.Items.Count; i++)
            {
                if (GetObjectNameFromItem(objectComboBox.Items[i]) == objectName)
                {
                    objectComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        #region WPF Event Handlers

        /// <summary>
        /// Redraws the panel for one object. The order is: build rows from the element, fill the
        /// panel, mark it initialized, refresh the layout designer, then pass this panel to the
        /// type's response callback.
        /// </summary>
        private async Task ShowObjectProperties(string objectName)
        {
            try
            {
                // When there is no document or the name is not found, the panel keeps showing what
                // it showed before.
                if (designDocument == null || designDocument.Root == null)
                {
                    return;
                }
                var element = FindElementByName(designDocument.Root, objectName);
                if (element == null)
                {
                    return;
                }
                var rows = BuildPropertyRows(element);
                PopulatePropertyPanel(objectName, rows, true);
                isInitialized = true;
                
                RefreshLayoutDesignerForCurrentObject();
                
                string elementTypeName = GetCurrentObjectType();
                if (!string.IsNullOrEmpty(elementTypeName))
                {
                    var manager = WindowDesignerManager.Instance;
                    manager.InvokePropertyPanelResponseCallback(elementTypeName, this);
                }
            }
            catch (Exception ex)
            {
                // Errors go only to debug output and are not passed on to the caller.
                System.Diagnostics.Debug.WriteLine($"[PropertyPanelControl] ShowObjectProperties error: {ex}");
            }
        }

        #endregion

        private async void OnObjectSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selected item, as happens after the items are cleared, keeps the previous
            // name rather than clearing it.
            currentObjectName = GetObjectNameFromItem(objectComboBox.SelectedItem) ?? currentObjectName;
            await ShowObjectProperties(currentObjectName);
        }

        /// <summary>
        /// Finds an element by its name attribute, depth first, and returns the first match. The
        /// window's own name returns the element it was called with, which callers pass as the
        /// root.
        /// </summary>
        private XElement FindElementByName(XElement element, string name)
        {
            if (string.Equals(name, currentWindowName, StringComparison.Ordinal))
            {
                return element;
            }

            foreach (var child in element.Elements())
            {
                string childName = child.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                if (childName == name)
                {
                    return child;
                }

                var found = FindElementByName(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the enum definition text for a property, or "" when the current object has no
        /// ObjectInfo, the manager returns null, or the call throws.
        /// </summary>
        private string GetEnumDefinition(string objectType, string propertyName)
        {
            try
            {
                if (!objectInfos.TryGetValue(currentObjectName, out var objectInfo))
                {
                    return "";
                }

                var manager = WindowDesignerManager.Instance;
                return manager.GetPropertyEnumDefinition(objectType, propertyName) ?? "";
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"GetEnumDefinition error: {ex.Message}");
                return "";
            }
        }

        /// <summary>
        /// Searches the visual tree of the hosting window for the first PersistedWindowWPFControl.
        /// Returns null when this control is not in a window.
        /// </summary>
        private PersistedWindowWPFControl FindPersistedWindowControl()
        {
            var window = Window.GetWindow(this);
            if (window == null)
            {
                return null;
            }

            return FindVisualChild<PersistedWindowWPFControl>(window);
        }

        /// <summary>
        /// Does a depth-first pre-order search below parent. Each child is tested before its own
        /// subtree, so the match nearest the top on the first branch wins. The parent itself is
        /// never tested.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
            {
                return default(T);
            }

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                var nested = FindVisualChild<T>(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return default(T);
        }
        
        /// <summary>
        /// Builds one row for each property the manager lists for the element's type. The value
        /// comes from the split rect attribute first, then from a same-named attribute, then from
        /// the metadata default, and otherwise is "".
        /// </summary>
        private List<PropertyRowInfo> BuildPropertyRows(XElement element)
        {
            var rows = new List<PropertyRowInfo>();
            
            string objectTypeName = element.Name.LocalName;
            
            // An empty type name, or "root" in any letter case, is read as the window type.
            // TryRenameObject compares against the same table entry to choose a window rename.
            if (string.IsNullOrEmpty(objectTypeName) || objectTypeName.ToLower() == "root")
            {
                objectTypeName = StringTable.StringTable.Lookup(109760);
            }
            
            var attributes = new Dictionary<string, string>();
            var attr = element.Attribute(StringTable.StringTable.Lookup(136618));
            if (attr != null)
            {
                // The rect attribute holds x, y, w and h, as the designer writes them. Fewer than
                // four parts are ignored, and parts after the fourth are dropped.
                var parts = attr.Value.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                if (parts.Length >= 4)
                {
                    attributes[StringTable.StringTable.Lookup(133870)] = parts[0].Trim();
                    attributes[StringTable.StringTable.Lookup(133878)] = parts[1].Trim();
                    attributes[StringTable.StringTable.Lookup(133886)] = parts[2].Trim();
                    attributes[StringTable.StringTable.Lookup(133894)] = parts[3].Trim();
                }
            }
            
            var manager = WindowDesignerManager.Instance;
            
            var componentProperties = manager.GetComponentProperties(objectTypeName);
            // A type with no property metadata gives an empty list, and the panel then shows only
            // the name row.
            if (componentProperties != null)
            {
                foreach (var meta in componentProperties)
                {
                    string propertyName = meta.名称;

                    var attrObj = element.Attribute(propertyName);
                    string value;
                    if (attributes.ContainsKey(propertyName))
                    {
                        value = attributes[propertyName];
                    }
                    else
                    {
                        value = attrObj != null ? attrObj.Value : (meta.GetDefaultValueString() ?? "");
                    }

                    string type = GetTypeName(meta.类型);

                    bool nullable = meta.可空 == 1;

                    string enumDef = "";
                    // Only type id 0 can become "ENUM", and only when the manager has a non-empty
                    // enum definition for the property. Otherwise it stays "EDITNUMBER".
                    if (meta.类型 == 0)
                    {
                        enumDef = manager.GetPropertyEnumDefinition(objectTypeName, propertyName);
                        if (!string.IsNullOrEmpty(enumDef))
                            type = "ENUM";
                    }

                    bool isSubItem = meta.子项 != 0;
                    
                    rows.Add(new PropertyRowInfo
                    {
                        名称 = propertyName,
                        类型 = type,
                        TypeId = meta.类型,
                        值 = value,
                        可空 = nullable,
                        枚举值 = enumDef,
                        子项 = isSubItem
                    });
                }
            }
            
            return rows;
        }

        /// <summary>
        /// Maps a metadata type id to an editor name. Ids 0, 3 and 4 give "EDITNUMBER", and any id
        /// not listed gives "EDITSTRING".
        /// </summary>
        private string GetTypeName(int typeNum)
        {
            // The names are those the PropertyRow constructor picks its editor by. Ids 5, 6, 7 and
            // the custom-data id 10 take the row editor, which tells them apart by the id.
            switch (typeNum)
            {
                case 0: return "EDITNUMBER";
                case 1: return "ON/OFF";
                case 2: return "ACTION";
                case 3: return "EDITNUMBER";
                case 4: return "EDITNUMBER";
                case 5: return StringTable.StringTable.Lookup(136676);
                case 6: return StringTable.StringTable.Lookup(136668);
                case 7: return StringTable.StringTable.Lookup(136684);
                case 10: return StringTable.StringTable.Lookup(136676);
                default: return "EDITSTRING";
            }
        }

        /// <summary>
        /// Replaces every row in the panel. currentIndex is reset to -1 because the old row indexes
        /// no longer mean anything.
        /// </summary>
        private void PopulatePropertyPanel(string objectName, List<PropertyRowInfo> rows, bool addObjectRow = true)
        {
            propListPanel.Children.Clear();
            propertyRows.Clear();
            currentIndex = -1;
            
            // The name row is read-only and has TypeId -1. CommitEdit uses that id to send its
            // edits to renaming rather than to SetPropertyValue.
            if (addObjectRow)
            {
                var objectRow = new PropertyRowInfo
                {
                    名称 = "名称",
                    类型 = "objectSelector",
                    TypeId = -1,
                    值 = objectName,
                    可空 = false,
                    枚举值 = "",
                    子项 = false
                };
                AddPropertyRow(objectRow, true);
            }
            
            foreach (var sourceRow in rows)
            {
                string displayValue = sourceRow.值;
                // For a single selection, custom-data rows (id 10) show "..." when the project's
                // store holds data under the built id, and "" otherwise. The stored data itself is
                // never shown. In multi-selection the row keeps the value it was given.
                if (sourceRow.TypeId == 10 && multiSelectedObjects.Count == 0 && !string.IsNullOrEmpty(currentWindowName) && !string.IsNullOrEmpty(objectName))
                {
                    string propKey = CustomDataStore.BuildId(currentWindowName, objectName, sourceRow.名称);
                    var windowData = WindowDesignerManager.Instance.GetLoadedWindow(currentWindowName);
                    displayValue = windowData != null && CustomDataStore.Read(windowData.ProjectPath, propKey).Length > 0
                        ? "..."
                        : string.Empty;
                }

                var row = new PropertyRowInfo
                {
                    名称 = sourceRow.子项 ? "\u3000\u3000" + sourceRow.名称 : sourceRow.名称,
                    类型 = sourceRow.类型,
                    TypeId = sourceRow.TypeId,
                    值 = displayValue,
                    可空 = sourceRow.可空,
                    枚举值 = sourceRow.枚举值,
                    子项 = sourceRow.子项,
                    不确定值 = sourceRow.不确定值
                };
                AddPropertyRow(row);
            }
        }

        /// <summary>
        /// propertyRows and the panel's children are added in the same order, so an index into
        /// propertyRows matches the visual position of the row.
        /// </summary>
        private void AddPropertyRow(PropertyRowInfo rowInfo, bool isReadOnly = false)
        {
            var uiRow = new PropertyRow(this, rowInfo.名称, rowInfo.类型, rowInfo.TypeId, rowInfo.值, rowInfo.可空, rowInfo.枚举值, isReadOnly, rowInfo.不确定值);
            
            propertyRows.Add(uiRow);
            propListPanel.Children.Add(uiRow.GetRoot());
        }

        private bool IsRowSelected(PropertyRow row)
        {
            // A row that is not in the list gives -1. That is false even when no row is selected,
            // because the index must also be 0 or more.
            int rowIndex = propertyRows.IndexOf(row);
            return rowIndex >= 0 && rowIndex == currentIndex;
        }

        /// <summary>
        /// Moves the highlight to a row. A row that is not in the list gives -1, which removes the
        /// highlight from the previous row and leaves none selected.
        /// </summary>
        private void SelectRow(PropertyRow row)
        {
            int rowIndex = propertyRows.IndexOf(row);
            if (currentIndex == rowIndex)
            {
                return;
            }

            // Bounds checks guard against a currentIndex left over from rows that have since been
            // replaced.
            if (currentIndex >= 0 && currentIndex < propertyRows.Count)
            {
                propertyRows[currentIndex].UpdateHighlight(false);
            }

            currentIndex = rowIndex;

            if (currentIndex >= 0 && currentIndex < propertyRows.Count)
            {
                propertyRows[currentIndex].UpdateHighlight(true);
            }
        }

        /// <summary>
        /// Commits edited text. When TakeText refuses the text, nothing is written. previousName is
        /// taken before any rename, so a refused rename can put back the name that was shown.
        /// </summary>
        private void CommitEdit(TextBox editBox, PropertyRow row)
        {
            string previousName = currentObjectName;
            if (!row.TakeText(editBox.Text))
            {
                return;
            }
            // The name row (id -1) renames the object; a refused rename puts the old name back.
            if (row.GetIndex() >= 0)
            {
                SetPropertyValue(row.GetTrimmedTitle(), editBox.Text);
            }
            else if (!TryRenameObject(editBox.Text))
            {
                row.SetValueText(previousName);
            }
        }

        private void OnComboSelectionChanged(ComboBox comboBox, PropertyRow row)
        {
            // Reads the value through the row rather than the combo. Nothing is written when
            // TakeText refuses the value.
            string value = row.GetValueText();
            if (row.TakeText(value))
            {
                SetPropertyValue(row.GetTrimmedTitle(), value);
            }
        }

        /// <summary>
        /// Beginning an edit only selects the row so that its highlight follows the focused editor.
        /// </summary>
        private void BeginAttrEditIfNeeded(FrameworkElement editor, PropertyRow row)
        {
            SelectRow(row);
        }

        /// <summary>
        /// Returns null when the current type has no metadata for the property.
        /// </summary>
        private string GetDefaultValueByName(string propertyName)
        {
            return WindowDesignerManager.Instance.GetPropertyMetadata(GetCurrentObjectType(), propertyName)?.GetDefaultValueString();
        }

        /// <summary>
        /// Carries a rename into local state. The ObjectInfo moves to the new key when one exists,
        /// and matching current names are updated. For example, "btn1 (Button)" becomes "ok
        /// (Button)" when btn1 is renamed to ok.
        /// </summary>
        private void RenameObject(string oldName, string newName)
        {
            if (objectInfos.TryGetValue(oldName, out ObjectInfo info))
            {
                objectInfos.Remove(oldName);
                objectInfos[newName] = info;
            }
            if (currentWindowName == oldName)
            {
                currentWindowName = newName;
            }
            if (currentObjectName == oldName)
            {
                currentObjectName = newName;
            }
            // isRefreshing keeps the item swap from reloading the panel.
            isRefreshing = true;
            try
            {
                for (int i = 0; i < objectComboBox.Items.Count; i++)
                {
                    // Only string items are renamed. The suffix after the old name is kept by
                    // cutting oldName.Length characters from the front of the item text.
                    if (objectComboBox.Items[i] is string text && GetObjectNameFromItem(text) == oldName)
                    {
                        bool selected = objectComboBox.SelectedIndex == i;
                        objectComboBox.Items[i] = newName + text.Substring(oldName.Length);
                        if (selected)
                        {
                            // The index is set again so that the renamed entry stays selected
                            // after its item is replaced.
                            objectComboBox.SelectedIndex = i;
                        }
                    }
                }
            }
            finally
            {
                isRefreshing = false;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to rename. A window rename must succeed before its 名称
        /// property is written. Other objects rely on RenameControl's result alone.
        /// </summary>
        private bool TryRenameObject(string newValue)
        {
            if (currentObjectName == newValue)
            {
                return true;
            }

            string oldValue = currentObjectName;

            if (string.Equals(GetCurrentObjectType(), StringTable.StringTable.Lookup(109760), StringComparison.Ordinal))
            {
                if (!RenameWindow(oldValue, newValue))
                {
                    return false;
                }
                SetPropertyValue("名称", newValue);
                return true;
            }

            return RenameControl(oldValue, newValue);
        }

        /// <summary>
        /// Writes one property value. There are three paths: every object in a multi-selection, the
        /// 名称 property, and a single property that first asks the panel callback. Exceptions are
        /// only logged.
        /// </summary>
        private void SetPropertyValue(string propertyName, string propertyValue)
        {
            try
            {
                if (multiSelectedObjects.Count > 0)
                {
                    var manager = WindowDesignerManager.Instance;
                    // All writes in a multi-selection share one history group, and finally closes
                    // the group even when a write throws.
                    long groupId = manager.BeginHistoryGroup();
                    try
                    {
                        foreach (var target in multiSelectedObjects.ToList())
                        {
                            // Objects whose type has no such property are skipped, so a value can
                            // reach only some of the selection.
                            var meta = manager.GetPropertyMetadata(target.ObjectType, propertyName);
                            if (meta == null)
                            {
                                continue;
                            }

                            byte[] packedData = PersistedWindowWPFControl.ConvertAndPackPropertyValueStatic(meta.类型, propertyValue, propertyName);
                            manager.SetPropertyValue(target.ObjectType, target.Name, meta.序号, packedData, propertyName, propertyValue, currentWindowName);
                        }
                    }
                    finally
                    {
                        manager.EndHistoryGroup(groupId);
                    }

                    return;
                }

                // 名称 is written without the panel callback's approval. The response callback runs
                // only when the write succeeds.
                if (propertyName == "名称")
                {
                    var manager = WindowDesignerManager.Instance;
                    string elementType = GetCurrentObjectType();

                    if (!string.IsNullOrEmpty(elementType))
                    {
                        var meta = manager.GetPropertyMetadata(elementType, propertyName);
                        if (meta != null)
                        {
                            byte[] packedData = PersistedWindowWPFControl.ConvertAndPackPropertyValueStatic(meta.类型, propertyValue, propertyName);
                            bool success = manager.SetPropertyValue(elementType, currentObjectName, meta.序号, packedData, propertyName, propertyValue, currentWindowName);

                            if (success)
                            {
                                manager.InvokePropertyPanelResponseCallback(elementType, this);
                            }
                        }
                    }
                    return;
                }

                string objectType = GetCurrentObjectType();
                if (string.IsNullOrEmpty(objectType))
                {
                    return;
                }

                var metaLocal = WindowDesignerManager.Instance.GetPropertyMetadata(objectType, propertyName);
                if (metaLocal == null)
                {
                    return;
                }

                var packedValue = PersistedWindowWPFControl.ConvertAndPackPropertyValueStatic(metaLocal.类型, propertyValue, propertyName);
                // The old text is read before the write. It is passed to the callback and is used
                // to put the cell back when the callback refuses the change.
                string propertyOldValue = WindowDesignerManager.Instance.GetCurrentPropertyTextValue(currentObjectName, propertyName, currentWindowName);

                // A false result from the callback vetoes the change. The old text is put back
                // into the table and nothing is written.
                if (!WindowDesignerManager.Instance.InvokePropertyPanelCallback(
                    objectType, propertyName, propertyOldValue, propertyValue, this))
                {
                    InvokeSetTableText(propertyName, propertyOldValue);
                    return;
                }

                bool result = WindowDesignerManager.Instance.SetPropertyValue(
                    objectType, currentObjectName, metaLocal.序号, packedValue, propertyName, propertyValue, currentWindowName);
                // The response callback runs only after a successful write, so a failed write
                // leaves callers without a refresh.
                if (result)
                {
                    WindowDesignerManager.Instance.InvokePropertyPanelResponseCallback(objectType, this);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"SetProperty error: {ex.Message}");
            }
        }
    }
}
