/*
 * Part of the declaration tree control that turns parsed source documents into a filtered, sorted
 * navigation tree and shows a themed HTML preview for the chosen file. Declaration text is scanned
 * for a base type name, which the dependency resolver looks up by declared name across all loaded
 * documents. Tree levels are pruned against the exposed-symbol check and ordered recursively, and
 * the node template and item style built in code read selection brushes that ApplyThemeColors
 * places in the tree's resources. Preview HTML goes through dark styling and a section marker, is
 * written to a fresh temp file and loaded into the browser, and the previous temp file is deleted
 * once the dispatcher is idle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ApiDocs;
using Declarations;
using Explorer.Tree;
using CodeText;
using Microsoft.VisualStudio.PlatformUI;
using Parsing;
using WinForms = System.Windows.Forms;

namespace FileExplorer {
	internal sealed partial class DeclarationTreeControl : UserControl {
		/// <summary>
		/// Returns the text after the first lone colon found outside angle brackets, cut at any
		/// '{'. For "class Foo&lt;K:V&gt; : Bar&lt;T&gt; {", the colon inside &lt;&gt; is skipped
		/// and the result is "Bar&lt;T&gt;". Returns null for blank input, when no such colon
		/// exists, or when nothing follows it.
		/// </summary>
		private static string ParseBaseTypeName(string declaration) {
			if (string.IsNullOrWhiteSpace(declaration)) {
				return null;
			}

			string normalized = CodeTextHelper.NormalizeLine(declaration);
			int candidateIndex = -1;
			int angleDepth = 0;

			for (int i = 0; i < normalized.Length; i++) {
				char current = normalized[i];

				if (current == '<') {
					angleDepth += 1;
					continue;
				}

				// A stray '>' never drives the depth below zero, so later top-level colons are
				// still found.
				if (current == '>') {
					if (angleDepth > 0) {
						angleDepth -= 1;
					}
					continue;
				}

				if (current != ':' || angleDepth != 0) {
					continue;
				}

				// Skips the first colon of a "::" pair, and also a colon at the very end of the
				// line.
				if (i + 1 >= normalized.Length || normalized[i + 1] == ':') {
					continue;
				}

				// Skips the second colon of a "::" pair, so scope-qualified names like A::B are
				// never treated as a base list.
				if (i > 0 && normalized[i - 1] == ':') {
					continue;
				}

				candidateIndex = i;
				break;
			}

			if (candidateIndex < 0) {
				return null;
			}

			string name = normalized.Substring(candidateIndex + 1).Trim();
			// Cuts off an inline body, so "Bar {}" yields "Bar".
			int bodyIndex = name.IndexOf('{');

			if (bodyIndex >= 0) {
				name = name.Substring(0, bodyIndex).Trim();
			}

			return string.IsNullOrWhiteSpace(name) ? null : name;
		}

		/// <summary>
		/// Builds a combined key with "||" between the parts. "Foo" and "a.c" give "Foo||a.c". If
		/// the key is blank, the path alone is returned, or an empty string when the path is null.
		/// If the path is blank, the key alone is returned.
		/// </summary>
		private static string JoinNonEmpty(string key, string sourceFilePath) {
			if (string.IsNullOrWhiteSpace(key)) {
				return sourceFilePath ?? string.Empty;
			}

			if (string.IsNullOrWhiteSpace(sourceFilePath)) {
				return key;
			}

			return key + "||" + sourceFilePath;
		}

		/// <summary>
		/// Prepends a fixed tag chosen by the kind string. The match is case-sensitive, and any
		/// other kind returns the value unchanged.
		/// </summary>
		private static string FormatKindPrefix(string prefix, string value) {
			switch (prefix) {
				case "variable":
					return "BEVCVAR_" + value;
				case "macro":
					return "BEVCMAC_" + value;
				case "typedef":
					return "BEVCDEF_" + value;
				case "struct":
					return "BEVCSTR_" + value;
				case "enum":
					return "BEVCENU_" + value;
				default:
					return value;
			}
		}

		/// <summary>
		/// The filter is a case-insensitive substring. It is checked against the relative path,
		/// then the file name, then each declaration's display name. Declarations count only once
		/// the document is parsed.
		/// </summary>
		private bool MatchesFilter(ParsedDocument file, string filter) {
			if (file == null) {
				return false;
			}

			if (string.IsNullOrWhiteSpace(filter)) {
				return true;
			}

			if (file.RelativePath.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(file.GetFullPath()).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) {
				return true;
			}

			if (file.IsParsed && file.Declarations != null) {
				foreach (Declaration declaration in file.Declarations) {
					string displayName = CodeHtmlRenderer.GetDisplayName(declaration);
					if (!string.IsNullOrEmpty(displayName) && displayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) {
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Resolver for the dependency tree: the base list of the type declared under this name in
		/// any parsed file, or null.
		/// </summary>
		private string FindDeclarationSource(string name) {
			// Returns the first match whose base list is non-blank, so a name declared more than
			// once resolves to its earliest declaration that has a base. Names are compared
			// ordinally.
			foreach (ParsedDocument document in documents) {
				foreach (Declaration declaration in document.Declarations) {
					if (CodeTextHelper.ExtractDeclaredName(declaration.DeclarationText) != name) {
						continue;
					}
					string bases = ParseBaseTypeName(declaration.DeclarationText);
					if (!string.IsNullOrWhiteSpace(bases)) {
						return bases;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// An indeterminate (null) check state counts as unchecked, as does a missing checkbox.
		/// </summary>
		private bool IsFilterChecked => FilterCheckBox != null && FilterCheckBox.IsChecked == true;

		private static bool ContainsDeclaration(Declaration entry, List<Declaration> allEntries) {
			return CodeHtmlRenderer.IsExposedSymbol(entry, allEntries);
		}

		/// <summary>
		/// A false result tells the caller to remove this node. A node keeps only the annotations
		/// that pass the exposed-symbol check. If all of them go, the node is dropped. If some go,
		/// for example 3 reduced to 1, its duplicate number becomes the remaining count of 1. A
		/// node with no annotation list is kept even when all its children are removed.
		/// </summary>
		private static bool PruneNonMatchingNodes(TreeNodeViewModel node, List<Declaration> allEntries) {
			if (node == null) {
				return false;
			}

			if (node.GetAnnotations() != null) {
				int beforeCount = node.GetAnnotations().Count;
				node.SetAnnotations(node.GetAnnotations().Where(doc => ContainsDeclaration(doc, allEntries)).ToList());
				if (node.GetAnnotations().Count == 0) {
					return false;
				}
				if (node.GetAnnotations().Count != beforeCount) {
					node.SetDuplicateNumber(node.GetAnnotations().Count);
				}
			}

			// Walks children from the end, so RemoveAt never shifts an index that is still to be
			// visited.
			for (int i = node.Children.Count - 1; i >= 0; i--) {
				if (!PruneNonMatchingNodes(node.Children[i], allEntries)) {
					node.Children.RemoveAt(i);
				}
			}

			return true;
		}

		/// <summary>
		/// Orders each level as selected (main file) nodes first, then directories, then by name
		/// ignoring case. Children are sorted the same way.
		/// </summary>
		private void SortNodesRecursive(ObservableCollection<TreeNodeViewModel> roots) {
			if (roots == null || roots.Count == 0) {
				return;
			}

			// ToList materializes the order before Clear. The sort is lazy over the same
			// collection, so clearing first would leave nothing to add back.
			List<TreeNodeViewModel> ordered = roots
				.OrderByDescending(DelegateCache.Instance.IsChildSelected)
				.ThenByDescending(DelegateCache.Instance.IsChildDirectory)
				.ThenBy(DelegateCache.Instance.ChildName, StringComparer.OrdinalIgnoreCase)
				.ToList();

			roots.Clear();

			foreach (TreeNodeViewModel node in ordered) {
				roots.Add(node);
				SortNodesRecursive(node.Children);
			}
		}

		/// <summary>
		/// Picks the first file in depth-first, pre-order order over the current tree. It records
		/// the path before loading, and does nothing when no file node has a source item.
		/// </summary>
		private void PreviewFirstFile() {
			TreeNodeViewModel match = FindFirstFileNode(rootNodes);
			if (match == null || match.GetSourceItem() == null) return;
			SelectedFilePath = match.GetSourceItem().GetFullPath();
			LoadFilePreview(match.GetSourceItem());
		}

		private TreeNodeViewModel FindFirstFileNode(IEnumerable<TreeNodeViewModel> nodes) {
			if (nodes == null) {
				return null;
			}

			foreach (TreeNodeViewModel node in nodes) {
				// Directories and nodes without a source item are never returned, but their
				// children are still searched.
				if (!node.GetIsDirectory() && node.GetSourceItem() != null) {
					return node;
				}

				TreeNodeViewModel child = FindFirstFileNode(node.Children);
				if (child != null) {
					return child;
				}
			}

			return null;
		}

		/// <summary>
		/// Builds each row as a horizontal panel with a 16x16 icon bound to IconSource and a text
		/// block bound to Name. Children come from Children, and every item container gets the
		/// style from CreateItemStyle.
		/// </summary>
		private static HierarchicalDataTemplate CreateNodeTemplate() {
			var imageFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
			imageFactory.SetValue(System.Windows.Controls.Image.WidthProperty, 16.0);
			imageFactory.SetValue(System.Windows.Controls.Image.HeightProperty, 16.0);
			imageFactory.SetValue(System.Windows.Controls.Image.MarginProperty, new Thickness(0, 0, 4, 0));
			imageFactory.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
			imageFactory.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
			imageFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("IconSource"));
			var spFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
			spFactory.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
			spFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
			spFactory.AppendChild(imageFactory);
			var factory = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
			factory.SetValue(System.Windows.Controls.TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
			factory.SetValue(System.Windows.Controls.TextBlock.FontFamilyProperty, new FontFamily("Segoe UI"));
			factory.SetValue(System.Windows.Controls.TextBlock.FontSizeProperty, 13.0);
			factory.SetValue(System.Windows.Controls.TextBlock.MarginProperty, new Thickness(0, 0, 4, 0));
			factory.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new Binding("Name"));
			// The text takes its brush from the enclosing TreeViewItem, so the selected-state
			// foreground set by the style triggers also recolours the label.
			factory.SetBinding(System.Windows.Controls.TextBlock.ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(System.Windows.Controls.TreeViewItem), 1) });
			spFactory.AppendChild(factory);
			var headerTemplate = new HierarchicalDataTemplate(typeof(TreeNodeViewModel)) {
				ItemsSource = new Binding("Children"),
				ItemContainerStyle = CreateItemStyle()
			};
			headerTemplate.VisualTree = spFactory;
			return headerTemplate;
		}

		/// <summary>
		/// The brushes are dynamic resources, so replacing them in the tree's resources restyles
		/// items that already exist. The selected keys are the ones ApplyThemeColors writes.
		/// </summary>
		private static Style CreateItemStyle() {
			Style style = new Style(typeof(System.Windows.Controls.TreeViewItem));
			style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(EnvironmentColors.ToolWindowTextBrushKey)));
			style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));

			Trigger selectedTrigger = new Trigger { Property = TreeViewItem.IsSelectedProperty, Value = true };
			selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("TreeViewItemSelectedBackground")));
			selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TreeViewItemSelectedForeground")));
			style.Triggers.Add(selectedTrigger);

			// This trigger is added after the plain selected trigger, so when both apply its
			// active-selection colours take precedence.
			MultiTrigger focusedSelectedTrigger = new MultiTrigger();
			focusedSelectedTrigger.Conditions.Add(new Condition(TreeViewItem.IsSelectedProperty, true));
			focusedSelectedTrigger.Conditions.Add(new Condition(UIElement.IsKeyboardFocusWithinProperty, true));
			focusedSelectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension(TreeViewColors.SelectedItemActiveBrushKey)));
			focusedSelectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension(TreeViewColors.SelectedItemActiveTextBrushKey)));
			style.Triggers.Add(focusedSelectedTrigger);

			return style;
		}

		/// <summary>
		/// Every element is null-checked and receives new brushes on each call, so the method can
		/// run again on each theme change.
		/// </summary>
		private void ApplyThemeColors() {
			bool isDark = IsDarkTheme();
			Color contentBackground = isDark ? Color.FromRgb(30, 30, 30) : Color.FromRgb(244, 246, 248);
			Color panelBackground = isDark ? Color.FromRgb(37, 37, 38) : Colors.White;
			Color headerBackground = isDark ? Color.FromRgb(45, 45, 48) : Color.FromRgb(248, 249, 251);
			Color borderBrush = isDark ? Color.FromRgb(63, 63, 70) : Color.FromRgb(229, 233, 238);
			Color textBrush = isDark ? Color.FromRgb(212, 212, 212) : Color.FromRgb(40, 47, 54);

			if (RootGrid != null) RootGrid.Background = new SolidColorBrush(contentBackground);
			if (OuterBorder != null) { OuterBorder.Background = new SolidColorBrush(panelBackground); OuterBorder.BorderBrush = new SolidColorBrush(isDark ? borderBrush : Color.FromRgb(221, 226, 232)); }
			if (LeftHeaderBorder != null) { LeftHeaderBorder.Background = new SolidColorBrush(headerBackground); LeftHeaderBorder.BorderBrush = new SolidColorBrush(borderBrush); }
			if (RightHeaderBorder != null) { RightHeaderBorder.Background = new SolidColorBrush(headerBackground); RightHeaderBorder.BorderBrush = new SolidColorBrush(borderBrush); }
			if (TitleText != null) TitleText.Foreground = new SolidColorBrush(textBrush);
			if (StatusText != null) StatusText.Foreground = new SolidColorBrush(textBrush);
			if (PanelSplitter != null) PanelSplitter.Background = new SolidColorBrush(isDark ? Color.FromRgb(30, 30, 30) : Color.FromRgb(244, 246, 248));
			if (navigationTree != null) {
				navigationTree.Background = new SolidColorBrush(isDark ? Color.FromRgb(30, 30, 30) : Colors.White);
				navigationTree.Foreground = new SolidColorBrush(isDark ? Color.FromRgb(212, 212, 212) : Color.FromRgb(35, 39, 43));
				Brush selectedBrush = new SolidColorBrush(isDark ? Color.FromRgb(30, 57, 81) : Color.FromRgb(240, 240, 240));
				Brush selectedForegroundBrush = new SolidColorBrush(isDark ? Colors.White : Color.FromRgb(35, 39, 43));
				// These keys must match the names used in CreateItemStyle, or selected items fall
				// back to the style's base colours.
				navigationTree.Resources["TreeViewItemSelectedBackground"] = selectedBrush;
				navigationTree.Resources["TreeViewItemSelectedForeground"] = selectedForegroundBrush;
				// The inactive selection keys get the same brushes, so a selection looks the same
				// whether or not the tree has focus.
				navigationTree.Resources[System.Windows.SystemColors.InactiveSelectionHighlightBrushKey] = selectedBrush;
				navigationTree.Resources[System.Windows.SystemColors.InactiveSelectionHighlightTextBrushKey] = selectedForegroundBrush;
			}
		}

		private void UpdateStatusText(ParsedDocument file) {
			if (StatusText == null) {
				return;
			}

			if (file == null) {
				StatusText.Text = "No active C source file.";
				return;
			}

			string name = Path.GetFileName(file.GetFullPath());

			// Failure is checked before the loading state, so a failed document never reports as
			// still loading.
			if (file.HasFailed) {
				StatusText.Text = name + " could not be parsed.";
				return;
			}

			if (!file.IsParsed) {
				StatusText.Text = name + " is still loading.";
				return;
			}

			// Declarations is treated as 0 when null, so a parsed file with no list reads "name -
			// 0 documented declarations".
			StatusText.Text = string.Format("{0} - {1} documented declarations", name, file.Declarations != null ? file.Declarations.Count : 0);
		}

		private void ShowStatusMessage(ParsedDocument file, string message) {
			// A non-blank message is prefixed with the file name when one is available. Without a
			// message, the text falls back to the bare file name or the no-file text.
			if (!string.IsNullOrWhiteSpace(message)) {
				string fileName = file != null ? Path.GetFileName(file.GetFullPath()) : string.Empty;
				StatusText.Text = string.IsNullOrWhiteSpace(fileName) ? message : string.Format("{0} - {1}", fileName, message);
				return;
			}

			if (file == null) {
				StatusText.Text = "No active C source file.";
				return;
			}

			StatusText.Text = Path.GetFileName(file.GetFullPath());
		}

		private void LoadPreview(string documentationHtml) {
			// A null input is replaced by a rendered error page. The unstyled HTML is kept in
			// RawPreviewHtml, and the dark style is applied only to PreviewHtml.
			RawPreviewHtml = documentationHtml ?? CodeHtmlRenderer.RenderError("View Doc (Preview)");
			PreviewHtml = ApplyDarkStyleToHtml(RawPreviewHtml);
			ApplyBrowserColors();
			SetEmulationVersion();

			try {
				string oldPreviewFilePath = tempFilePath;
				// A new GUID-based name is used on every call, so each navigation loads a distinct
				// file instead of overwriting one the browser may still hold.
				tempFilePath = Path.Combine(Path.GetTempPath(), "SELVOVEL++_Preview_" + Guid.NewGuid().ToString("N") + ".html");
				File.WriteAllText(tempFilePath, EnsureSelectedSection(PreviewHtml), Encoding.UTF8);
				// Cleared before Navigate so the loaded flag reflects only this new page.
				IsPageLoaded = false;
				browser.Navigate(tempFilePath);
				AppendLog("Preview navigate url=" + tempFilePath);
				if (!string.IsNullOrWhiteSpace(oldPreviewFilePath) && !string.Equals(oldPreviewFilePath, tempFilePath, StringComparison.OrdinalIgnoreCase)) {
					// The old file is deleted at ApplicationIdle priority, after the new
					// navigation has started. A failed delete is ignored.
					Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() => {
						try {
							File.Delete(oldPreviewFilePath);
						} catch {
						}
					}));
				}
			} catch (Exception ex) {
				// Any failure while writing or navigating is logged and not rethrown, so the
				// preview stays on its previous page.
				AppendLog("PreviewNavigate exception=" + ex.GetType().FullName + " message=" + ex.Message);
			}
		}

		private static bool IsDarkTheme() {
			try {
				System.Drawing.Color color = VSColorTheme.GetThemedColor(EnvironmentColors.ToolWindowBackgroundColorKey);
				// Weighted brightness of the tool window background. (30,30,30) gives 30, which is
				// dark. (244,246,248) gives about 245.6, which is light.
				double luminance = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);
				return luminance < 128;
			} catch {
				// If the themed colour cannot be read, the light theme is assumed.
				return false;
			}
		}

		/// <summary>
		/// Does nothing for empty HTML or a light theme. Otherwise the style block goes just before
		/// the first &lt;/head&gt;, or at the very start when there is no head end tag.
		/// </summary>
		private static string ApplyDarkStyleToHtml(string html) {
			if (string.IsNullOrEmpty(html) || !IsDarkTheme()) {
				return html;
			}

			int headEndIndex = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
			string darkStyle = "<style>body{background:#252526;color:#D4D4D4;}</style>";

			if (headEndIndex < 0) {
				return darkStyle + html;
			}

			return html.Insert(headEndIndex, darkStyle + Environment.NewLine);
		}

		/// <summary>
		/// The browser and its context menu are WinForms, so they take System.Drawing colours. Only
		/// the menu's top-level items are recoloured.
		/// </summary>
		private void ApplyBrowserColors() {
			bool isDark = IsDarkTheme();
			System.Drawing.Color windowColor = isDark ? System.Drawing.Color.FromArgb(37, 37, 38) : System.Drawing.SystemColors.Window;
			System.Drawing.Color foreColor = isDark ? System.Drawing.Color.FromArgb(212, 212, 212) : System.Drawing.SystemColors.WindowText;

			if (browser != null) {
				browser.BackColor = windowColor;
			}

			if (BrowserContextMenu != null) {
				BrowserContextMenu.BackColor = windowColor;
				BrowserContextMenu.ForeColor = foreColor;

				foreach (WinForms.ToolStripItem item in BrowserContextMenu.Items) {
					item.BackColor = windowColor;
					item.ForeColor = foreColor;
				}
			}
		}

		private void OnThemeChanged(ThemeChangedEventArgs e) {
			// Queues ApplyTheme on the control's dispatcher instead of running it inline.
			Dispatcher.BeginInvoke(new Action(ApplyTheme));
		}

		/// <summary>
		/// Inserts an empty "selvovel-selected-section" section. HTML that already contains that id
		/// is returned unchanged, so repeated calls add it only once.
		/// </summary>
		private static string EnsureSelectedSection(string html) {
			if (string.IsNullOrEmpty(html) || html.IndexOf("selvovel-selected-section", StringComparison.OrdinalIgnoreCase) >= 0) {
				return html;
			}

			// After a leading DOCTYPE the section is placed after the first newline. A DOCTYPE
			// with no newline falls through to a plain prepend.
			if (html.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)) {
				int doctypeEndIndex = html.IndexOf('\n');
				if (doctypeEndIndex >= 0) {
					return html.Substring(0, doctypeEndIndex + 1) + "<section id=\"selvovel-selected-section\"></section>" + html.Substring(doctypeEndIndex + 1);
				}
			}

			return "<section id=\"selvovel-selected-section\"></section>" + html;
		}

		/// <summary>
		/// Exact literal replacements. Other spacing or quoting of these attributes is left as is.
		/// </summary>
		private static string RenameLegacyAttributes(string html) {
			if (string.IsNullOrEmpty(html)) {
				return html;
			}

			html = html.Replace("alignment=\"0\"", "align=\"left\"");
			html = html.Replace("isDark=\"True\"", "dark=\"1\"");
			html = html.Replace("isDark='True'", "dark='1'");
			return html;
		}
	}
}
