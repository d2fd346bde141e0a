/*
 * Exports parsed source declarations from the tree as text files. Each export path first makes
 * sure the source document has been parsed, calling GetDeclarationsForFile when needed and storing
 * the result back on the ParsedDocument so the tree and later exports reuse it. The declarations
 * are then rendered by CodeHtmlRenderer, passed through NormalizeOutput and written as UTF-8. A
 * single node, a whole file, a folder of loaded documents, or one file split into one output per
 * declaration with an index can be exported. The lastDirectory field seeds the starting folder of
 * every dialog, and each outcome is reported with a message box.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using CodeText;
using Parsing;
using Explorer.Tree;
using Declarations;
using ApiDocs;

namespace FileExplorer {
	internal sealed partial class DeclarationTreeControl : UserControl
	{
		/// <summary>
		/// Exports only the annotations attached to one node, so a node without annotations returns
		/// silently with no dialog.
		/// </summary>
		private void ExportDeclarations(TreeNodeViewModel node) {
			if (node == null || node.GetAnnotations() == null || node.GetAnnotations().Count == 0) {
				return;
			}

			ParsedDocument document = node.GetDocument();

			if (document != null) {
				// Parsing happens only when the document was never parsed or has lost its
				// declarations. The state fields are set only after GetDeclarationsForFile
				// returns, so an exception leaves the document as it was; on failure this path
				// only shows the error and returns.
				if (!document.IsParsed || document.Declarations == null) {
					try {
						document.Declarations = GetDeclarationsForFile(document.GetFullPath(), out string engine);
						document.ParseEngine = engine;
						document.IsParsed = true;
						document.HasFailed = false;
						document.StatusText = string.Empty;
					}
					catch (Exception ex) {
						System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2456) + ex.Message, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
						return;
					}
				}
			}

			// Try to resolve a better default filename: use first selected declaration's name, else tree node name.
			string suggestBase = null;
			// A name suggestion is tried only for exactly one annotation; several annotations fall
			// back to the node name.
			if (node.GetAnnotations() != null && node.GetAnnotations().Count == 1)
			{
				Declaration declaration = node.GetAnnotations()[0];
				// A name is taken from the declaration text only when there is a single annotation
				// whose member kind matches one of these four values. Otherwise the node name is used.
				if (declaration.GetMemberKind() == StringTable.StringTable.Lookup(2198) || declaration.GetMemberKind() == StringTable.StringTable.Lookup(2212) ||
				    declaration.GetMemberKind() == StringTable.StringTable.Lookup(2228) || declaration.GetMemberKind() == StringTable.StringTable.Lookup(2254))
				{
					// ExtractDeclaredName may yield a blank name, in which case the next line
					// falls back to the node name.
					suggestBase = CodeTextHelper.ExtractDeclaredName(declaration.DeclarationText);
				}
			}
			// Both branches sanitize the name, so on Windows a node named "a:b" suggests "a_b"
			// followed by the table suffix.
			if (string.IsNullOrWhiteSpace(suggestBase)) suggestBase = SanitizeFileName(node.Name);
			else suggestBase = SanitizeFileName(suggestBase);

			// The starting folder is lastDirectory only when it names an existing directory.
			// Otherwise it is the document's folder, or the dialog default when there is no
			// document.
			SaveFileDialog saveDialog = new SaveFileDialog {
				Filter = StringTable.StringTable.Lookup(2316),
				FileName = suggestBase + StringTable.StringTable.Lookup(2366),
				InitialDirectory = (!string.IsNullOrWhiteSpace(lastDirectory) && Directory.Exists(lastDirectory))
					? lastDirectory
					: (document != null ? Path.GetDirectoryName(document.GetFullPath()) : null)
			};

			// ShowDialog returns a nullable bool, and comparing with true treats both cancel and
			// null as no export.
			if (saveDialog.ShowDialog(Window.GetWindow(this)) == true) {
				try {
					// A missing checkbox or an indeterminate (null) check state both mean
					// everything is rendered, not only visible items.
					bool visibleOnly = FilterCheckBox != null && FilterCheckBox.IsChecked == true;
					// The tooltip is used as the title only when it is not null; an empty tooltip
					// is passed as is.
					string content = NormalizeOutput(CodeHtmlRenderer.RenderDocument(node.GetToolTip() ?? node.Name, document, node.GetAnnotations(), visibleOnly));
					// Encoding.UTF8 writes a byte order mark at the start of the file, and an
					// existing file at the chosen path is overwritten.
					File.WriteAllText(saveDialog.FileName, content, Encoding.UTF8);
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2486) + saveDialog.FileName, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				}
				catch (Exception ex) {
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2514) + ex.Message, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
				}
			}
		}

		private void OnExportContainingFolderClicked(object sender, RoutedEventArgs e) {
			// The cached selectedNode wins; otherwise the tree's selected item is used, and it
			// becomes null if it is not a TreeNodeViewModel.
			TreeNodeViewModel node = selectedNode ?? navigationTree.SelectedItem as TreeNodeViewModel;
			if (node == null || !node.GetIsSelected() || string.IsNullOrWhiteSpace(node.FullPath)) {
				return;
			}

			// This exports the folder that contains the node's path. ExportNodeFolder, by contrast,
			// exports node.FullPath itself.
			string directory = Path.GetDirectoryName(node.FullPath);
			// For a path with no parent, such as a drive root, GetDirectoryName returns null and
			// ExportFolder returns at its blank check.
			ExportFolder(directory);
		}
		/// <summary>
		/// Exports every declaration of the document behind a file node into one output file.
		/// </summary>
		private void ExportFileNode(TreeNodeViewModel node) {
			ParsedDocument document = node != null ? node.GetSourceItem() : null;
			if (document == null || string.IsNullOrWhiteSpace(document.GetFullPath())) {
				return;
			}

			if (!document.IsParsed || document.Declarations == null) {
				try {
					document.Declarations = GetDeclarationsForFile(document.GetFullPath(), out string engine);
					document.ParseEngine = engine;
					document.IsParsed = true;
					document.HasFailed = false;
					document.StatusText = string.Empty;
					// After a successful parse the tree node gets its declaration children, so the
					// tree matches the parsed state.
					AddDeclarationNodes(node);
				}
				catch (Exception ex) {
					// A parse failure is recorded on the document so its status shows the failure
					// text before the error box appears.
					document.HasFailed = true;
					document.StatusText = StringTable.StringTable.Lookup(2544);
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2456) + ex.Message, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
			}

			// A file that parses to no declarations gets an information box and no save dialog.
			if (document.Declarations == null || document.Declarations.Count == 0) {
				System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2556), StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				return;
			}

			// The default file name is the source name without its extension plus the table
			// suffix, so "C:\src\Main.cs" suggests "Main" plus that suffix. The start folder falls
			// back to the source file's own folder.
			SaveFileDialog saveDialog = new SaveFileDialog {
				Filter = StringTable.StringTable.Lookup(2316),
				FileName = Path.GetFileNameWithoutExtension(document.GetFullPath()) + StringTable.StringTable.Lookup(2366),
				InitialDirectory = (!string.IsNullOrWhiteSpace(lastDirectory) && Directory.Exists(lastDirectory))
					? lastDirectory
					: Path.GetDirectoryName(document.GetFullPath())
			};

			if (saveDialog.ShowDialog(Window.GetWindow(this)) == true) {
				try {
					string content = NormalizeOutput(CodeHtmlRenderer.RenderDeclarations(document, false, true));
					File.WriteAllText(saveDialog.FileName, content, Encoding.UTF8);
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2590) + saveDialog.FileName, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				}
				catch (Exception ex) {
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2624) + ex.Message, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
				}
			}
		}

		/// <summary>
		/// Exports the folder named by the node's own path; a blank FullPath is rejected inside
		/// ExportFolder.
		/// </summary>
		private void ExportNodeFolder(TreeNodeViewModel node) {
			if (node == null) {
				return;
			}
			ExportFolder(node.FullPath);
		}

		private void ExportFolder(string folderPath) {
			if (string.IsNullOrWhiteSpace(folderPath)) {
				return;
			}

			// The trailing separator keeps sibling folders out of the match, so prefix "C:\src\"
			// matches "C:\src\a.cs" but not "C:\src2\a.cs".
			string prefix = folderPath;
			if (!prefix.EndsWith(Path.DirectorySeparatorChar.ToString()) && !prefix.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
				prefix += Path.DirectorySeparatorChar;
			}

			// Only documents already loaded in the documents collection are exported, matched
			// case-insensitively by path prefix. Files on disk that were never loaded are ignored.
			List<ParsedDocument> items = documents.Where(x => x != null && x.GetFullPath() != null && x.GetFullPath().StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
			if (items.Count == 0) {
				System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2658), StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				return;
			}

			// The folder picker comes from Windows Forms and is disposed by the using block; it is
			// shown without an owner window.
			using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog()) {
				dlg.ShowNewFolderButton = true;
				dlg.Description = StringTable.StringTable.Lookup(2690);
				// The picker starts at lastDirectory when it exists, else at the parent of the
				// exported folder. SelectedPath is set only for an existing directory.
				string baseFolder = !string.IsNullOrWhiteSpace(lastDirectory) && Directory.Exists(lastDirectory) ? lastDirectory : Path.GetDirectoryName(folderPath);
				if (!string.IsNullOrWhiteSpace(baseFolder) && Directory.Exists(baseFolder)) {
					dlg.SelectedPath = baseFolder;
				}

				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath)) {
					return;
				}

				// Trailing separators are trimmed so GetFileName returns the last segment
				// ("C:\src\" gives "src"). When there is no segment, output goes straight into the
				// chosen folder.
				string rootName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
				string exportRoot = string.IsNullOrEmpty(rootName) ? dlg.SelectedPath : Path.Combine(dlg.SelectedPath, rootName);
				// success counts written files, failures counts parse or write errors, and skipped
				// counts documents with no declarations.
				int success = 0;
				int failures = 0;
				int skipped = 0;
				List<string> failDetails = new List<string>();

				foreach (ParsedDocument doc in items) {
					// Each document is parsed lazily like the single-file paths. Its tree node,
					// looked up by full path in nodesByPath, gets declaration children only when
					// it exists.
					if (!doc.IsParsed || doc.Declarations == null) {
						try {
							doc.Declarations = GetDeclarationsForFile(doc.GetFullPath(), out string engine);
							doc.ParseEngine = engine;
							doc.IsParsed = true;
							doc.HasFailed = false;
							doc.StatusText = string.Empty;
							if (nodesByPath.TryGetValue(doc.GetFullPath(), out TreeNodeViewModel node)) {
								AddDeclarationNodes(node);
							}
						}
						catch (Exception ex) {
							doc.HasFailed = true;
							doc.StatusText = StringTable.StringTable.Lookup(2544);
							// A parse error is counted and the loop continues, so one bad file
							// does not stop the batch.
							failures++;
							failDetails.Add(string.Format(StringTable.StringTable.Lookup(2718), Path.GetFileName(doc.GetFullPath()), ex.Message));
							continue;
						}
					}

					// Documents without declarations are skipped, not counted as failures, and
					// produce no file.
					if (doc.Declarations == null || doc.Declarations.Count == 0) {
						skipped++;
						continue;
					}

					try {
						string relativePath = Path.ChangeExtension(doc.GetFullPath().Substring(prefix.Length), StringTable.StringTable.Lookup(2366));
						string target = Path.Combine(exportRoot, relativePath);
						string targetDir = Path.GetDirectoryName(target);
						// CreateDirectory builds every missing level of the mirrored subfolder.
						if (!Directory.Exists(targetDir)) {
							Directory.CreateDirectory(targetDir);
						}

						string content = NormalizeOutput(CodeHtmlRenderer.RenderDeclarations(doc, false, true));
						File.WriteAllText(target, content, Encoding.UTF8);
						success++;
					}
					catch (Exception ex) {
						failures++;
						failDetails.Add(string.Format(StringTable.StringTable.Lookup(2752), Path.GetFileName(doc.GetFullPath()), ex.Message));
					}
				}

				// The summary always lists the export root, the written count and the skipped
				// count; failure text is appended only when something failed.
				string msg = string.Format(StringTable.StringTable.Lookup(2786), exportRoot, success, skipped);
				if (failures > 0) {
					// At most five failure details are listed, and a further note is appended when
					// there were more than five.
					msg += string.Format(StringTable.StringTable.Lookup(2886), failures, string.Join(StringTable.StringTable.Lookup(2944), failDetails.Take(5)));
					if (failDetails.Count > 5) {
						msg += StringTable.StringTable.Lookup(2952);
					}

					// Any failure switches the summary to a warning icon; a fully successful run
					// uses the information icon.
					System.Windows.MessageBox.Show(Window.GetWindow(this), msg, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
				} else {
					System.Windows.MessageBox.Show(Window.GetWindow(this), msg, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				}
			}
		}

		/// <summary>
		/// 将单个文件中所有声明批量导出：每个声明节点一个独立文件到目标目录。
		/// </summary>
		private void ExportNodeAsFolder(TreeNodeViewModel node) {
			// Follows the same parse-and-check steps as ExportFileNode. The files themselves come
			// from the node's children, so AddDeclarationNodes must have run for the node first.
			ParsedDocument doc = node != null ? node.GetSourceItem() : null;
			if (doc == null || string.IsNullOrWhiteSpace(doc.GetFullPath())) {
				return;
			}

			if (!doc.IsParsed || doc.Declarations == null) {
				try {
					doc.Declarations = GetDeclarationsForFile(doc.GetFullPath(), out string engine);
					doc.ParseEngine = engine;
					doc.IsParsed = true;
					doc.HasFailed = false;
					doc.StatusText = string.Empty;
					AddDeclarationNodes(node);
				}
				catch (Exception ex) {
					doc.HasFailed = true;
					doc.StatusText = StringTable.StringTable.Lookup(2544);
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2456) + ex.Message, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
					return;
				}
			}

			if (doc.Declarations == null || doc.Declarations.Count == 0) {
				System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2556), StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				return;
			}

			using (System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog()) {
				dlg.ShowNewFolderButton = true;
				dlg.Description = StringTable.StringTable.Lookup(2690);
				string baseFolder = !string.IsNullOrWhiteSpace(lastDirectory) && Directory.Exists(lastDirectory)
					? lastDirectory
					: Path.GetDirectoryName(doc.GetFullPath());
				if (!string.IsNullOrWhiteSpace(baseFolder) && Directory.Exists(baseFolder)) {
					dlg.SelectedPath = baseFolder;
				}

				if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath)) {
					return;
				}

				try {
					// Any exception while writing the folder or its files is shown as an error,
					// and no success message appears.
					string exportDir = WriteNodeFolder(node, dlg.SelectedPath);
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2486) + exportDir, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
				}
				catch (Exception ex) {
					System.Windows.MessageBox.Show(Window.GetWindow(this), StringTable.StringTable.Lookup(2514) + ex.Message, StringTable.StringTable.Lookup(1422), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
				}
			}
		}

		/// <summary>
		/// Expects a non-null file node whose GetSourceItem returns a document, which both callers
		/// check first. It creates a folder named after the sanitized source name plus a table
		/// suffix, writes one file per child that has annotations, then writes an index file and
		/// returns the folder path.
		/// </summary>
		private string WriteNodeFolder(TreeNodeViewModel fileNode, string outputParent) {
			ParsedDocument doc = fileNode.GetSourceItem();
			string baseName = Path.GetFileNameWithoutExtension(doc.GetFullPath());
			string exportDir = Path.Combine(outputParent, SanitizeFileName(baseName) + StringTable.StringTable.Lookup(2970));
			// CreateDirectory does nothing if the folder exists, so repeated exports overwrite
			// files with the same names.
			Directory.CreateDirectory(exportDir);

			List<Tuple<string, string>> manifestRows = new List<Tuple<string, string>>();
			// Numbering starts at 1 and rises only for written files, so skipped children leave no
			// gaps. Three annotated children yield indexes 1, 2 and 3.
			int index = 1;
			foreach (TreeNodeViewModel declNode in fileNode.Children) {
				if (declNode == null || declNode.GetAnnotations() == null || declNode.GetAnnotations().Count == 0) continue;

				string title = declNode.GetToolTip();
				if (string.IsNullOrWhiteSpace(title)) title = declNode.Name;

				// The index goes into the name before post-increment, so the first file uses 1.
				string fileName = string.Format(StringTable.StringTable.Lookup(2984), index++, SanitizeFileName(title));
				string content = NormalizeOutput(CodeHtmlRenderer.RenderDocument(title, doc, declNode.GetAnnotations(), false));
				File.WriteAllText(Path.Combine(exportDir, fileName), content, Encoding.UTF8);
				manifestRows.Add(Tuple.Create(title, fileName));
			}

			// The index file is written even when no child produced a file, and then lists no
			// rows.
			File.WriteAllText(Path.Combine(exportDir, StringTable.StringTable.Lookup(3018)), BuildIndexDocument(Path.GetFileName(doc.GetFullPath()), manifestRows), Encoding.UTF8);

			return exportDir;
		}

		/// <summary>
		/// Null or empty text is returned unchanged. The three replacements run in a fixed order,
		/// each working on the result of the one before.
		/// </summary>
		private static string NormalizeOutput(string text) {
			if (string.IsNullOrEmpty(text)) return text;
			text = text.Replace(StringTable.StringTable.Lookup(3042), StringTable.StringTable.Lookup(3060));
			text = text.Replace(StringTable.StringTable.Lookup(7022), StringTable.StringTable.Lookup(7038));
			text = text.Replace(StringTable.StringTable.Lookup(7692), StringTable.StringTable.Lookup(7710));
			return text;
		}

		/// <summary>
		/// Builds the index text from table fragments. The source name is escaped twice into fixed
		/// positions, and each row pairs a link built from the file name with the escaped title, in
		/// manifest order.
		/// </summary>
		private static string BuildIndexDocument(string sourceName, List<Tuple<string, string>> rows) {
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(StringTable.StringTable.Lookup(15008));
			sb.AppendLine(StringTable.StringTable.Lookup(15042));
			sb.Append(StringTable.StringTable.Lookup(15144)).Append(EscapeXml(sourceName)).AppendLine(StringTable.StringTable.Lookup(15162));
			sb.AppendLine(StringTable.StringTable.Lookup(15200));
			sb.AppendLine(StringTable.StringTable.Lookup(15926));
			sb.Append(StringTable.StringTable.Lookup(15968)).Append(EscapeXml(sourceName)).AppendLine(StringTable.StringTable.Lookup(15980));
			sb.AppendLine(StringTable.StringTable.Lookup(15994));
			foreach (Tuple<string, string> row in rows) {
				// The file name has one substring replaced before EscapeLinkText, while the title
				// only goes through EscapeXml.
				sb.Append(StringTable.StringTable.Lookup(16006)).Append(EscapeLinkText(row.Item2.Replace(StringTable.StringTable.Lookup(16036), StringTable.StringTable.Lookup(1124)))).Append(StringTable.StringTable.Lookup(16042)).Append(EscapeXml(row.Item1)).AppendLine(StringTable.StringTable.Lookup(16050));
			}
			sb.AppendLine(StringTable.StringTable.Lookup(16072));
			sb.AppendLine(StringTable.StringTable.Lookup(16086));
			return sb.ToString();
		}

		/// <summary>
		/// Blank input becomes a default name from the table, and other input is trimmed. Every
		/// character in GetInvalidFileNameChars is replaced with '_', and the result is cut to 80
		/// characters before any suffix is added by callers.
		/// </summary>
		private static string SanitizeFileName(string value) {
			string safe = string.IsNullOrWhiteSpace(value) ? StringTable.StringTable.Lookup(16132) : value.Trim();
			char[] invalid = Path.GetInvalidFileNameChars();
			foreach (char ch in invalid) {
				safe = safe.Replace(ch, '_');
			}
			// Truncation happens after replacement, so the limit counts the replaced characters
			// and a suffix added later stays intact.
			if (safe.Length > 80) safe = safe.Substring(0, 80);
			return safe;
		}

		/// <summary>
		/// Null or empty input gives an empty string. The four replacements are chained, so each
		/// later one also sees text produced by the earlier ones.
		/// </summary>
		private static string EscapeXml(string value) {
			if (string.IsNullOrEmpty(value)) return string.Empty;
			return value.Replace(StringTable.StringTable.Lookup(16142), StringTable.StringTable.Lookup(16148))
				.Replace(StringTable.StringTable.Lookup(16162), StringTable.StringTable.Lookup(16168))
				.Replace(StringTable.StringTable.Lookup(16180), StringTable.StringTable.Lookup(16186))
				.Replace(StringTable.StringTable.Lookup(16198), StringTable.StringTable.Lookup(16204));
		}

		/// <summary>
		/// Applies the XML escaping first, then one further replacement that is used only for link
		/// text.
		/// </summary>
		private static string EscapeLinkText(string value) {
			return EscapeXml(value).Replace(StringTable.StringTable.Lookup(16220), StringTable.StringTable.Lookup(16226));
		}

		/// <summary>
		/// Walks up the visual tree starting with the element itself, returning the first element
		/// of type T, or null when the root is passed without a match.
		/// </summary>
		private static T FindAncestor<T>(DependencyObject element) where T : DependencyObject {
			while (element != null) {
				if (element is T match) {
					return match;
				}
				element = VisualTreeHelper.GetParent(element);
			}
			return default(T);
		}
	}
}
