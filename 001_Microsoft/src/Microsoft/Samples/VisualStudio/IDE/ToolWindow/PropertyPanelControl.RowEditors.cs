#pragma warning disable 1591

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow {
    
    
    /// <summary>
    /// PropertyPanelControl
    /// </summary>
    public partial class PropertyPanelControl : global::System.Windows.Controls.UserControl {
        
        internal System.Windows.Controls.Grid propertyPanelRootGrid;
        internal System.Windows.Controls.RowDefinition propertyAreaRow;
        internal System.Windows.Controls.RowDefinition layoutSplitterRow;
        internal System.Windows.Controls.RowDefinition layoutAreaRow;
        internal System.Windows.Controls.ComboBox objectComboBox;
        internal System.Windows.Controls.ComboBox eventComboBox;
        internal System.Windows.Controls.StackPanel propListPanel;
        internal System.Windows.Controls.StackPanel layoutPropertyPanel;
        internal System.Windows.Controls.GridSplitter layoutSplitterHost;
        internal System.Windows.Controls.Border layoutDesignerPanel;
        internal System.Windows.Controls.Button layoutHelpButton;
        internal System.Windows.Controls.TextBlock layoutDesignerTitle;
        
        
        private partial class PropertyRow
          {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void BuildColorEditor(System.Windows.Controls.Grid container, string value) { ColorEditContext context = new ColorEditContext(); context.Owner = this; System.Windows.Controls.Grid innerGrid = new System.Windows.Controls.Grid();
                innerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
                innerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                context.colorPreview = new System.Windows.Controls.Border() { Width = 12, Height = 12, Margin = new System.Windows.Thickness(3, 0, 1, 0), BorderThickness = new System.Windows.Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Background = global::System.Windows.Media.Brushes.Transparent };
                context.colorPreview.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                context.EditorTextBox = new System.Windows.Controls.TextBox() { Text = value, BorderThickness = new System.Windows.Thickness(0), Background = global::System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(2, 0, 2, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily(StringTable.StringTable.Lookup(134918)), FontSize = 12 };
                context.EditorTextBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                Owner.ApplyCaretBrush(context.EditorTextBox); System.Windows.Controls.Grid.SetColumn(context.colorPreview, 0); System.Windows.Controls.Grid.SetColumn(context.EditorTextBox, 1); innerGrid.Children.Add(context.colorPreview); innerGrid.Children.Add(context.EditorTextBox); context.actionBtn = new System.Windows.Controls.Primitives.ToggleButton() { Margin = new System.Windows.Thickness(0), Visibility = System.Windows.Visibility.Collapsed, Style = (System.Windows.Style)Owner.FindResource(StringTable.StringTable.Lookup(150322)) }; int parsedValue;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out parsedValue)) {
                    context.colorPreview.Background = new System.Windows.Media.SolidColorBrush(BgrToColor(parsedValue));
                }
                context.popup = new System.Windows.Controls.Primitives.Popup() { PlacementTarget = context.actionBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, HorizontalOffset = -69, StaysOpen = false, AllowsTransparency = true };
                System.Windows.Controls.Border popupBorder = new System.Windows.Controls.Border() { BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(2) };
                popupBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ComboBoxBackgroundBrushKey);
                popupBorder.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ComboBoxPopupBorderBrushKey);
                System.Windows.Controls.StackPanel popupPanel = new System.Windows.Controls.StackPanel();
                string objectType = Owner.GetCurrentObjectType();
                WindowDesignerManager.DynamicPropertyMeta meta = WindowDesignerManager.Instance.GetPropertyMetadata(objectType, GetTrimmedTitle());
                context.defaultVal = meta?.GetDefaultValueString() ?? StringTable.StringTable.Lookup(1184);
                System.Windows.Controls.Button defaultButton = new System.Windows.Controls.Button() { Content = StringTable.StringTable.Lookup(150372), Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(0, 2, 0, 2) };
                defaultButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemButtonFaceBrushKey);
                defaultButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                int defaultColor;
                System.Windows.Controls.Button clearButton;
                System.Windows.Controls.WrapPanel swatchPanel;
                System.Windows.Controls.Button okButton;
                
                if (int.TryParse(context.defaultVal, out defaultColor)) {
                    global::System.Windows.Media.Color defaultRgb = BgrToColor(defaultColor);
                    defaultButton.ToolTip = string.Format(StringTable.StringTable.Lookup(150384), context.defaultVal, defaultRgb.R, defaultRgb.G, defaultRgb.B);
                }
                defaultButton.Click += new global::System.Windows.RoutedEventHandler(context.ResetAndClose);
                popupPanel.Children.Add(defaultButton);
                clearButton = new System.Windows.Controls.Button() { Content = StringTable.StringTable.Lookup(150458), Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(0, 2, 0, 2) };
                clearButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemButtonFaceBrushKey);
                clearButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                clearButton.Click += new System.Windows.RoutedEventHandler(context.ClearAndClose);
                popupPanel.Children.Add(clearButton);
                swatchPanel = new System.Windows.Controls.WrapPanel() { Width = 152, Margin = new System.Windows.Thickness(2) };
                uint[] palette = new uint[] { 0x000000, 0x000080, 0x008000, 0x008080, 0x800000, 0x800080, 0x808000, 0x808080, 0xc0c0c0, 0x0000ff, 0x00ff00, 0x00ffff, 0xff0000, 0xff00ff, 0xffff00, 0xffffff, 0x000000, 0x003366, 0x339966, 0x663300, 0x333300, 0x003300, 0x003366, 0x000080, 0xffffff, 0xffcccc, 0xccffcc, 0xffffcc, 0xccccff, 0xffccff, 0xccffff, 0xdddddd, 0xff0000, 0xff9900, 0x99cc00, 0x339966, 0x33cccc, 0x3366ff, 0x800080, 0x969696 };
                foreach (uint rgb in palette) {
                    PropertyPanelControl.PropertyRow.ColorSwatchContext swatch = new PropertyPanelControl.PropertyRow.ColorSwatchContext();
                    swatch.Editor = context;
                    System.Windows.Media.Color swatchColor = System.Windows.Media.Color.FromRgb((byte)((rgb >> 16) & 0xff), (byte)((rgb >> 8) & 0xff), (byte)(rgb & 0xff));
                    System.Windows.Controls.Button swatchButton = new System.Windows.Controls.Button() { Width = 15, Height = 15, Margin = new System.Windows.Thickness(2), Background = new System.Windows.Media.SolidColorBrush(swatchColor), BorderBrush = global::System.Windows.Media.Brushes.Gray, BorderThickness = new System.Windows.Thickness(1) };
                    swatch.bgrVal = (swatchColor.B << 16) | (swatchColor.G << 8) | swatchColor.R;
                    swatchButton.Click += new global::System.Windows.RoutedEventHandler(swatch.ResetToChannelValue);
                    swatchPanel.Children.Add(swatchButton);
                }
                popupPanel.Children.Add(swatchPanel);
                okButton = new System.Windows.Controls.Button() { Content = StringTable.StringTable.Lookup(147234), Margin = new System.Windows.Thickness(2), Padding = new System.Windows.Thickness(0, 2, 0, 2) };
                okButton.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemButtonFaceBrushKey);
                okButton.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                okButton.Click += new global::System.Windows.RoutedEventHandler(context.CommitAndClose);
                popupPanel.Children.Add(okButton);
                popupBorder.Child = popupPanel;
                context.popup.Child = popupBorder;
                context.lastClosedTime = System.DateTime.MinValue;
                context.actionBtn.Click += new global::System.Windows.RoutedEventHandler(context.OpenPopup);
                context.popup.Opened += new global::System.EventHandler(context.OnPopupOpened);
                context.popup.Closed += new global::System.EventHandler(context.OnPopupClosed);
                context.commitColor = new global::System.Action(context.ApplyTextColor);
                context.EditorTextBox.LostFocus += new global::System.Windows.RoutedEventHandler(context.InvokeCommit);
                context.EditorTextBox.KeyDown += new global::System.Windows.Input.KeyEventHandler(context.OnCommitKeyDown);
                context.EditorTextBox.PreviewTextInput += PropertyPanelControl.PropertyRow.HandlerCache.TextCompositionHandler ?? (PropertyPanelControl.PropertyRow.HandlerCache.TextCompositionHandler = new global::System.Windows.Input.TextCompositionEventHandler(PropertyPanelControl.PropertyRow.HandlerCache.Instance.OnDigitTextInputRepeat));
                context.EditorTextBox.PreviewMouseLeftButtonDown += new global::System.Windows.Input.MouseButtonEventHandler(context.OnPreviewMouseClickEditor);
                System.Windows.Controls.Grid.SetColumn(innerGrid, 0);
                System.Windows.Controls.Grid.SetColumn(context.actionBtn, 1);
                container.Children.Add(innerGrid); container.Children.Add(context.actionBtn); container.Children.Add(context.popup); SetEditor(context.EditorTextBox); SetEditorButton(context.actionBtn); SetValueEditor(context.colorPreview); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void BuildRowEditor(System.Windows.Controls.Grid container, string value, string typeName, int typeId, bool isTitle) { PropertyChangeHandler handler = new PropertyChangeHandler(); handler.typeId = typeId; handler.Owner = this; handler.type = typeName; handler.isTitle = isTitle; handler.InputBox = new System.Windows.Controls.TextBox() { Text = value, BorderThickness = new System.Windows.Thickness(0), Background = global::System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(2, 0, 2, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily(StringTable.StringTable.Lookup(134918)), FontSize = 12 };
                handler.InputBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                Owner.ApplyCaretBrush(handler.InputBox); SetEditorButton(new System.Windows.Controls.Button() { Content = StringTable.StringTable.Lookup(114484), Width = 20, FontSize = 10, Padding = new System.Windows.Thickness(0, -2, 0, 0), BorderThickness = new System.Windows.Thickness(1, 0, 0, 0), Visibility = System.Windows.Visibility.Collapsed }); GetEditorButton().SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemButtonFaceBrushKey);
                GetEditorButton().SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBorderBrushKey);
                GetEditorButton().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                GetEditorButton().Style = new System.Windows.Style(typeof(System.Windows.Controls.Button));
                if (!handler.isTitle) {
                    if (handler.typeId == 5 || handler.typeId == 6 || handler.typeId == 7 || handler.typeId == 10) GetEditorButton().Click += new global::System.Windows.RoutedEventHandler(handler.OnApplyClickAsync);
                    else GetEditorButton().Click += new global::System.Windows.RoutedEventHandler(handler.SendPropertyValue);
                }
                if (handler.typeId == 5 || handler.typeId == 7 || handler.typeId == 10) {
                    handler.InputBox.IsReadOnly = true; handler.InputBox.Cursor = System.Windows.Input.Cursors.Arrow;
                    handler.InputBox.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(handler.OnPreviewClick);
                    if (handler.typeId == 7) {
                        System.Windows.Controls.ContextMenu clearMenu = new System.Windows.Controls.ContextMenu();
                        System.Windows.Controls.MenuItem clearItem = new System.Windows.Controls.MenuItem() { Header = StringTable.StringTable.Lookup(150466) };
                        clearItem.Click += new System.Windows.RoutedEventHandler(handler.ClearValue); clearMenu.Items.Add(clearItem); handler.InputBox.ContextMenu = clearMenu;
                    }
                    if (handler.typeId == 10) {
                        System.Windows.Controls.ContextMenu windowMenu = new System.Windows.Controls.ContextMenu();
                        System.Windows.Controls.MenuItem windowItem = new System.Windows.Controls.MenuItem() { Header = StringTable.StringTable.Lookup(150478) };
                        windowItem.Click += new System.Windows.RoutedEventHandler(handler.ApplyWindowChange); windowMenu.Items.Add(windowItem); handler.InputBox.ContextMenu = windowMenu;
                    }
                }
                if (handler.typeId == 5) {
                    System.Windows.Controls.ContextMenu textMenu = new System.Windows.Controls.ContextMenu();
                    System.Windows.Controls.MenuItem textItem = new System.Windows.Controls.MenuItem() { Header = StringTable.StringTable.Lookup(150466) };
                    textItem.Click += new System.Windows.RoutedEventHandler(handler.ClearTextValue); textMenu.Items.Add(textItem); handler.InputBox.ContextMenu = textMenu;
                }
                handler.commitBtn = new global::System.Action(handler.CommitTextChange); SetCommit(handler.commitBtn);
                handler.InputBox.LostFocus += new System.Windows.RoutedEventHandler(handler.OnCommitClick); handler.InputBox.KeyDown += new System.Windows.Input.KeyEventHandler(handler.OnCommitKeyDown);
                if (handler.typeId != 5 && handler.typeId != 7 && handler.typeId != 10) handler.InputBox.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(handler.OnNavigateMouseDown);
                System.Windows.Controls.Grid.SetColumn(handler.InputBox, 0); System.Windows.Controls.Grid.SetColumn(GetEditorButton(), 1);
                if (!handler.isTitle) container.Children.Add(GetEditorButton());
                container.Children.Add(handler.InputBox); SetEditor(handler.InputBox); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void UpdateHighlight(bool highlighted) { uint themeColor = GlobalConfig.GetVsThemeBackgroundColor(); bool isLightTheme = (themeColor & 0xFF) > 200 && ((themeColor >> 8) & 0xFF) > 200 && ((themeColor >> 16) & 0xFF) > 200;
                if (highlighted) {
                    if (GetTypeName() != StringTable.StringTable.Lookup(136700)) {
                        GetLeftCell().Background = new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(0, 96, 192));
                        GetLabel().Foreground = global::System.Windows.Media.Brushes.White;
                    }
                    if (GetEditorButton() != null && GetTypeName() != StringTable.StringTable.Lookup(136700)) GetEditorButton().Visibility = System.Windows.Visibility.Visible;
                    if ((GetEditor() as System.Windows.Controls.ComboBox) is var highlightedCombo && highlightedCombo != null) highlightedCombo.Tag = StringTable.StringTable.Lookup(134990);
                } else {
                    if (isLightTheme) {
                        GetLeftCell().Background = new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(208, 222, 227));
                        if (isActive) GetLabel().Foreground = new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(1, 1, 128));
                        else GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemGrayTextBrushKey);
                    } else {
                        GetLeftCell().SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.CommandBarOptionsBackgroundBrushKey);
                        if (isActive) GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                        else GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemGrayTextBrushKey);
                    }
                    if (GetEditorButton() != null) GetEditorButton().Visibility = System.Windows.Visibility.Collapsed;
                    if ((GetEditor() as System.Windows.Controls.ComboBox) is var plainCombo && plainCombo != null) plainCombo.Tag = null;
                }
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetActiveState(bool active) { isActive = active; uint themeColor = GlobalConfig.GetVsThemeBackgroundColor(); bool isLightTheme = (themeColor & 0xFF) > 200 && ((themeColor >> 8) & 0xFF) > 200 && ((themeColor >> 16) & 0xFF) > 200;
                if (active) { if (isLightTheme)
                    {
                        GetLabel().Foreground = new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(1, 1, 128));
                    }
                    else
                    {
                        GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                    }
                    if (GetEditor() != null) GetEditor().IsEnabled = true; } else { GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemGrayTextBrushKey);
                if (GetEditor() != null) GetEditor().IsEnabled = false; } }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetValueText(string text) { isUpdating = true;
                try { if ((GetEditor() as System.Windows.Controls.TextBox) is var textBox && textBox != null) { textBox.Text = text;
                        if (GetTypeName() == StringTable.StringTable.Lookup(136644)) { if (GetValueEditor() is System.Windows.Controls.Border preview && preview != null) { if (!string.IsNullOrEmpty(text) && int.TryParse(text, out int color)) preview.Background = new System.Windows.Media.SolidColorBrush(BgrToColor(color)); else preview.Background = global::System.Windows.Media.Brushes.Transparent; } }
                        currentText = text; } else if ((GetEditor() as System.Windows.Controls.ComboBox) is var comboBox && comboBox != null) { string key = GetTypeName() == StringTable.StringTable.Lookup(53372) ? ExtractKey(text) : text; bool found = false;
                        foreach (object item in comboBox.Items) { if (item is ComboItem comboItem) { if (comboItem.Value == key || comboItem.Display == text) { comboBox.SelectedItem = item; found = true; break; } } else { if (item?.ToString() == text) { comboBox.SelectedItem = item; found = true; break; } } }
                        if (!found && comboBox.Items.Count > 0) comboBox.SelectedIndex = 0;
                        currentText = key; } } finally { isUpdating = false; } }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public string GetValueText() { if ((GetEditor() as System.Windows.Controls.TextBox) is var textBox && textBox != null) return textBox.Text; if ((GetEditor() as System.Windows.Controls.ComboBox) is var comboBox && comboBox != null) { if (comboBox.SelectedItem is ComboItem comboItem) return comboItem.Value; return comboBox.SelectedItem?.ToString() ?? ""; } return ""; }
            private sealed class ComboItem
              { private string value; private string display; public string Value { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return this.value; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set { this.value = value; } } public string Display { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get { return display; } [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] set { display = value; } }
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public override string ToString() { return Display ?? ""; }
              }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private static System.Windows.Media.Color BgrToColor(int bgr) { return global::System.Windows.Media.Color.FromRgb((byte)((bgr) & 0xFF), (byte)((bgr >> 8) & 0xFF), (byte)((bgr >> 16) & 0xFF)); }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void OnEditorClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { Owner.SelectRow(this); }
            internal sealed partial class PropertyChangeHandler
              {
                public PropertyPanelControl.PropertyRow Owner;
                
                public int typeId;
                
                public string type;
                
                public bool isTitle;
                
                public System.Windows.Controls.TextBox InputBox;
                
                public System.Action commitBtn;
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void CommitTextChange() {
                    if (!this.Owner.isUpdating && !this.isTitle) {
                        if (this.Owner.suppressDefaults && string.IsNullOrWhiteSpace(this.InputBox.Text)) {
                            return;
                        }
                        if ((this.type == StringTable.StringTable.Lookup(136652) || this.type == StringTable.StringTable.Lookup(136660)) && !this.Owner.allowEmpty && string.IsNullOrWhiteSpace(this.InputBox.Text)) {
                            this.InputBox.Text = StringTable.StringTable.Lookup(1184);
                        }
                        if (this.InputBox.Text != this.Owner.currentText) {
                            this.Owner.suppressDefaults = false;
                            this.Owner.currentText = this.InputBox.Text;
                            this.Owner.Owner.SetPropertyValue(this.Owner.GetTrimmedTitle(), this.InputBox.Text);
                        }
                        return;
                    }
                    if (!this.Owner.isUpdating && this.isTitle && this.InputBox.Text != this.Owner.currentText) {
                        string previousText = this.Owner.currentText;
                        this.Owner.currentText = this.InputBox.Text;
                        if (!this.Owner.Owner.TryRenameObject(this.InputBox.Text)) {
                            this.Owner.isUpdating = true;
                            try {
                                this.InputBox.Text = previousText;
                                this.Owner.currentText = previousText;
                            }
                            finally {
                                this.Owner.isUpdating = false;
                            }
                        }
                    }
                }
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void OnCommitClick(object sender, System.Windows.RoutedEventArgs e) {
                    this.commitBtn();
                }
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void OnCommitKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
                    if (e.Key == System.Windows.Input.Key.Return) {
                        this.commitBtn();
                        e.Handled = true;
                    }
                }
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void OnNavigateMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
                    this.Owner.Owner.SelectRow(this.Owner);
                }
                
                internal void OnApplyClickAsync(object sender, System.Windows.RoutedEventArgs e) {
                    this.ApplyEdit();
                }
                
                internal void SendPropertyValue(object sender, System.Windows.RoutedEventArgs e) {
                    this.commitBtn();
                }
                
                internal void OnPreviewClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
                    this.Owner.Owner.SelectRow(this.Owner);
                    if (e.ClickCount == 2) {
                        this.ApplyEdit();
                        e.Handled = true;
                    }
                }
                
                internal void ApplyWindowChange(object sender, System.Windows.RoutedEventArgs e) {
                    this.ApplyEdit();
                }
                
                internal void ClearValue(object sender, System.Windows.RoutedEventArgs e) {
                    this.Owner.SetValueText(string.Empty);
                    this.Owner.Owner.SetPropertyValue(this.Owner.GetTrimmedTitle(), string.Empty);
                }
                
                internal void ClearTextValue(object sender, System.Windows.RoutedEventArgs e) {
                    this.ClearValue(sender, e);
                }
              }
            internal sealed class ColorEditContext
              {
                public PropertyPanelControl.PropertyRow Owner;
                public System.Windows.Controls.Border colorPreview;
                public System.Windows.Controls.TextBox EditorTextBox;
                public System.Windows.Controls.Primitives.ToggleButton actionBtn;
                public System.Windows.Controls.Primitives.Popup popup;
                public string defaultVal;
                public System.DateTime lastClosedTime;
                public System.Action commitColor;
                
                internal void ApplyTextColor() {
                    string text = this.EditorTextBox.Text;
                    this.colorPreview.Background = int.TryParse(text, out int bgr) ? new System.Windows.Media.SolidColorBrush(BgrToColor(bgr)) : System.Windows.Media.Brushes.Transparent;
                    if (!this.Owner.isUpdating && text != this.Owner.currentText) {
                        this.Owner.currentText = text;
                        this.Owner.Owner.SetPropertyValue(this.Owner.GetTrimmedTitle(), text);
                    }
                }
                internal void SetTextAndClose(string text) {
                    this.EditorTextBox.Text = text;
                    this.popup.IsOpen = false;
                    this.commitColor();
                }
                internal void ResetAndClose(object sender, System.Windows.RoutedEventArgs e) { this.SetTextAndClose(this.defaultVal); }
                internal void ClearAndClose(object sender, System.Windows.RoutedEventArgs e) { this.SetTextAndClose(string.Empty); }
                internal void CommitAndClose(object sender, System.Windows.RoutedEventArgs e) { this.SetTextAndClose(this.EditorTextBox.Text); }
                internal void OpenPopup(object sender, System.Windows.RoutedEventArgs e) {
                    // The click that closed the popup (StaysOpen is false) must not open it again.
                    if ((System.DateTime.Now - this.lastClosedTime).TotalMilliseconds > 200) this.popup.IsOpen = true;
                    else this.actionBtn.IsChecked = false;
                }
                internal void OnPopupOpened(object sender, System.EventArgs e) { this.actionBtn.IsChecked = true; }
                internal void OnPopupClosed(object sender, System.EventArgs e) { this.actionBtn.IsChecked = false; this.lastClosedTime = System.DateTime.Now; }
                internal void InvokeCommit(object sender, System.Windows.RoutedEventArgs e) { this.commitColor(); }
                internal void OnCommitKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
                    if (e.Key == System.Windows.Input.Key.Return) {
                        this.commitColor();
                        e.Handled = true;
                    }
                }
                internal void OnPreviewMouseClickEditor(object sender, System.Windows.Input.MouseButtonEventArgs e) { this.Owner.Owner.SelectRow(this.Owner); }
              }
            internal sealed class ColorSwatchContext
              {
                public ColorEditContext Editor;
                public int bgrVal;
                internal void ResetToChannelValue(object sender, System.Windows.RoutedEventArgs e) {
                    this.Editor.EditorTextBox.Text = this.bgrVal.ToString();
                    this.Editor.colorPreview.Background = new System.Windows.Media.SolidColorBrush(BgrToColor(this.bgrVal));
                }
              }
            [global::System.Serializable]
            internal sealed partial class HandlerCache {
              public static readonly PropertyPanelControl.PropertyRow.HandlerCache Instance = new PropertyPanelControl.PropertyRow.HandlerCache(); 
              public static System.Windows.Input.TextCompositionEventHandler SecondaryTextHandler; 
              public static System.Windows.Input.TextCompositionEventHandler TextCompositionCache; 
              public static System.EventHandler OpenedHandler; 
              public static System.EventHandler ClosedHandler; 
              public static System.Windows.Input.TextCompositionEventHandler TextCompositionHandler; 
              public static System.Func<WindowDesignerManager.DynamicPropertyMeta, bool> FilterPredicate; 
              internal void OnDigitTextInputRepeat(object sender, System.Windows.Input.TextCompositionEventArgs e) { foreach (char c in e.Text) if (!char.IsDigit(c)) { e.Handled = true; return; } }
              internal bool IsTypeTenItem(WindowDesignerManager.DynamicPropertyMeta meta) { return meta.类型 == 10; }
            }
          }
    }
}

#pragma warning restore 1591
