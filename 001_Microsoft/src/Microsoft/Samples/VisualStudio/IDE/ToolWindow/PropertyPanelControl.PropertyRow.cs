/*
 * Builds one row of the property panel as a 20-pixel-high grid with a fixed-width label cell on
 * the left and an editor cell on the right, and the constructor picks the editor from the row's
 * type name. The editors report back to the owning panel: text boxes commit through a stored
 * action on focus loss or certain keys, and combo boxes report selection changes. Every editor
 * also reports its left-button presses to the panel. The row keeps its last accepted text and a
 * flag that suppresses default values; the editors and TakeText both read and update these.
 */
using Microsoft.VisualStudio.PlatformUI;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// PropertyPanelControl 的互動邏輯
    /// </summary>
    public partial class PropertyPanelControl : UserControl
    {
        private partial class PropertyRow
        {
            /// <summary>
            /// Read accessors for the row's visual parts and state; the matching setters are
            /// private, so only the editor builders in this class assign editor, button, value
            /// editor and commit action.
            /// </summary>
            public Grid GetRoot()
            {
                return root;
            }

            public Border GetLeftCell()
            {
                return leftCell;
            }

            public TextBlock GetLabel()
            {
                return label;
            }

            public FrameworkElement GetEditor()
            {
                return editor;
            }

            private void SetEditor(FrameworkElement value)
            {
                editor = value;
            }

            public ButtonBase GetEditorButton()
            {
                return editorButton;
            }

            private void SetEditorButton(ButtonBase value)
            {
                editorButton = value;
            }

            public FrameworkElement GetValueEditor()
            {
                return valueEditor;
            }

            private void SetValueEditor(FrameworkElement value)
            {
                valueEditor = value;
            }

            public Action GetCommit()
            {
                return commitAction;
            }

            private void SetCommit(Action value)
            {
                commitAction = value;
            }

            /// <summary>
            /// Takes text as the row's value unless it is being set by code or is unchanged, so a
            /// second commit of the same edit does nothing.
            /// </summary>
            public bool TakeText(string text)
            {
                // isUpdating makes text set by code count as no edit. Comparing with currentText
                // makes a repeated commit of the same text return false.
                if (isUpdating || text == currentText)
                {
                    return false;
                }
                currentText = text;
                // Once a real edit is taken, the row stops suppressing defaults, so a later Escape
                // in a string or number box restores the panel's default value rather than the
                // title.
                suppressDefaults = false;
                return true;
            }

            public Border GetRightCell()
            {
                return rightCell;
            }

            public string GetTitle()
            {
                return title;
            }

            public string GetTrimmedTitle()
            {
                return GetTitle().TrimStart('\u3000');
            }

            public string GetTypeName()
            {
                return typeName;
            }

            public int GetIndex()
            {
                return index;
            }

            public PropertyRow(PropertyPanelControl owner, string title, string typeName, int index, string value, bool allowEmpty, string options, bool isTitle, bool suppressDefaults = false)
            {
                isActive = true;
                this.owner = owner;
                this.title = title;
                this.typeName = typeName;
                this.index = index;
                this.allowEmpty = allowEmpty;
                // A null value is stored as an empty string, so later comparisons in TakeText
                // never see null.
                currentText = value ?? "";
                this.suppressDefaults = suppressDefaults;

                root = new Grid { Height = 20 };
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // A click anywhere in the row, including the label cell, reaches OnEditorClick.
                root.MouseLeftButtonDown += OnEditorClick;

                leftCell = new Border
                {
                    BorderThickness = new Thickness(0, 0, 1, 1)
                };
                // This resource reference is the default background; the light-theme branch below
                // replaces it with a local brush.
                leftCell.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.CommandBarOptionsBackgroundBrushKey);
                leftCell.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
                Grid.SetColumn(leftCell, 0);

                label = new TextBlock
                {
                    Text = title,
                    Padding = new Thickness(4, 2, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Microsoft YaHei UI"),
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                uint background = GlobalConfig.GetVsThemeBackgroundColor();
                // The theme counts as light only when each of the three lowest bytes of the packed
                // color is above 200. For example, 0xF0F0F0 gives 240 three times and takes the
                // fixed-colour branch, while 0xF0F030 fails on the lowest byte.
                if ((background & 255u) > 200u && ((background >> 8) & 255u) > 200u && ((background >> 16) & 255u) > 200u)
                {
                    // Fixed colours are used on light themes; the other branch keeps dynamic
                    // resource references so the cell follows theme changes.
                    leftCell.Background = new SolidColorBrush(Color.FromRgb(208, 222, 227));
                    label.Foreground = new SolidColorBrush(Color.FromRgb(1, 1, 128));
                }
                else
                {
                    leftCell.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.CommandBarOptionsBackgroundBrushKey);
                    label.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
                }
                leftCell.Child = label;
                root.Children.Add(leftCell);

                rightCell = new Border
                {
                    BorderThickness = new Thickness(0, 0, 0, 1)
                };
                rightCell.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
                rightCell.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
                Grid.SetColumn(rightCell, 1);
                root.Children.Add(rightCell);

                // The inner grid gives the editor the star column, and an auto-width column that
                // takes only the width of whatever is placed in it.
                var inner = new Grid();
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                rightCell.Child = inner;

                switch (typeName)
                {
                    case "ON/OFF":
                        // A blank choice is offered when the row allows empty values or is
                        // suppressing defaults.
                        AddComboEditor(inner, value, allowEmpty || suppressDefaults);
                        break;
                    case "ENUM":
                        AddListEditor(inner, value, allowEmpty || suppressDefaults, options);
                        break;
                    case "ACTION":
                        BuildColorEditor(inner, value);
                        break;
                    default:
                        // The type name is compared against three looked-up strings, and any type
                        // that matches none of these or the cases above gets a plain text box.
                        if (typeName == StringTable.StringTable.Lookup(136676) || typeName == StringTable.StringTable.Lookup(136668) || typeName == StringTable.StringTable.Lookup(136684))
                        {
                            BuildRowEditor(inner, value, typeName, index, isTitle);
                        }
                        else
                        {
                            AddTextEditor(inner, value, typeName, isTitle);
                        }
                        break;
                }
            }

            #region Editors
            void AddTextEditor(Grid grid, string value, string type, bool isTitle)
            {
                // For a string or number row that may not be empty, has no value and is not
                // suppressing defaults, the box starts with a looked-up placeholder text instead
                // of the empty value.
                var editBox = new TextBox
                {
                    Text = (!suppressDefaults && (type == "EDITSTRING" || type == "EDITNUMBER") && !allowEmpty && string.IsNullOrEmpty(value)) ? StringTable.StringTable.Lookup(1184)
                                                                                                                                                : value,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(2, 0, 2, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Microsoft YaHei UI"),
                    FontSize = 12
                };
                editBox.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

                // Owner applies its caret brush to the box.
                Owner.ApplyCaretBrush(editBox);

                if (type == "EDITNUMBER")
                {
                    editBox.PreviewTextInput += (s, e) =>
                    {
                        // Input is rejected only when it contains no digit 0–9. For example,
                        // typing "a" is blocked and "7" goes through.
                        if (!Regex.IsMatch(e.Text, "[0-9]"))
                        {
                            e.Handled = true;
                        }
                    };
                }
                if (type == "EDITSTRING")
                {
                    editBox.PreviewTextInput += (s, e) =>
                    {
                        // Any input containing <, >, ", | or : is blocked.
                        if (Regex.IsMatch(e.Text, "[<>\"|:]"))
                        {
                            e.Handled = true;
                        }
                    };
                }

                // The commit closure is stored so code outside the row can trigger the same commit
                // through GetCommit.
                Action commit = () => owner.CommitEdit(editBox, this);
                SetCommit(commit);
                editBox.LostFocus += (s, e) => commit();
                editBox.KeyDown += (s, e) =>
                {
                    // Return and F4 commit without leaving the box, and marking the key handled
                    // stops further processing of it.
                    if (e.Key == Key.Return || e.Key == Key.F4)
                    {
                        commit();
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Escape)
                    {
                        // Escape first resets the text and then commits that reset value. The
                        // branches run in this order: suppressed rows get their title, string and
                        // number rows get the panel default or the title when there is none, rows
                        // allowing empty values get their last text, and all others are cleared.
                        try
                        {
                            if (suppressDefaults)
                            {
                                editBox.Text = (GetTrimmedTitle() ?? "");
                            }
                            else if (type == "EDITSTRING" || type == "EDITNUMBER")
                            {
                                string defaultValue = owner.GetDefaultValueByName(GetTrimmedTitle());
                                if (string.IsNullOrEmpty(defaultValue))
                                {
                                    defaultValue = GetTrimmedTitle();
                                }
                                editBox.Text = defaultValue;
                            }
                            else if (allowEmpty && !string.IsNullOrEmpty(currentText))
                            {
                                editBox.Text = currentText;
                            }
                            else
                            {
                                editBox.Clear();
                            }
                        }
                        catch { }
                        commit();
                        e.Handled = true;
                    }
                };

                // Every left-button press is reported to the panel before the text box handles it.
                editBox.PreviewMouseLeftButtonDown += (s, e) => owner.BeginAttrEditIfNeeded(editBox, this);

                Grid.SetColumn(editBox, 0);
                grid.Children.Add(editBox);
                SetEditor(editBox);
            }

            void AddComboEditor(Grid grid, string value, bool allowEmptyOption)
            {
                // The style comes from a resource whose key is looked up; FindResource throws if
                // no resource has that key.
                var cb = new ComboBox
                {
                    Style = (Style)Owner.FindResource(StringTable.StringTable.Lookup(134952)),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(2, 0, 0, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Microsoft YaHei UI"),
                    FontSize = 12
                };
                cb.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

                // The optional blank entry goes first, so SelectedIndex 0 below selects it.
                if (allowEmptyOption)
                {
                    cb.Items.Add("");
                }
                cb.Items.Add("開啟");
                cb.Items.Add("關閉");

                // Matching is case-insensitive after trimming. For example, " TRUE " selects the
                // on item. An empty value selects off unless a blank entry exists, and an
                // unrecognized value such as "yes" leaves nothing selected.
                var normalized = (value ?? "").Trim().ToLower();
                if (normalized == "on" || normalized == "true" || normalized == "開啟")
                {
                    cb.SelectedItem = "開啟";
                }
                else if (normalized == "off" || normalized == "false" || normalized == "關閉" || (!allowEmptyOption && string.IsNullOrEmpty(normalized)))
                {
                    cb.SelectedItem = "關閉";
                }
                else if (allowEmptyOption && string.IsNullOrEmpty(normalized))
                {
                    cb.SelectedIndex = 0;
                }

                // Handlers are attached after the initial selection, so setting that selection
                // does not notify the panel.
                cb.SelectionChanged += (s, e) => owner.OnComboSelectionChanged(cb, this);
                cb.PreviewMouseLeftButtonDown += (s, e) => owner.BeginAttrEditIfNeeded(cb, this);
                cb.MouseDoubleClick += (s, e) =>
                {
                    // A double-click toggles the drop-down, and marking the event handled stops
                    // other handlers from processing it.
                    bool isOpen = cb.IsDropDownOpen;
                    cb.IsDropDownOpen = !isOpen;
                    e.Handled = true;
                };

                Grid.SetColumn(cb, 0);
                grid.Children.Add(cb);
                SetEditor(cb);
            }

            void AddListEditor(Grid grid, string value, bool allowEmptyOption, string options)
            {
                string key = ExtractKey(value);
                // The row's current text becomes the bare key, replacing the full value the
                // constructor stored.
                currentText = key;

                var cb = new ComboBox
                {
                    Style = (Style)Owner.FindResource(StringTable.StringTable.Lookup(134952)),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Padding = new Thickness(2, 0, 0, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontFamily = new FontFamily("Microsoft YaHei UI"),
                    FontSize = 12
                };
                cb.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);

                bool hasEmptyOption = false;
                var items = new List<Tuple<string, string>>(); // (value, display)
                if (!string.IsNullOrEmpty(options))
                {
                    // Options are pipe-separated "key.name" segments, and segments without a dot
                    // are skipped. For example, "1.Left|2.Right|." yields items ("1", "1 . Left")
                    // and ("2", "2 . Right"), and the lone "." requests a blank entry.
                    foreach (var segment in options.Split('|'))
                    {
                        int dot = segment.IndexOf('.');
                        if (dot >= 0)
                        {
                            string optionKey = segment.Substring(0, dot).Trim();
                            string optionName = segment.Substring(dot + 1).Trim();
                            if (optionKey == "" && optionName == "")
                            {
                                hasEmptyOption = true;
                                continue;
                            }
                            items.Add(Tuple.Create(optionKey, optionKey + " . " + optionName));
                        }
                    }
                }

                // The blank entry is added at most once, whether it comes from the row's settings
                // or from a "." option.
                if (allowEmptyOption || hasEmptyOption)
                {
                    cb.Items.Add(new ComboItem { Value = "", Display = "" });
                }
                foreach (var option in items)
                {
                    cb.Items.Add(new ComboItem { Value = option.Item1, Display = option.Item2 });
                }

                bool selected = false;
                if (!string.IsNullOrEmpty(key))
                {
                    // Items are matched on the key alone, so the display text after the dot does
                    // not affect selection.
                    foreach (var item in cb.Items)
                    {
                        if (item is ComboItem comboItem && comboItem.Value == key)
                        {
                            cb.SelectedItem = comboItem;
                            selected = true;
                            break;
                        }
                    }
                }
                // Without a match, the first item is selected: the blank entry if one was added,
                // otherwise the first real option.
                if (!selected && cb.Items.Count > 0)
                {
                    cb.SelectedIndex = 0;
                }

                // As with the on/off box, handlers are attached only after the initial selection
                // is set.
                cb.SelectionChanged += (s, e) => owner.OnComboSelectionChanged(cb, this);
                cb.PreviewMouseLeftButtonDown += (s, e) => owner.BeginAttrEditIfNeeded(cb, this);
                Grid.SetColumn(cb, 0);
                grid.Children.Add(cb);
                SetEditor(cb);
            }

            /// <summary>
            /// Takes the part before the first dot, trimmed. For example, " 2 . Right" gives "2". A
            /// value with no dot, or with a dot in the first position such as ".5", is returned
            /// whole after trimming.
            /// </summary>
            private static string ExtractKey(string value)
            {
                string trimmed = (value ?? "").Trim();
                int dot = trimmed.IndexOf('.');
                if (dot <= 0)
                {
                    return trimmed;
                }
                return trimmed.Substring(0, dot).Trim();
            }
            #endregion
        }
    }
}
