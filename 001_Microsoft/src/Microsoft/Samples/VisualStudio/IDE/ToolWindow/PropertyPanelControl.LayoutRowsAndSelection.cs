/*
 * Builds and edits the rows of a WPF property panel and manages the object picker's extra
 * "children" entry and its menu. AddTextPropertyRow and AddComboPropertyRow each build a
 * label/value row through CreatePropertyRowGrid and bind its editor to one attribute of an
 * XElement. Edits flow into ApplyAttributeChange, which normalizes the value, writes it and
 * records before/after snapshots through WindowDesignerManager. It then saves, marks the window
 * dirty and refreshes the designer. The constructor sets the shared state and theme brushes that
 * the row builders and the section header later read through resource references.
 */
using System.CodeDom.Compiler;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Microsoft.VisualStudio.PlatformUI;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow;

public partial class PropertyPanelControl : UserControl
{
	/// <summary>
	/// True once any child is in the panel, section headers included, not only property rows.
	/// </summary>
	private bool HasPropertyRows => layoutPropertyPanel.Children.Count > 0;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AddTextPropertyRow(string labelText, XElement element, string attributeName, string defaultValue)
	{
		// A missing attribute shows the default value, but nothing is written until the user
		// commits an edit.
		string currentValue = element.Attribute(attributeName)?.Value ?? defaultValue;
		Grid row = CreatePropertyRowGrid(labelText, out Border valueBorder);
		TextBox textBox = new TextBox
		{
			Text = currentValue,
			BorderThickness = new Thickness(0.0),
			Background = Brushes.Transparent,
			Padding = new Thickness(2.0, 0.0, 2.0, 0.0),
			VerticalContentAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
			FontSize = 12.0
		};
		textBox.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
		ApplyCaretBrush(textBox);
		// Picks a unit suffix from the attribute name. One name gets one suffix, three others
		// share a second, and every other attribute gets none, which selects the plain layout
		// below.
		string unit = ((attributeName == StringTable.StringTable.Lookup(134356)) ? StringTable.StringTable.Lookup(135038) : ((attributeName == StringTable.StringTable.Lookup(134464) || attributeName == StringTable.StringTable.Lookup(134530) || attributeName == StringTable.StringTable.Lookup(134766)) ? StringTable.StringTable.Lookup(135026) : string.Empty));
		if (unit.Length == 0)
		{
			valueBorder.Child = textBox;
		}
		else
		{
			// The text box takes the star column and the unit label takes only its own width, so
			// the suffix stays pinned to the right edge.
			Grid unitGrid = new Grid();
			unitGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			unitGrid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			Grid.SetColumn(textBox, 0);
			unitGrid.Children.Add(textBox);
			// The unit label does not take part in hit testing.
			TextBlock unitText = new TextBlock
			{
				Text = unit,
				IsHitTestVisible = false,
				Margin = new Thickness(3.0, 0.0, 3.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center,
				FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
				FontSize = 11.0,
				Opacity = 0.75
			};
			unitText.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
			Grid.SetColumn(unitText, 1);
			unitGrid.Children.Add(unitText);
			valueBorder.Child = unitGrid;
		}
		// Skips the write when the text equals the default and the attribute is absent. For
		// example, with default "0" and no attribute, leaving "0" in the box adds nothing to the
		// XML. Typing "5", or any value once the attribute exists, is passed on.
		Action commit = delegate
		{
			if (!(textBox.Text == defaultValue) || element.Attribute(attributeName) != null)
			{
				ApplyAttributeChange(element, attributeName, textBox.Text);
			}
		};
		textBox.GotKeyboardFocus += delegate
		{
			textBox.SelectAll();
		};
		// Enter followed by a focus change can run commit twice. The second call finds the stored
		// value unchanged and returns early in ApplyAttributeChange.
		textBox.LostFocus += delegate
		{
			commit();
		};
		textBox.KeyDown += delegate(object s, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				commit();
			}
		};
		layoutPropertyPanel.Children.Add(row);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AddComboPropertyRow(string labelText, XElement element, string attributeName, string defaultValue, IEnumerable<string> options)
	{
		string currentValue = element.Attribute(attributeName)?.Value ?? defaultValue;
		Grid row = CreatePropertyRowGrid(labelText, out Border valueBorder);
		ComboBox combo = new ComboBox
		{
			Style = (Style)FindResource(StringTable.StringTable.Lookup(134952)),
			BorderThickness = new Thickness(0.0),
			Background = Brushes.Transparent,
			Padding = new Thickness(2.0, 0.0, 0.0, 0.0),
			VerticalContentAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
			FontSize = 12.0,
			Tag = StringTable.StringTable.Lookup(134990)
		};
		combo.SetResourceReference(Control.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
		foreach (string option in options)
		{
			combo.Items.Add(option);
		}
		// Falls back to the first option when no option matches the stored value.
		combo.SelectedIndex = 0;
		for (int i = 0; i < combo.Items.Count; i++)
		{
			string itemText = combo.Items[i]?.ToString() ?? string.Empty;
			// An option's value is the text before its first '.', so "2.Something" matches a
			// stored "2". Text without a dot, or starting with one, is compared whole.
			int separator = itemText.IndexOf('.');
			string itemValue = ((separator > 0) ? itemText.Substring(0, separator) : itemText);
			if (string.Equals(itemValue, currentValue, StringComparison.Ordinal))
			{
				combo.SelectedIndex = i;
				break;
			}
		}
		// Only a selection change that follows a left mouse press is written back. The flag is
		// cleared after every SelectionChanged, so a keyboard change alone writes nothing.
		bool userSelecting = false;
		combo.PreviewMouseLeftButtonDown += delegate
		{
			userSelecting = true;
		};
		combo.SelectionChanged += delegate
		{
			if (userSelecting && combo.SelectedItem is string selectedItem)
			{
				int selectedSeparator = selectedItem.IndexOf('.');
				string selectedValue = ((selectedSeparator > 0) ? selectedItem.Substring(0, selectedSeparator) : selectedItem);
				// Uses the same default-and-absent rule as the text rows: picking the default
				// while no attribute exists leaves the XML untouched.
				if (!string.Equals(selectedValue, defaultValue, StringComparison.Ordinal) || element.Attribute(attributeName) != null)
				{
					ApplyAttributeChange(element, attributeName, selectedValue);
				}
			}
			userSelecting = false;
		};
		valueBorder.Child = combo;
		layoutPropertyPanel.Children.Add(row);
	}

	/// <summary>
	/// Returns a row that is not yet in the panel, with an empty value border for the caller to
	/// fill. The caller adds the row to layoutPropertyPanel.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private Grid CreatePropertyRowGrid(string labelText, out Border valueBorder)
	{
		// Rows are 20 units high, with a fixed 95-unit label column and the value column taking
		// the rest.
		Grid row = new Grid
		{
			Height = 20.0
		};
		row.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(95.0)
		});
		row.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		// The label cell draws right and bottom edges and the value cell only a bottom edge.
		// Stacked rows therefore form a grid of lines.
		Border nameBorder = new Border
		{
			BorderThickness = new Thickness(0.0, 0.0, 1.0, 1.0)
		};
		nameBorder.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.CommandBarOptionsBackgroundBrushKey);
		nameBorder.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
		TextBlock nameText = new TextBlock
		{
			Text = labelText,
			Padding = new Thickness(4.0, 2.0, 4.0, 0.0),
			VerticalAlignment = VerticalAlignment.Center,
			FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
			FontSize = 12.0,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		nameText.SetResourceReference(TextBlock.ForegroundProperty, EnvironmentColors.ToolWindowTextBrushKey);
		nameBorder.Child = nameText;
		Grid.SetColumn(nameBorder, 0);
		row.Children.Add(nameBorder);
		valueBorder = new Border
		{
			BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0)
		};
		valueBorder.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBackgroundBrushKey);
		valueBorder.SetResourceReference(Border.BorderBrushProperty, EnvironmentColors.ToolWindowBorderBrushKey);
		Grid.SetColumn(valueBorder, 1);
		row.Children.Add(valueBorder);
		return row;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void AddSectionHeader()
	{
		// A 1-unit line is centred vertically under a centred, padded text block. The text's
		// background hides the middle of the line.
		Grid separatorRow = new Grid
		{
			Height = 24.0,
			Margin = new Thickness(6.0, 0.0, 6.0, 0.0)
		};
		Border line = new Border
		{
			Height = 1.0,
			VerticalAlignment = VerticalAlignment.Center
		};
		line.SetResourceReference(Border.BackgroundProperty, EnvironmentColors.ToolWindowBorderBrushKey);
		separatorRow.Children.Add(line);
		TextBlock separatorText = new TextBlock
		{
			Text = StringTable.StringTable.Lookup(135064),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Padding = new Thickness(8.0, 0.0, 8.0, 0.0),
			FontFamily = new FontFamily(StringTable.StringTable.Lookup(134918)),
			FontSize = 12.0
		};
		// These two resource keys are filled by ApplyThemeBrushes. In a dark theme they copy the
		// panel background and text brushes; otherwise they are white and black.
		separatorText.SetResourceReference(TextBlock.BackgroundProperty, StringTable.StringTable.Lookup(135078));
		separatorText.SetResourceReference(TextBlock.ForegroundProperty, StringTable.StringTable.Lookup(135158));
		separatorRow.Children.Add(separatorText);
		layoutPropertyPanel.Children.Add(separatorRow);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ApplyAttributeChange(XElement targetElement, string attributeName, string value)
	{
		// Nothing is written when no window is loaded.
		if (targetElement == null || string.IsNullOrEmpty(currentWindowName))
		{
			return;
		}
		if (IsRequiredLayoutAttribute(attributeName))
		{
			// Values that fail normalization are dropped silently, so the XML keeps its old value.
			if (!TryNormalizeNumberList(value, out var normalizedNumbers))
			{
				return;
			}
			value = normalizedNumbers;
		}
		else if (attributeName == StringTable.StringTable.Lookup(134464) || attributeName == StringTable.StringTable.Lookup(134530))
		{
			// The same normalizer expects four integers for the first of these attributes and two
			// for the second.
			if (!TryNormalizeIntegerList(value, (attributeName == StringTable.StringTable.Lookup(134464)) ? 4 : 2, out var normalizedIntegers))
			{
				return;
			}
			value = normalizedIntegers;
		}
		// Compares after normalization, with an absent attribute read as empty. Writing an empty
		// value over a missing attribute therefore does nothing, and neither does an unchanged
		// value.
		if (string.Equals(targetElement.Attribute(attributeName)?.Value ?? string.Empty, value, StringComparison.Ordinal))
		{
			return;
		}
		WindowDesignerManager instance = WindowDesignerManager.Instance;
		// The snapshots are taken immediately before and after the write, so the recorded change
		// covers only this edit and the reselection.
		WindowDesignerManager.WindowStateSnapshot beforeSnapshot = instance.CaptureWindowStateSnapshot(currentWindowName);
		targetElement.SetAttributeValue(attributeName, value ?? string.Empty);
		if (IsRequiredLayoutAttribute(attributeName))
		{
			// The root element is reselected by the window's name, and any other element by its
			// own name attribute.
			string objectName = ((targetElement == designDocument?.Root) ? currentWindowName : targetElement.Attribute(StringTable.StringTable.Lookup(134806))?.Value);
			DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(currentWindowName)?.SelectByObjectName(objectName);
		}
		WindowDesignerManager.WindowStateSnapshot afterSnapshot = instance.CaptureWindowStateSnapshot(currentWindowName);
		// Falls back to the panel's current object when the edited element has no name attribute.
		string targetObjectName = ((targetElement != designDocument?.Root) ? (targetElement.Attribute(StringTable.StringTable.Lookup(134806))?.Value ?? currentObjectName) : currentWindowName);
		instance.RecordWindowSnapshotChange(currentWindowName, targetObjectName, StringTable.StringTable.Lookup(133814), -1, beforeSnapshot, afterSnapshot);
		// Saves, then marks the window dirty, then refreshes the designer's embedded layout from
		// the new state.
		instance.SaveWindowXml(currentWindowName, true, false);
		instance.MarkDirty(currentWindowName);
		DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(currentWindowName)?.RefreshEmbeddedLayout();
	}

	/// <summary>
	/// A multi-selection takes priority and reports its first object's type. Otherwise the single
	/// object is looked up in objectInfos. Every miss returns an empty string.
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public string GetCurrentObjectType()
	{
		if (multiSelectedObjects.Count > 0)
		{
			return multiSelectedObjects[0].ObjectType ?? "";
		}
		if (string.IsNullOrEmpty(currentObjectName))
		{
			return "";
		}
		if (objectInfos.TryGetValue(currentObjectName, out var value))
		{
			return value.ObjectType;
		}
		return "";
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public async Task LoadPropertyWindowForCurrentObject()
	{
		try
		{
			// Reloads only when there is no multi-selection, the selected object is not the window
			// itself and the panel is still empty. This avoids rebuilding rows that are already
			// shown.
			if (designDocument != null && objectInfos != null && !string.IsNullOrEmpty(currentObjectName) && multiSelectedObjects.Count <= 0 && (!(currentObjectName == currentWindowName) || multiSelectedObjects.Count >= 2) && !HasPropertyRows)
			{
				await ReloadCurrentObjectAsync();
			}
		}
		catch (Exception e)
		{
			// Failures in the async reload are reported here instead of escaping from the awaited
			// task.
			ErrorReporter.Report(e);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ShowInfoMessage(object sender, RoutedEventArgs e)
	{
		MessageBox.Show(StringTable.StringTable.Lookup(135238), StringTable.StringTable.Lookup(136110), MessageBoxButton.OK, MessageBoxImage.Asterisk);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public PropertyPanelControl()
	{
		// The collections and names are set before InitializeComponent. Any handler raised while
		// the XAML loads therefore sees empty, non-null state.
		objectInfos = new Dictionary<string, ObjectInfo>();
		currentObjectName = "";
		currentWindowName = "";
		multiSelectedObjects = new List<MultiSelectionObject>();
		propertyRows = new List<PropertyRow>();
		currentIndex = -1;
		InitializeComponent();
		// Has to run after InitializeComponent because it restyles objectComboBox and
		// eventComboBox, which that call creates.
		ApplyThemeBrushes();
		SizeChanged += OnPanelSizeChanged;
		objectComboBox.Loaded += DisableComboPopupAnimation;
		objectComboBox.DropDownClosed += OnObjectDropDownClosed;
		eventComboBox.PreviewMouseLeftButtonDown += EventComboBox_MouseDown;
		eventComboBox.SelectionChanged += OnEventSelectionChanged;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ApplyThemeBrushes()
	{
		// The low byte is read as red, the next as green and the third as blue. The theme counts
		// as dark when any channel is 200 or less. For example, 0x00F0F0F0 gives 240/240/240 and
		// is light, while 0x00F0F0C0 has a red of 192 and is dark.
		uint vsThemeBackgroundColor = GlobalConfig.GetVsThemeBackgroundColor();
		int r = (int)(vsThemeBackgroundColor & 0xFF);
		int g = (int)((vsThemeBackgroundColor >> 8) & 0xFF);
		int b = (int)((vsThemeBackgroundColor >> 16) & 0xFF);
		isDarkTheme = r <= 200 || g <= 200 || b <= 200;
		Func<object, System.Windows.Media.Brush, System.Windows.Media.Brush> getThemeBrush = FindBrushResource;
		base.Resources[StringTable.StringTable.Lookup(136128)] = (isDarkTheme ? getThemeBrush(EnvironmentColors.ToolWindowBackgroundBrushKey, new SolidColorBrush(Color.FromRgb(37, 37, 38))) : getThemeBrush(EnvironmentColors.ComboBoxBackgroundBrushKey, Brushes.White));
		base.Resources[StringTable.StringTable.Lookup(136198)] = (isDarkTheme ? getThemeBrush(EnvironmentColors.ToolWindowTextBrushKey, Brushes.White) : getThemeBrush(EnvironmentColors.ComboBoxTextBrushKey, Brushes.Black));
		base.Resources[StringTable.StringTable.Lookup(136268)] = (isDarkTheme ? new SolidColorBrush(Color.FromRgb(160, 160, 160)) : SystemColors.GrayTextBrush);
		// These two reuse the brushes stored just above, so the order of these assignments
		// matters.
		base.Resources[StringTable.StringTable.Lookup(135078)] = (isDarkTheme ? base.Resources[StringTable.StringTable.Lookup(136128)] : Brushes.White);
		base.Resources[StringTable.StringTable.Lookup(135158)] = (isDarkTheme ? base.Resources[StringTable.StringTable.Lookup(136198)] : Brushes.Black);
		if (!isDarkTheme)
		{
			return;
		}
		// Only dark themes reach this point. Both fixed combo boxes get the shared style, minimum
		// height, themed colours and a 1-unit border.
		Style style = TryFindResource(StringTable.StringTable.Lookup(134952)) as Style;
		System.Windows.Media.Brush borderBrush = getThemeBrush(EnvironmentColors.ToolWindowBorderBrushKey, new SolidColorBrush(Color.FromRgb(62, 62, 64)));
		ComboBox[] comboBoxes = new ComboBox[2] { objectComboBox, eventComboBox };
		foreach (ComboBox comboBox in comboBoxes)
		{
			if (style != null)
			{
				comboBox.Style = style;
			}
			comboBox.Tag = StringTable.StringTable.Lookup(134990);
			comboBox.MinHeight = 26.0;
			comboBox.Background = base.Resources[StringTable.StringTable.Lookup(136128)] as System.Windows.Media.Brush;
			comboBox.Foreground = base.Resources[StringTable.StringTable.Lookup(136198)] as System.Windows.Media.Brush;
			comboBox.BorderBrush = borderBrush;
			comboBox.BorderThickness = new Thickness(1.0);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ApplyCaretBrush(System.Windows.Controls.TextBox textBox)
	{
		if (isDarkTheme && textBox != null)
		{
			// In a dark theme the default caret could be hard to see on the dark background, so it
			// is set to white.
			textBox.CaretBrush = Brushes.White;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string GetObjectNameFromItem(object item)
	{
		// ComboBoxItem entries are the children entry inserted by RefreshMultiSelectionItem, not
		// real objects.
		if (item == null || item is ComboBoxItem)
		{
			return null;
		}
		string itemText = item.ToString() ?? string.Empty;
		// The split is at " (", so "name (Type)" yields "name". Text without it, or starting with
		// it, is returned whole. ComboBoxItem entries yield null.
		int bracket = itemText.IndexOf(" (", StringComparison.Ordinal);
		if (bracket <= 0)
		{
			return itemText;
		}
		return itemText.Substring(0, bracket);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ClearMultiSelectionMenu()
	{
		// Closes the menu, hides the designer highlight and removes the children entry. It works
		// when nothing was built too.
		ContextMenu menu = contextMenu;
		if (menu != null)
		{
			menu.IsOpen = false;
		}
		DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(currentWindowName)?.HideHighlight();
		if (multiSelectionItem != null && objectComboBox.Items.Contains(multiSelectionItem))
		{
			objectComboBox.Items.Remove(multiSelectionItem);
		}
		multiSelectionItem = null;
		contextMenu = null;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void PositionMultiSelectionMenu()
	{
		if (multiSelectionItem == null || contextMenu == null)
		{
			return;
		}
		// Takes the entry's top-right corner in device pixels and converts it to
		// device-independent units, which AbsolutePoint offsets use.
		Point screenPoint = multiSelectionItem.PointToScreen(new Point(multiSelectionItem.ActualWidth, 0.0));
		PresentationSource presentationSource = PresentationSource.FromVisual(multiSelectionItem);
		if (presentationSource?.CompositionTarget != null)
		{
			screenPoint = presentationSource.CompositionTarget.TransformFromDevice.Transform(screenPoint);
		}
		contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
		contextMenu.PlacementTarget = null;
		contextMenu.HorizontalOffset = screenPoint.X;
		contextMenu.VerticalOffset = screenPoint.Y;
		objectComboBox.IsDropDownOpen = false;
		// The drop-down is closed first. Opening the menu is queued at Input priority so it
		// happens after that close is processed.
		base.Dispatcher.BeginInvoke(new Action(OpenContextMenu), System.Windows.Threading.DispatcherPriority.Input);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RefreshMultiSelectionItem()
	{
		// isRefreshing blocks re-entry while the entry is rebuilt and is cleared in the finally
		// block even on early returns.
		if (objectComboBox == null || isRefreshing)
		{
			return;
		}
		isRefreshing = true;
		try
		{
			ClearMultiSelectionMenu();
			// The entry exists only for one selected object that is not the window itself.
			// ClearMultiSelectionMenu has already removed any earlier entry.
			if (multiSelectedObjects.Count > 0 || designDocument?.Root == null || string.IsNullOrEmpty(currentObjectName) || string.Equals(currentObjectName, currentWindowName, StringComparison.Ordinal))
			{
				return;
			}
			XElement currentElement = FindElementByName(designDocument.Root, currentObjectName);
			// Collects every descendant with a name attribute at any depth, not only direct
			// children. With none, no entry is added.
			List<XElement> namedDescendants = currentElement?.Descendants().Where((XElement element) => element.Attribute(StringTable.StringTable.Lookup(134806)) != null).ToList() ?? new List<XElement>();
			if (namedDescendants.Count == 0)
			{
				return;
			}
			// The width follows the combo box minus 18, but is never below 120. For example, 200
			// gives 182 and 100 gives 120.
			Grid grid = new Grid
			{
				Width = Math.Max(120.0, objectComboBox.ActualWidth - 18.0)
			};
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			grid.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			TextBlock countText = new TextBlock
			{
				Text = StringTable.StringTable.Lookup(136332) + namedDescendants.Count.ToString(CultureInfo.InvariantCulture) + StringTable.StringTable.Lookup(136344),
				VerticalAlignment = VerticalAlignment.Center
			};
			TextBlock suffixText = new TextBlock
			{
				Text = StringTable.StringTable.Lookup(136362),
				Margin = new Thickness(8.0, 0.0, 2.0, 0.0),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(countText, 0);
			Grid.SetColumn(suffixText, 1);
			grid.Children.Add(countText);
			grid.Children.Add(suffixText);
			multiSelectionItem = new ComboBoxItem
			{
				Content = grid,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				ToolTip = currentObjectName + StringTable.StringTable.Lookup(136368)
			};
			if (TryFindResource(StringTable.StringTable.Lookup(136382)) is Style itemStyle)
			{
				multiSelectionItem.Style = itemStyle;
			}
			contextMenu = new ContextMenu
			{
				MaxHeight = 420.0
			};
			if (TryFindResource(StringTable.StringTable.Lookup(136428)) is Style menuStyle)
			{
				contextMenu.Style = menuStyle;
			}
			contextMenu.Closed += OnContextMenuClosed;
			foreach (XElement descendant in namedDescendants)
			{
				// Each menu item stores the child's name in Tag, and its header shows the name and
				// the element's tag name.
				string childName = descendant.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
				string localName = descendant.Name.LocalName;
				MenuItem menuItem = new MenuItem
				{
					Header = childName + StringTable.StringTable.Lookup(136490) + localName + StringTable.StringTable.Lookup(132638),
					Tag = childName
				};
				if (TryFindResource(StringTable.StringTable.Lookup(136496)) is Style menuItemStyle)
				{
					menuItem.Style = menuItemStyle;
				}
				menuItem.MouseEnter += OnMenuItemMouseEnter;
				menuItem.Click += OnObjectMenuItemClick;
				contextMenu.Items.Add(menuItem);
			}
			multiSelectionItem.PreviewMouseLeftButtonDown += OnComboBoxPreviewMouseDown;
			// Inserted at index 0 so the children entry leads the object list.
			objectComboBox.Items.Insert(0, multiSelectionItem);
		}
		finally
		{
			isRefreshing = false;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
	{
		// Both combo boxes are kept 2 units wider than the panel.
		objectComboBox.Width = ActualWidth + 2.0;
		eventComboBox.Width = ActualWidth + 2.0;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
	{
		// Marking the request handled stops parent scroll viewers from scrolling to the focused
		// element.
		e.Handled = true;
	}
}
