#pragma warning disable 1591

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow {
    
    
    /// <summary>
    /// PropertyPanelControl
    /// </summary>
    public partial class PropertyPanelControl : global::System.Windows.Controls.UserControl, global::System.Windows.Markup.IComponentConnector, global::System.Windows.Markup.IStyleConnector {
        
        
        private partial class PropertyRow
          {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void BuildColorEditor(System.Windows.Controls.Grid container, string value) { ColorEditContext context = new ColorEditContext(); context.Owner = this; System.Windows.Controls.Grid innerGrid = new System.Windows.Controls.Grid();
                innerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
                innerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                context.colorPreview = new System.Windows.Controls.Border() { Width = 12, Height = 12, Margin = new System.Windows.Thickness(3, 0, 1, 0), BorderThickness = new System.Windows.Thickness(1), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Background = global::System.Windows.Media.Brushes.Transparent };
                context.colorPreview.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                context.EditorTextBox = new System.Windows.Controls.TextBox() { Text = value, BorderThickness = new System.Windows.Thickness(0), Background = global::System.Windows.Media.Brushes.Transparent, Padding = new System.Windows.Thickness(2, 0, 2, 0), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, FontFamily = new System.Windows.Media.FontFamily(StringTable.StringTable.Lookup(134918)), FontSize = 12 };
                context.EditorTextBox.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                GetPanel().ApplyCaretBrush(context.EditorTextBox); System.Windows.Controls.Grid.SetColumn(context.colorPreview, 0); System.Windows.Controls.Grid.SetColumn(context.EditorTextBox, 1); innerGrid.Children.Add(context.colorPreview); innerGrid.Children.Add(context.EditorTextBox); context.actionBtn = new System.Windows.Controls.Primitives.ToggleButton() { Margin = new System.Windows.Thickness(0), Visibility = System.Windows.Visibility.Collapsed, Style = (System.Windows.Style)GetPanel().FindResource(StringTable.StringTable.Lookup(150322)) }; int parsedValue;
                if (!string.IsNullOrEmpty(value) && int.TryParse(value, out parsedValue)) {
                    context.colorPreview.Background = new System.Windows.Media.SolidColorBrush(BgrToColor(parsedValue));
                }
                context.popup = new System.Windows.Controls.Primitives.Popup() { PlacementTarget = context.actionBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, HorizontalOffset = -69, StaysOpen = false, AllowsTransparency = true };
                System.Windows.Controls.Border popupBorder = new System.Windows.Controls.Border() { BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(2) };
                popupBorder.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ComboBoxBackgroundBrushKey);
                popupBorder.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ComboBoxPopupBorderBrushKey);
                System.Windows.Controls.StackPanel popupPanel = new System.Windows.Controls.StackPanel();
                string objectType = GetPanel().GetCurrentObjectType();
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
                GetPanel().ApplyCaretBrush(handler.InputBox); SetEditorButton(new System.Windows.Controls.Button() { Content = StringTable.StringTable.Lookup(114484), Width = 20, FontSize = 10, Padding = new System.Windows.Thickness(0, -2, 0, 0), BorderThickness = new System.Windows.Thickness(1, 0, 0, 0), Visibility = System.Windows.Visibility.Collapsed }); GetEditorButton().SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemButtonFaceBrushKey);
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
                        if (initialized) GetLabel().Foreground = new System.Windows.Media.SolidColorBrush(global::System.Windows.Media.Color.FromRgb(1, 1, 128));
                        else GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemGrayTextBrushKey);
                    } else {
                        GetLeftCell().SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.CommandBarOptionsBackgroundBrushKey);
                        if (initialized) GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowTextBrushKey);
                        else GetLabel().SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, Microsoft.VisualStudio.PlatformUI.EnvironmentColors.SystemGrayTextBrushKey);
                    }
                    if (GetEditorButton() != null) GetEditorButton().Visibility = System.Windows.Visibility.Collapsed;
                    if ((GetEditor() as System.Windows.Controls.ComboBox) is var plainCombo && plainCombo != null) plainCombo.Tag = null;
                }
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] public void SetActiveState(bool active) { initialized = active; uint themeColor = GlobalConfig.GetVsThemeBackgroundColor(); bool isLightTheme = (themeColor & 0xFF) > 200 && ((themeColor >> 8) & 0xFF) > 200 && ((themeColor >> 16) & 0xFF) > 200;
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
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] private void OnEditorClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { GetPanel().SelectRow(this); }
            internal sealed class CommitHandler
              {
                public PropertyPanelControl.PropertyRow owner;
                
                public bool isTitle;
                
                public System.Windows.Controls.TextBox textBox2;
                
                public string type;
                
                public System.Action commit;
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void CommitText() {
                    if (!this.owner.isUpdating && !this.isTitle) {
                        if (this.owner.suppressDefaults && string.IsNullOrWhiteSpace(this.textBox2.Text)) {
                            return;
                        }
                        if ((this.type == StringTable.StringTable.Lookup(136652) || this.type == StringTable.StringTable.Lookup(136660)) && !this.owner.allowEmpty && string.IsNullOrWhiteSpace(this.textBox2.Text)) {
                            this.textBox2.Text = StringTable.StringTable.Lookup(1184);
                        }
                        if (this.textBox2.Text != this.owner.currentText) {
                            this.owner.suppressDefaults = false;
                            this.owner.currentText = this.textBox2.Text;
                            this.owner.GetPanel().SetPropertyValue(this.owner.GetTrimmedTitle(), this.textBox2.Text);
                        }
                        return;
                    }
                    if (!this.owner.isUpdating && this.isTitle && this.textBox2.Text != this.owner.currentText) {
                        string previousText = this.owner.currentText;
                        this.owner.currentText = this.textBox2.Text;
                        if (!this.owner.GetPanel().TryRenameObject(this.textBox2.Text)) {
                            this.owner.isUpdating = true;
                            try {
                                this.textBox2.Text = previousText;
                                this.owner.currentText = previousText;
                            }
                            finally {
                                this.owner.isUpdating = false;
                            }
                        }
                    }
                }
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void OnCommitClick(object sender, System.Windows.RoutedEventArgs e) {
                    this.commit();
                }
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void OnCommitKey(object sender, System.Windows.Input.KeyEventArgs e) {
                    if (e.Key == System.Windows.Input.Key.Return) {
                        this.commit();
                        e.Handled = true;
                    }
                }
                
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
                internal void OnOwnerClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
                    this.owner.GetPanel().SelectRow(this.owner);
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
            }
          }
    }
}

#pragma warning restore 1591
