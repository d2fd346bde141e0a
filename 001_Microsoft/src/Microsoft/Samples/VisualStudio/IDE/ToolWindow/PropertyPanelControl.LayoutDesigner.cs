/*
 * Part of a WPF tool-window control that shows a layout editing panel for the object currently
 * selected in an XML design document. RefreshLayoutDesignerForCurrentObject drives the flow. It
 * first runs any pending commit, then finds the element by name and decides whether it has basic
 * layout attributes, extended ones tied to a layout ancestor, or both. It then fills in missing
 * defaults, normalizes the stored values, and adds editor rows to layoutPropertyPanel.
 * SetLayoutDesignerEnabled then shows and sizes the panel, and the window is marked dirty if any
 * attribute was rewritten.
 */
namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.PlatformUI;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    using System.Xml.Linq;
    using EnvDTE;
    using EnvDTE80;

    public partial class PropertyPanelControl : UserControl
    {
        #region Win32 API function imports
        /// <summary>
        /// Native common color dialog entry point; the structure is passed by reference so the
        /// dialog can write the chosen color back into it.
        /// </summary>
        [DllImport("comdlg32.dll", CharSet = CharSet.Auto)]
        private static extern bool ChooseColor(ref ColorChooserData cc);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();
        #endregion

        #region Fields
        private bool isInitialized = false;
        /// <summary>
        /// Per-name object data for the current design, keyed by object name.
        /// </summary>
        private Dictionary<string, ObjectInfo> objectInfos = new Dictionary<string, ObjectInfo>();
        private string currentObjectName;
        private string currentWindowName;
        private XDocument designDocument;
        private bool isLoadingObjects;
        /// <summary>
        /// Read-only list that is cleared and refilled, never replaced; a non-empty list disables
        /// the layout designer in RefreshLayoutDesignerForCurrentObject.
        /// </summary>
        private readonly List<MultiSelectionObject> multiSelectedObjects = new List<MultiSelectionObject>();

        private ComboBoxItem multiSelectionItem;
        /// <summary>
        /// Static, so this counter is shared by every instance of the control rather than kept per
        /// window.
        /// </summary>
        private static int customEditInProgress = 0;
        private ContextMenu contextMenu;

        private bool isDarkTheme;
        private bool isRefreshing = false;
        private bool isRefreshQueued;
        private List<PropertyRow> propertyRows;
        private int currentIndex;
        /// <summary>
        /// Deferred commit for an in-progress edit; RefreshLayoutDesignerForCurrentObject takes and
        /// runs it before rebuilding the rows.
        /// </summary>
        private Action commitHandler;
        private string loadedEventListKey;
        private bool isLoadingEventList;
        private static int[] customColors;
        private static readonly Regex includePattern;
        private bool isComponentLoaded;
        #endregion

        #region Window refresh
        /// <summary>
        /// The window name is copied into the handler now, so a later change of currentWindowName
        /// does not affect the queued work. ContextIdle priority lets the work run only after
        /// pending input and layout processing has finished.
        /// </summary>
        private void QueueWindowRefresh()
        {
            var handler = new DropDownCloseHandler();
            handler.Owner = this;
            this.isRefreshQueued = false;
            handler.windowName = this.currentWindowName;
            _ = this.Dispatcher.BeginInvoke(new Action(handler.CloseOrDefer), DispatcherPriority.ContextIdle);
        }

        public string GetCurrentObjectName()
        {
            return this.currentObjectName;
        }

        public string GetCurrentWindowName()
        {
            return this.currentWindowName;
        }
        #endregion

        #region Layout designer
        /// <summary>
        /// Returns without doing anything while any of the five grid parts it touches is still
        /// null, so calls made before the control's template parts exist are harmless.
        /// </summary>
        public void SetLayoutDesignerEnabled(bool enabled, string targetName = null)
        {
            if (this.layoutDesignerPanel == null || this.layoutSplitterHost == null || this.propertyAreaRow == null || this.layoutSplitterRow == null || this.layoutAreaRow == null)
            {
                return;
            }

            // Hiding collapses both rows to zero and gives the property area the full star height.
            if (!enabled)
            {
                this.layoutDesignerPanel.Visibility = Visibility.Collapsed;
                this.layoutSplitterHost.Visibility = Visibility.Collapsed;
                this.layoutSplitterRow.Height = new GridLength(0);
                this.layoutAreaRow.Height = new GridLength(0);
                this.propertyAreaRow.Height = new GridLength(1, GridUnitType.Star);
                return;
            }

            // The height starts at 24 for the header. Each child then adds its explicit Height if
            // one is set and positive, otherwise its DesiredSize height.
            double layoutHeight = 24;
            if (this.layoutPropertyPanel != null)
            {
                foreach (UIElement child in this.layoutPropertyPanel.Children)
                {
                    if (child is FrameworkElement element)
                    {
                        double height = !double.IsNaN(element.Height) && element.Height > 0 ? element.Height : element.DesiredSize.Height;
                        if (height > 0)
                        {
                            layoutHeight += height;
                        }
                    }
                }
            }

            // One extra pixel, then a cap of ActualHeight minus 120 when that is positive, then a
            // floor of 80. For example, three 26-pixel rows give 24+78+1=103. If ActualHeight is
            // 200 the cap is 80, giving 80; if it is 400 the result stays 103.
            layoutHeight++;
            double availableHeight = Math.Max(0, this.ActualHeight - 120);
            if (availableHeight > 0)
            {
                layoutHeight = Math.Min(layoutHeight, availableHeight);
            }

            layoutHeight = Math.Max(80, layoutHeight);
            this.layoutDesignerTitle.Text = StringTable.StringTable.Lookup(133814);
            this.propertyAreaRow.Height = new GridLength(1, GridUnitType.Star);
            this.layoutSplitterRow.Height = new GridLength(6);
            this.layoutAreaRow.Height = new GridLength(layoutHeight);
            this.layoutSplitterHost.Visibility = Visibility.Visible;
            this.layoutDesignerPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the layout rows from scratch for currentObjectName and then shows or hides the
        /// panel.
        /// </summary>
        public void RefreshLayoutDesignerForCurrentObject()
        {
            if (this.layoutPropertyPanel == null)
            {
                return;
            }

            // The field is cleared before the pending commit is invoked, so a commit that triggers
            // another refresh cannot run twice. It also runs before the old editors are removed,
            // so their unsaved text is written to the element first.
            Action pendingCommit = this.commitHandler;
            this.commitHandler = null;
            pendingCommit?.Invoke();

            this.layoutPropertyPanel.Children.Clear();
            // Multi-selection, a missing document root, or no current object all hide the panel.
            if (this.multiSelectedObjects.Count > 0 || this.designDocument?.Root == null || string.IsNullOrEmpty(this.currentObjectName))
            {
                this.SetLayoutDesignerEnabled(false, null);
                return;
            }

            XElement element = FindElementByName(this.designDocument.Root, this.currentObjectName);
            if (element == null)
            {
                this.SetLayoutDesignerEnabled(false, null);
                return;
            }

            bool hasLayout = HasLayoutAttributes(element);
            XElement layoutAncestor = this.FindLayoutAncestor(element);
            // Extended layout needs two things: a layout ancestor that itself has both required
            // layout attributes, and this element carrying the attribute that
            // ApplyExtendedDefaults also defaults.
            bool hasExtendedLayout = layoutAncestor != null && HasLayoutAttributes(layoutAncestor) && element.Attribute(StringTable.StringTable.Lookup(134356)) != null;
            if (!hasLayout && !hasExtendedLayout)
            {
                this.SetLayoutDesignerEnabled(false, null);
                return;
            }

            // Defaults are applied before the rows are built, so every editor below reads a value
            // that is present and normalized.
            bool changed = false;
            if (hasLayout)
            {
                changed |= ApplyDefaultLayoutAttributes(element);
            }

            if (hasExtendedLayout)
            {
                changed |= ApplyExtendedDefaults(element);
            }

            if (hasLayout)
            {
                this.AddTextPropertyRow(StringTable.StringTable.Lookup(134372), element, StringTable.StringTable.Lookup(134384), StringTable.StringTable.Lookup(97548));
                this.AddTextPropertyRow(StringTable.StringTable.Lookup(134410), element, StringTable.StringTable.Lookup(134422), StringTable.StringTable.Lookup(97548));
                this.AddTextPropertyRow(StringTable.StringTable.Lookup(134448), element, StringTable.StringTable.Lookup(134464), StringTable.StringTable.Lookup(134498));
                this.AddTextPropertyRow(StringTable.StringTable.Lookup(134516), element, StringTable.StringTable.Lookup(134530), StringTable.StringTable.Lookup(134556));
            }

            // Because of the early return above, !hasLayout here implies hasExtendedLayout. The
            // header therefore appears exactly when extended rows follow.
            if (!hasLayout || hasExtendedLayout)
            {
                this.AddSectionHeader();
            }

            if (hasExtendedLayout)
            {
                this.AddTextPropertyRow(StringTable.StringTable.Lookup(134566), element, StringTable.StringTable.Lookup(134356), StringTable.StringTable.Lookup(134574));
                this.AddComboPropertyRow(StringTable.StringTable.Lookup(134592), element, StringTable.StringTable.Lookup(134604), StringTable.StringTable.Lookup(1184), new string[] { StringTable.StringTable.Lookup(134626), StringTable.StringTable.Lookup(134642), StringTable.StringTable.Lookup(134658), StringTable.StringTable.Lookup(134674) });
                this.AddComboPropertyRow(StringTable.StringTable.Lookup(134690), element, StringTable.StringTable.Lookup(134702), StringTable.StringTable.Lookup(1184), new string[] { StringTable.StringTable.Lookup(134626), StringTable.StringTable.Lookup(134724), StringTable.StringTable.Lookup(134658), StringTable.StringTable.Lookup(134740) });
                this.AddTextPropertyRow(StringTable.StringTable.Lookup(134756), element, StringTable.StringTable.Lookup(134766), StringTable.StringTable.Lookup(134788));
            }

            this.SetLayoutDesignerEnabled(true, null);
            // Writing defaults or normalized values changes the document, so the window is flagged
            // as modified only when that happened.
            if (changed && !string.IsNullOrEmpty(this.currentWindowName))
            {
                WindowDesignerManager.Instance.MarkDirty(this.currentWindowName);
            }
        }

        /// <summary>
        /// Null-tolerant: a null element yields false through the null-conditional access.
        /// </summary>
        internal static bool HasLayoutAttributes(XElement element)
        {
            return element?.Attribute(StringTable.StringTable.Lookup(134384)) != null && element.Attribute(StringTable.StringTable.Lookup(134422)) != null;
        }

        /// <summary>
        /// Walks up the parents until it reaches one carrying the marker attribute or reaches the
        /// document root. When nothing marked is found, it returns the root itself rather than
        /// null. It returns null only for a null element, a missing root, or when the element is
        /// the root.
        /// </summary>
        private XElement FindLayoutAncestor(XElement element)
        {
            if (element == null || this.designDocument?.Root == null || element == this.designDocument.Root)
            {
                return null;
            }

            XElement parent = element.Parent;
            while (parent != null && parent != this.designDocument.Root && parent.Attribute(StringTable.StringTable.Lookup(134806)) == null)
            {
                parent = parent.Parent;
            }

            return parent;
        }

        /// <summary>
        /// Missing required attributes are added before they are normalized, so the default values
        /// also pass through normalization. Two further attributes are removed outright. The two
        /// integer-list attributes are padded to 4 and 2 entries. Returns true if any step changed
        /// the element.
        /// </summary>
        private static bool ApplyDefaultLayoutAttributes(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            bool changed = false;
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134384), StringTable.StringTable.Lookup(97548));
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134422), StringTable.StringTable.Lookup(97548));
            changed |= NormalizeAttributeNumbers(element, StringTable.StringTable.Lookup(134384));
            changed |= NormalizeAttributeNumbers(element, StringTable.StringTable.Lookup(134422));

            if (element.Attribute(StringTable.StringTable.Lookup(134824)) != null)
            {
                element.Attribute(StringTable.StringTable.Lookup(134824)).Remove();
                changed = true;
            }

            if (element.Attribute(StringTable.StringTable.Lookup(134860)) != null)
            {
                element.Attribute(StringTable.StringTable.Lookup(134860)).Remove();
                changed = true;
            }

            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134464), StringTable.StringTable.Lookup(134498));
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134530), StringTable.StringTable.Lookup(134556));
            changed |= NormalizeAttributeIntegers(element, StringTable.StringTable.Lookup(134464), 4);
            changed |= NormalizeAttributeIntegers(element, StringTable.StringTable.Lookup(134530), 2);
            return changed;
        }

        /// <summary>
        /// Only fills missing attributes and never rewrites existing values, so repeated calls
        /// after the first return false.
        /// </summary>
        internal static bool ApplyExtendedDefaults(XElement element)
        {
            if (element == null)
            {
                return false;
            }

            bool changed = false;
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134356), StringTable.StringTable.Lookup(134574));
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134604), StringTable.StringTable.Lookup(1184));
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134702), StringTable.StringTable.Lookup(1184));
            changed |= SetAttributeIfMissing(element, StringTable.StringTable.Lookup(134766), StringTable.StringTable.Lookup(134788));
            return changed;
        }

        /// <summary>
        /// An existing attribute is left untouched even if its value is empty.
        /// </summary>
        private static bool SetAttributeIfMissing(XElement element, string attributeName, string value)
        {
            if (element.Attribute(attributeName) != null)
            {
                return false;
            }

            element.SetAttributeValue(attributeName, value);
            return true;
        }

        /// <summary>
        /// Leaves the attribute unchanged when it cannot be parsed, and reports no change when
        /// normalizing gives the identical text.
        /// </summary>
        private static bool NormalizeAttributeIntegers(XElement element, string attributeName, int count)
        {
            if (element == null)
            {
                return false;
            }

            XAttribute attribute = element.Attribute(attributeName);
            if (attribute == null)
            {
                return false;
            }

            string normalized;
            if (!TryNormalizeIntegerList(attribute.Value, count, out normalized))
            {
                return false;
            }

            if (string.Equals(attribute.Value, normalized, StringComparison.Ordinal))
            {
                return false;
            }

            attribute.Value = normalized;
            return true;
        }

        /// <summary>
        /// Splits on commas and pads to exactly count entries, with blank or absent entries
        /// becoming 0. More than count parts, or any non-integer part, fails. For example, with
        /// count 4, "1, ,3" gives 1,0,3,0, while "1,2,3,4,5" fails. Values are rewritten in
        /// invariant form and joined with the separator from the string table.
        /// </summary>
        private static bool TryNormalizeIntegerList(string text, int count, out string normalized)
        {
            normalized = null;
            string[] parts = (text ?? string.Empty).Split(',');
            if (parts.Length == 0 || parts.Length > count)
            {
                return false;
            }

            string[] values = new string[count];
            for (int i = 0; i < count; i++)
            {
                int value;
                if (i >= parts.Length || string.IsNullOrWhiteSpace(parts[i]))
                {
                    value = 0;
                }
                else if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    return false;
                }

                values[i] = value.ToString(CultureInfo.InvariantCulture);
            }

            normalized = string.Join(StringTable.StringTable.Lookup(99150), values);
            return true;
        }

        /// <summary>
        /// Same contract as NormalizeAttributeIntegers, but for the dash- or comma-separated number
        /// lists handled by TryNormalizeNumberList.
        /// </summary>
        private static bool NormalizeAttributeNumbers(XElement element, string attributeName)
        {
            XAttribute attribute = element?.Attribute(attributeName);
            if (attribute == null)
            {
                return false;
            }

            string normalized;
            if (!TryNormalizeNumberList(attribute.Value, out normalized))
            {
                return false;
            }

            if (string.Equals(attribute.Value, normalized, StringComparison.Ordinal))
            {
                return false;
            }

            attribute.Value = normalized;
            return true;
        }

        /// <summary>
        /// Commas are treated like dashes, so "3,4" and "3-4" split identically. Any empty piece
        /// fails, so a leading minus such as "-5" is rejected.
        /// </summary>
        private static bool TryNormalizeNumberList(string text, out string normalized)
        {
            normalized = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string[] parts = text.Trim().Replace(',', '-').Split('-');
            List<string> values = new List<string>();
            foreach (string part in parts)
            {
                string item = part.Trim();
                if (item.Length == 0)
                {
                    return false;
                }

                string suffix = StringTable.StringTable.Lookup(134896);
                bool hasSuffix = item.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
                // The last two characters are removed when the suffix is present. The number is
                // parsed with invariant culture first and falls back to the current culture.
                string numberText = hasSuffix ? item.Substring(0, item.Length - 2).Trim() : item;
                double number;
                if (!double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && !double.TryParse(numberText, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
                {
                    return false;
                }

                if (double.IsNaN(number) || double.IsInfinity(number))
                {
                    return false;
                }

                // Suffixed values must be non-negative. They are reformatted with the table's
                // format string, and the suffix is re-appended in the table's own casing.
                if (hasSuffix)
                {
                    if (number < 0)
                    {
                        return false;
                    }

                    values.Add(number.ToString(StringTable.StringTable.Lookup(134904), CultureInfo.InvariantCulture) + suffix);
                }
                else
                {
                    // Plain values must be whole numbers of at least 1, within 1e-6, and must fit
                    // in int. So "2.0000001" becomes 2, while "0" and "2.5" fail.
                    double rounded = Math.Round(number);
                    if (number < 1 || Math.Abs(number - rounded) > 1e-06 || rounded > int.MaxValue)
                    {
                        return false;
                    }

                    values.Add(((int)rounded).ToString(CultureInfo.InvariantCulture));
                }
            }

            normalized = string.Join(StringTable.StringTable.Lookup(2296), values);
            return true;
        }

        /// <summary>
        /// Checks the same two attribute names whose joint presence HasLayoutAttributes treats as
        /// having layout.
        /// </summary>
        private static bool IsRequiredLayoutAttribute(string attributeName)
        {
            return string.Equals(attributeName, StringTable.StringTable.Lookup(134384), StringComparison.Ordinal) || string.Equals(attributeName, StringTable.StringTable.Lookup(134422), StringComparison.Ordinal);
        }

        /// <summary>
        /// The UnitValueEditor instance holds the element, attribute names and defaults. It owns
        /// the text box and combo box, and its handlers commit edits back to the element. The
        /// initial text and unit come from the attributes, falling back to the defaults when an
        /// attribute is absent.
        /// </summary>
        private void AddUnitValueRow(string label, XElement element, string valueAttributeName, string unitAttributeName, string defaultValue, string defaultUnit)
        {
            var editor = new UnitValueEditor();
            editor.defaultUnit = defaultUnit;
            editor.Owner = this;
            editor.element = element;
            editor.unitAttributeName = unitAttributeName;
            editor.defaultValue = defaultValue;
            editor.valueAttributeName = valueAttributeName;

            string value = editor.element.Attribute(editor.valueAttributeName)?.Value ?? editor.defaultValue;
            string unit = editor.element.Attribute(editor.unitAttributeName)?.Value ?? editor.defaultUnit;

            Border valueHost;
            Grid row = this.CreatePropertyRowGrid(label, out valueHost);

            // The text takes the remaining width, and the unit combo box gets a fixed 72-pixel
            // column.
            Grid editorGrid = new Grid();
            editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            editorGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });

            editor.textBox = new TextBox
            {
                Text = value,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Padding = new Thickness(2, 0, 2, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
                FontSize = 12
            };
            // Resource references rather than fixed brushes, so the colors follow IDE theme
            // changes while the editor is open.
            editor.textBox.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            this.ApplyCaretBrush(editor.textBox);
            Grid.SetColumn(editor.textBox, 0);
            editorGrid.Children.Add(editor.textBox);

            string unitItem = StringTable.StringTable.Lookup(135010);
            string otherUnitItem = StringTable.StringTable.Lookup(135018);
            editor.combo = new ComboBox
            {
                Style = (Style)this.FindResource(StringTable.StringTable.Lookup(134952)),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(2, 0, 0, 0),
                Background = Brushes.Transparent,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
                FontSize = 12,
                Tag = StringTable.StringTable.Lookup(134990)
            };
            editor.combo.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
            editor.combo.SetResourceReference(Control.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
            editor.combo.Items.Add(unitItem);
            editor.combo.Items.Add(otherUnitItem);
            // Only an exact ordinal match selects the first unit item. Any other stored unit,
            // including an unrecognized one, shows as the second item.
            editor.combo.SelectedItem = string.Equals(unit, unitItem, StringComparison.Ordinal) ? unitItem : otherUnitItem;
            editor.combo.PreviewMouseLeftButtonDown += editor.OnComboMouseDown;
            editor.combo.SelectionChanged += editor.OnUnitChanged;
            Grid.SetColumn(editor.combo, 1);
            editorGrid.Children.Add(editor.combo);

            // Edits are committed when focus leaves the text box or through the key handler.
            // Refresh can also flush a pending edit through commitHandler.
            editor.commit = editor.CommitValue;
            editor.textBox.LostFocus += editor.OnCommitRequested;
            editor.textBox.KeyDown += editor.OnCommitKeyDown;

            valueHost.Child = editorGrid;
            // No null check on layoutPropertyPanel here; callers such as
            // RefreshLayoutDesignerForCurrentObject return early when it is null.
            this.layoutPropertyPanel.Children.Add(row);
        }
        #endregion
    }
}
