/*
 * Commits edits made in the property panel, along two routes. Type-10 custom properties are read
 * from the project's custom data store and sent, with the object's other type-10 properties, to an
 * external editor through the host pipe client. An accepted result is written back, synced to
 * multi-tab pages, shown in the row and recorded with the window designer. Other types are packed
 * and sent over the persisted window's RPC call, and a non-empty reply becomes the new value. The
 * small handler classes hold per-editor state for XML attribute text boxes and combos, and route
 * each commit through the owner's ApplyAttributeChange.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PropertyPanelControl : UserControl
    {
        private partial class PropertyRow
        {
            internal sealed partial class PropertyChangeHandler
            {
                /// <summary>
                /// While the external editor or RPC call is awaited, the main window is disabled.
                /// Each path re-enables it in a finally block, so an exception, a cancel or an
                /// unchanged result still restores input.
                /// </summary>
                internal async void ApplyEdit()
                {
                    // The text is captured before any await, so the editor receives the value
                    // shown when the edit started.
                    string oldVal = InputBox.Text;
                    if (typeId == 10)
                    {
                        WindowDesignerManager designer = WindowDesignerManager.Instance;
                        WindowDesignerManager.WindowXmlData windowData = designer.GetLoadedWindow(Owner.Owner.GetCurrentWindowName());
                        WindowDesignerManager.DynamicPropertyMeta propertyMeta = designer.GetPropertyMetadata(Owner.Owner.GetCurrentObjectType(), Owner.GetTrimmedTitle());
                        // Returning here happens before the gate is taken, so nothing needs
                        // resetting.
                        if (windowData == null || propertyMeta == null)
                        {
                            return;
                        }
                        // customEditInProgress acts as a 0/1 gate: only one custom-property edit
                        // can run at a time. A second call returns at once, and the finally block puts
                        // the gate back to 0.
                        if (Interlocked.CompareExchange(ref PropertyPanelControl.customEditInProgress, 1, 0) != 0)
                        {
                            return;
                        }
                        string objectName = Owner.Owner.GetCurrentObjectName();
                        // The key combines window name, object name and trimmed title. The same
                        // key is stored as the property's value once the data changes.
                        string dataKey = ProjectPaths.CustomDataStore.BuildId(Owner.Owner.GetCurrentWindowName(), objectName, Owner.GetTrimmedTitle());
                        // This may be null when nothing is stored yet; the comparison and the
                        // change record below treat it as empty or pass it on as it is.
                        byte[] currentData = ProjectPaths.CustomDataStore.Read(windowData.ProjectPath, dataKey);
                        Window mainWindow = Application.Current?.MainWindow;
                        if (mainWindow != null)
                        {
                            mainWindow.IsEnabled = false;
                        }
                        try
                        {
                            try
                            {
                                // Keys are property names compared ordinally, and a repeated name
                                // overwrites the earlier entry. These values let the editor see
                                // the object's sibling custom properties alongside the one being
                                // edited.
                                Dictionary<string, byte[]> relatedCustomProperties = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                                foreach (WindowDesignerManager.DynamicPropertyMeta meta in designer.GetComponentProperties(Owner.Owner.GetCurrentObjectType()).Where(HandlerCache.Instance.IsTypeTenItem))
                                {
                                    string key = ProjectPaths.CustomDataStore.BuildId(Owner.Owner.GetCurrentWindowName(), objectName, meta.名称);
                                    relatedCustomProperties[meta.名称] = ProjectPaths.CustomDataStore.Read(windowData.ProjectPath, key);
                                }
                                byte[] editedData = null;
                                // The pipe call runs on a worker thread so the UI thread is not
                                // blocked while the editor is open. editedData is filled through
                                // the out parameter inside the lambda and is read only after the
                                // await completes.
                                bool accepted = await Task.Run(() => Designer.HostPipeClient.Instance().InvokeCustomPropertyEditor(Owner.Owner.GetCurrentWindowName(), Owner.Owner.GetCurrentObjectType(), Owner.GetTrimmedTitle(), oldVal, currentData, relatedCustomProperties, out editedData));
                                // A declined edit returns here, and the outer finally still
                                // re-enables the window and releases the gate.
                                if (!accepted)
                                {
                                    return;
                                }
                                // A null result is treated as a cleared value, so the store and
                                // the comparisons always get a non-null array.
                                editedData = editedData ?? new byte[0];
                                // The comparison is byte by byte, with null current data treated
                                // as empty. For example, no stored data and an empty edit count as
                                // equal, so only the displayed text is refreshed and nothing is
                                // written or recorded.
                                if ((currentData ?? new byte[0]).SequenceEqual(editedData))
                                {
                                    Owner.SetValueText(editedData.Length != 0 ? StringTable.StringTable.Lookup(136716) : string.Empty);
                                    return;
                                }
                                // Only multi-tab components can trigger a snapshot. For example,
                                // data holding 3 pages edited to 4 pages sets this flag, while 3
                                // pages edited to 3 pages with other changes does not.
                                bool pageCountChanged = designer.IsMultiTabComponent(Owner.Owner.GetCurrentObjectType()) && WindowDesignerManager.GetMultiTabPageCount(currentData) != WindowDesignerManager.GetMultiTabPageCount(editedData);
                                // The before snapshot must be taken ahead of the write and the
                                // page sync, because both alter the window.
                                WindowDesignerManager.WindowStateSnapshot before = pageCountChanged ? designer.CaptureWindowStateSnapshot(Owner.Owner.GetCurrentWindowName()) : null;
                                // The order matters: store the data, sync the pages to it, update
                                // the row text, then set the property value to the key.
                                ProjectPaths.CustomDataStore.Write(windowData.ProjectPath, dataKey, editedData);
                                designer.SyncMultiTabPages(Owner.Owner.GetCurrentWindowName(), objectName, editedData);
                                Owner.SetValueText(editedData != null && editedData.Length != 0 ? StringTable.StringTable.Lookup(136716) : string.Empty);
                                // The property holds the data key, not the bytes; the bytes stay
                                // in the project's custom data store.
                                Owner.Owner.SetPropertyValue(Owner.GetTrimmedTitle(), dataKey);
                                // The object is re-selected in that window's designer, if one is
                                // registered. When none is found, this step is skipped.
                                DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(Owner.Owner.GetCurrentWindowName())?.SelectNamedObject(objectName, false);
                                // A page-count change is recorded as a whole-window before/after
                                // snapshot, because pages were added or removed. Any other change
                                // is recorded as the old and new bytes of this one property.
                                if (pageCountChanged)
                                {
                                    WindowDesignerManager.WindowStateSnapshot after = designer.CaptureWindowStateSnapshot(Owner.Owner.GetCurrentWindowName());
                                    designer.RecordWindowSnapshotChange(Owner.Owner.GetCurrentWindowName(), objectName, Owner.GetTrimmedTitle(), propertyMeta.序号, before, after);
                                }
                                else
                                {
                                    designer.RecordCustomPropertyChange(Owner.Owner.GetCurrentWindowName(), objectName, Owner.GetTrimmedTitle(), propertyMeta.序号, currentData, editedData);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures show the exception message; the finally block still
                                // runs, so the gate and window state are restored.
                                MessageBox.Show(ex.Message, StringTable.StringTable.Lookup(150670), MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                        finally
                        {
                            if (mainWindow != null)
                            {
                                mainWindow.IsEnabled = true;
                            }
                            // This releases the gate, so a later ApplyEdit can take it again.
                            Interlocked.Exchange(ref PropertyPanelControl.customEditInProgress, 0);
                        }
                        return;
                    }

                    // Non-custom types need the persisted window's RPC client; without an instance
                    // or a connection the edit is silently dropped.
                    PersistedWindowWPFControl client = PersistedWindowWPFControl.Instance;
                    if (client == null || !PersistedWindowWPFControl.IsRpcConnected)
                    {
                        return;
                    }
                    // The request carries the type id and the old text.
                    byte[] request = FB.PackW(new object[] { typeId, oldVal });
                    Window ownerWindow = Application.Current?.MainWindow;
                    if (ownerWindow != null)
                    {
                        ownerWindow.IsEnabled = false;
                    }
                    try
                    {
                        // A value is applied only when the first item is positive and the byte
                        // reply is non-empty; otherwise the row keeps its old value.
                        var result = await client.WSCall(300, request);
                        if (result.Item1 > 0 && result.Item2 != null && result.Item2.Length != 0)
                        {
                            // The reply is decoded as UTF-16 and trailing NUL characters are
                            // removed, so "abc\0\0" becomes "abc".
                            string newVal = Encoding.Unicode.GetString(result.Item2).TrimEnd('\0');
                            // Both UI updates run together through the panel's Dispatcher.
                            Owner.Owner.Dispatcher.Invoke(new Action(() =>
                            {
                                Owner.SetValueText(newVal);
                                Owner.Owner.SetPropertyValue(Owner.GetTrimmedTitle(), newVal);
                            }));
                        }
                    }
                    finally
                    {
                        if (ownerWindow != null)
                        {
                            ownerWindow.IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Re-selects the current object in the named window's designer after a change, unless the
        /// object combo box is open.
        /// </summary>
        private sealed class DropDownCloseHandler
        {
            public PropertyPanelControl Owner;
            public string windowName;

            internal void CloseOrDefer()
            {
                // While the object list is dropped down, this only sets isRefreshQueued and
                // returns, leaving selection untouched.
                if (Owner.objectComboBox.IsDropDownOpen)
                {
                    Owner.isRefreshQueued = true;
                    return;
                }
                DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowName)?.SelectNamedObject(Owner.currentObjectName, false);
            }
        }

        /// <summary>
        /// Edits one XML element through a value text box and a unit combo box, each writing its
        /// own attribute. commit is the delegate that the commit events invoke.
        /// </summary>
        private sealed class UnitValueEditor
        {
            public ComboBox combo;
            public string defaultUnit;
            public PropertyPanelControl Owner;
            public XElement element;
            public string unitAttributeName;
            public TextBox textBox;
            public string defaultValue;
            public string valueAttributeName;
            public Action commit;

            /// <summary>
            /// The first click opens the drop-down and marks the event handled; a click while it is
            /// open falls through to the normal combo handling.
            /// </summary>
            internal void OnComboMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (combo.IsDropDownOpen)
                {
                    return;
                }
                combo.IsDropDownOpen = true;
                e.Handled = true;
            }

            internal void OnUnitChanged(object sender, SelectionChangedEventArgs e)
            {
                // With no selection, the default unit is written.
                string unit = combo.SelectedItem?.ToString() ?? defaultUnit;
                Owner.ApplyAttributeChange(element, unitAttributeName, unit);
            }

            internal void CommitValue()
            {
                // Blank input falls back to the default value; any other input is trimmed.
                string value = string.IsNullOrWhiteSpace(textBox.Text) ? defaultValue : textBox.Text.Trim();
                // Required layout attributes must pass TryNormalizeNumberList. On failure a
                // warning is shown and the text box is restored from the element's current
                // attribute, or the default, without applying anything.
                if (PropertyPanelControl.IsRequiredLayoutAttribute(valueAttributeName))
                {
                    string normalized;
                    if (!PropertyPanelControl.TryNormalizeNumberList(value, out normalized))
                    {
                        MessageBox.Show(StringTable.StringTable.Lookup(150490), StringTable.StringTable.Lookup(150670), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        textBox.Text = element.Attribute(valueAttributeName)?.Value ?? defaultValue;
                        return;
                    }
                    value = normalized;
                }
                // The text box is rewritten only when normalization or trimming changed the text.
                if (!string.Equals(textBox.Text, value, StringComparison.Ordinal))
                {
                    textBox.Text = value;
                }
                Owner.ApplyAttributeChange(element, valueAttributeName, value);
            }

            /// <summary>
            /// Both commit events call the commit delegate rather than CommitValue directly, so
            /// whatever delegate was assigned is what runs.
            /// </summary>
            internal void OnCommitRequested(object sender, RoutedEventArgs e)
            {
                commit();
            }

            internal void OnCommitKeyDown(object sender, KeyEventArgs e)
            {
                // Only the Return key commits; other keys are left for the text box.
                if (e.Key != Key.Return)
                {
                    return;
                }
                commit();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Edits one attribute of an XML element through a text box, normalizing some attributes
        /// before ApplyAttributeChange. It also registers its commit delegate as the owner's
        /// pending commit while focused.
        /// </summary>
        private sealed class AttributeTextEditor
        {
            public TextBox textBox;
            public string defaultValue;
            public string attributeName;
            public XElement element;
            public PropertyPanelControl Owner;
            public Action commit;

            internal void CommitText()
            {
                string value = string.IsNullOrWhiteSpace(textBox.Text) ? defaultValue : textBox.Text.Trim();
                if (PropertyPanelControl.IsRequiredLayoutAttribute(attributeName))
                {
                    string normalized;
                    if (!PropertyPanelControl.TryNormalizeNumberList(value, out normalized))
                    {
                        MessageBox.Show(StringTable.StringTable.Lookup(150490), StringTable.StringTable.Lookup(150670), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        textBox.Text = element.Attribute(attributeName)?.Value ?? defaultValue;
                        return;
                    }
                    value = normalized;
                }
                else if (attributeName == StringTable.StringTable.Lookup(134464) || attributeName == StringTable.StringTable.Lookup(134530))
                {
                    string normalized;
                    int count = attributeName == StringTable.StringTable.Lookup(134464) ? 4 : 2;
                    if (!PropertyPanelControl.TryNormalizeIntegerList(value, count, out normalized))
                    {
                        textBox.Text = element.Attribute(attributeName)?.Value ?? defaultValue;
                        return;
                    }
                    value = normalized;
                }
                if (!string.Equals(textBox.Text, value, StringComparison.Ordinal))
                {
                    textBox.Text = value;
                }
                Owner.ApplyAttributeChange(element, attributeName, value);
            }

            /// <summary>
            /// Focus makes this editor's commit the owner's pending commit handler.
            /// </summary>
            internal void OnGotFocus(object sender, KeyboardFocusChangedEventArgs e)
            {
                Owner.commitHandler = commit;
            }

            internal void OnEditorLostFocus(object sender, RoutedEventArgs e)
            {
                commit();
                // The handler is cleared only if it is still this editor's, since another editor
                // may have registered its own by the time focus is lost.
                if (ReferenceEquals(Owner.commitHandler, commit))
                {
                    Owner.commitHandler = null;
                }
            }

            internal void OnKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Return)
                {
                    return;
                }
                commit();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Writes a combo box selection into one attribute of an XML element.
        /// </summary>
        private sealed class AttributeComboEditor
        {
            public ComboBox combo;
            public string defaultValue;
            public PropertyPanelControl Owner;
            public XElement element;
            public string attributeName;

            /// <summary>
            /// The first click opens the drop-down and marks the event handled; when it is already
            /// open, the click is handled normally.
            /// </summary>
            internal void OnComboMouseDown(object sender, MouseButtonEventArgs e)
            {
                if (combo.IsDropDownOpen)
                {
                    return;
                }
                combo.IsDropDownOpen = true;
                e.Handled = true;
            }

            internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                string selected = combo.SelectedItem?.ToString() ?? defaultValue;
                // Text before the first dot is kept when the dot is not at the start. For example,
                // "ab.cd" stores "ab", while ".cd" and "abcd" are stored unchanged. With no
                // selection, the default value is used.
                int dot = selected.IndexOf('.');
                Owner.ApplyAttributeChange(element, attributeName, dot > 0 ? selected.Substring(0, dot) : selected);
            }
        }

        /// <summary>
        /// Does nothing when no object is current; otherwise reloads that object's properties.
        /// </summary>
        internal async Task ReloadCurrentObjectAsync()
        {
            if (string.IsNullOrEmpty(currentObjectName))
            {
                return;
            }
            await ShowObjectProperties(currentObjectName);
        }

        /// <summary>
        /// A single shared instance supplies predicate and key-selector methods, and the static
        /// Func fields have matching signatures.
        /// </summary>
        [Serializable]
        private sealed class CachedSelectors
        {
            public static readonly CachedSelectors Instance = new CachedSelectors();
            public static Func<XElement, bool> HasNameAttributeFilter;
            public static Func<Designer.HostPipeClient.WindowDescriptor, bool> OwnEventFilter;
            public static Func<Designer.HostPipeClient.WindowDescriptor, bool> CommonEventFilter;
            public static Func<MultiSelectionObject, bool> ObjectSelectionFilter;
            public static Func<App.Catalog.CatalogItem, int> GroupCountSelector;
            public static Func<App.Search.TextMatch, int> ItemOrderSelector;
            public static Func<App.Search.TextMatch, int> ItemSecondaryOrderSelector;

            internal bool HasNameAttribute(XElement item)
            {
                // The attribute name comes from the string table; a missing or empty attribute
                // gives false.
                return !string.IsNullOrEmpty(item.Attribute(StringTable.StringTable.Lookup(134806))?.Value);
            }

            internal bool IsOwnEvent(Designer.HostPipeClient.WindowDescriptor item)
            {
                // The two event filters split descriptors by IsVisible: hidden ones pass here,
                // visible ones pass the next filter, and null passes neither.
                return item != null && !item.IsVisible;
            }

            internal bool IsCommonEvent(Designer.HostPipeClient.WindowDescriptor item)
            {
                return item != null && item.IsVisible;
            }

            internal bool IsValidSelection(MultiSelectionObject item)
            {
                // A selection is valid only when it has both a non-empty name and a non-empty
                // object type.
                return item != null && !string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.ObjectType);
            }

            internal int GetGroupCount(App.Catalog.CatalogItem item)
            {
                // The group count is the number of matches in the catalog item.
                return item.Matches.Count;
            }

            internal int GetOrder(App.Search.TextMatch match)
            {
                // Matches are ordered by their line number.
                return match.Line;
            }

            internal int GetSecondaryOrder(App.Search.TextMatch match)
            {
                return match.Line;
            }
        }
    }
}
