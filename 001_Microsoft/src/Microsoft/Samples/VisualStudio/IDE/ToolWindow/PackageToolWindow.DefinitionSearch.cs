/*
 * Edits and searches C# source in Visual Studio through DTE automation. RemoveStatement cuts a
 * matched statement out of one line and falls back to DeleteLines, which deletes whole lines and
 * also takes one following blank line. FindCodeElement walks the FileCodeModel tree to find a
 * function by name, signature key and optional full name. FindCandidates scans raw editor text for
 * definition lines and uses brace depth to give each one a start and end line, and
 * ShowCandidatePicker lets the user choose one of them in a modal WPF window. FindLineIndex looks
 * for a statement inside a scope by comparing NormalizeSignature output on both sides. Every
 * method that touches DTE first asserts the UI thread, and most of them catch their own
 * exceptions, log through Trace, and return null, -1 or an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Diagnostics;
using EnvDTE;
using EnvDTE80;
using System.ComponentModel.Design;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
	public partial class PackageToolWindow : AsyncPackage
	{
	/// <summary>
	/// 用 DTE 删除指定行（1-based）。
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void DeleteLines(DTE dte, int lineNumber, int deleteEndLine)
	{
		// lineNumber and deleteEndLine are 1-based and inclusive. The selection runs from column 1
		// of lineNumber to column 1 of the line after deleteEndLine, so the last line's line break
		// is removed too. For example, DeleteLines(dte, 5, 5) selects from (5,1) to (6,1).
		ThreadHelper.ThrowIfNotOnUIThread();
		try
		{
			var sel = dte.ActiveDocument.Selection as TextSelection;
			// Without a TextSelection on the active document there is nothing to edit, so the
			// method returns without deleting anything.
			if (sel == null) return;

			// 策略：如果被删之后的下一行是空行，则把下一行也一起删掉，避免残留空行。
			try
			{
				// The blank-line probe has its own try block, so a failure there only means the
				// caller's original range is used.
				var doc = dte.ActiveDocument.Object("TextDocument") as TextDocument;
				if (doc != null)
				{
					int totalLines = doc.EndPoint.Line;
					if (deleteEndLine < totalLines)
					{
						var tsForNext = doc.StartPoint.CreateEditPoint();
						tsForNext.MoveToLineAndOffset(deleteEndLine + 1, 1);
						// GetLines(n, n + 1) returns the text of line n alone.
						string nextLineText = tsForNext.GetLines(deleteEndLine + 1, deleteEndLine + 2);
						if (string.IsNullOrWhiteSpace(nextLineText))
						{
							deleteEndLine++;
						}
					}
				}
			}
			catch { /* 如果检测失败，保持原范围删除 */ }

			// The first move (extend false) collapses any existing selection at the start, and the
			// second move (extend true) stretches it to the start of the line after the range.
			sel.MoveToLineAndOffset(lineNumber, 1, false);
			sel.MoveToLineAndOffset(deleteEndLine + 1, 1, true);  // 选到下一行开头
			sel.Delete(1);  // TextSelection.Delete(int Count)
		}
		catch (Exception dteEx)
		{
			// Errors are only logged, so the caller cannot tell whether anything was deleted.
			Trace.WriteLine("DeleteLineByDTE failed: " + dteEx.Message);
		}
	}

	/// <summary>
	/// 从指定行中删除 matchText；若删除后该行只剩空白，则删除整行。
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RemoveStatement(DTE dte, int lineNumber, string matchText)
	{
		// The whole line is deleted through DeleteLines when matchText is empty, when the text is
		// not found, when nothing but whitespace would remain, or when an exception occurs.
		ThreadHelper.ThrowIfNotOnUIThread();
		try
		{
			if (string.IsNullOrEmpty(matchText))
			{
				DeleteLines(dte, lineNumber, lineNumber);
				return;
			}

			var doc = dte.ActiveDocument.Object("TextDocument") as TextDocument;
			if (doc == null) return;

			// 获取原始行文本（不 Trim）
			var startEdit = doc.StartPoint.CreateEditPoint();
			startEdit.MoveToLineAndOffset(lineNumber, 1);
			// fullLine keeps its indentation, so offsets found in it map directly to editor
			// columns.
			string fullLine = startEdit.GetLines(lineNumber, lineNumber + 1);

			// 标准化匹配文本（去掉换行）
			string cleanMatch = matchText.Replace("\r\n", "").Replace("\r", " ").Replace("\n", " ");
			while (cleanMatch.Contains("  ")) cleanMatch = cleanMatch.Replace("  ", " ");
			// The match text has had CRLF removed, lone CR or LF turned into spaces, and space
			// runs collapsed. This lets a statement that spanned several lines be compared against
			// a single line.
			cleanMatch = cleanMatch.Trim();

			// 标准化行文本（去掉换行）
			string cleanLine = fullLine.Replace("\n", " ");

			// These are 0-based offsets into the line, with an exclusive end, and -1 means not
			// found.
			int matchStartInLine = -1;
			int matchEndInLine = -1;

			// 先精确匹配
			int idx = cleanLine.IndexOf(cleanMatch);
			if (idx >= 0)
			{
				matchStartInLine = idx;
				matchEndInLine = idx + cleanMatch.Length;
			}
			else
			{
				// 去掉末尾分号后再匹配
				string varPart = cleanMatch.TrimEnd(';');
				// Fallback: if "int x = 1;" is not found but "int x = 1" is found at index 4, the
				// end becomes 4 + 9 = 13. The first ';' at or after 13 then pushes the end to just
				// past that semicolon.
				idx = cleanLine.IndexOf(varPart);
				if (idx >= 0)
				{
					matchStartInLine = idx;
					matchEndInLine = idx + varPart.Length;
					// 包含末尾的分号
					int semiIdx = cleanLine.IndexOf(';', matchEndInLine);
					if (semiIdx >= 0)
					{
						matchEndInLine = semiIdx + 1;
					}
				}
			}

			// Only a non-empty range counts as a match.
			if (matchStartInLine >= 0 && matchEndInLine > matchStartInLine)
			{
				// 计算删除范围：优先删除整行，避免残留空行
				var sel = dte.ActiveDocument.Selection as TextSelection;
				if (sel != null)
				{
					// 获取行的前置和后置内容
					string beforeMatch = fullLine.Substring(0, matchStartInLine).Trim();
					string afterMatch = matchEndInLine < fullLine.Length
						? fullLine.Substring(matchEndInLine).Trim() : "";

					// 如果删除后只剩下空白（前后都是空的），删除整行
					if (string.IsNullOrEmpty(beforeMatch) && string.IsNullOrEmpty(afterMatch))
					{
						DeleteLines(dte, lineNumber, lineNumber);
					}
					else
					{
						// 仅删除匹配的文本
						sel.MoveToLineAndOffset(lineNumber, matchStartInLine + 1, false);
						sel.MoveToLineAndOffset(lineNumber, matchEndInLine + 1, true);
						sel.Delete(1);
						Trace.WriteLine(string.Format("ReplaceStringByDTE line {0}: precisely removed [{1},{2}]", lineNumber, matchStartInLine+1, matchEndInLine+1));
					}
				}
			}
			else
			{
				// If the text is not found, the whole line is still removed.
				Trace.WriteLine("ReplaceStringByDTE: could not find target text in line, deleting entire line");
				DeleteLines(dte, lineNumber, lineNumber);
			}
		}
		catch (Exception e)
		{
			// Any exception also ends in deleting the whole line.
			Trace.WriteLine("ReplaceStringByDTE error: " + e.Message);
			DeleteLines(dte, lineNumber, lineNumber);
		}
	}

	/// <summary>
	/// 在 FileCodeModel 的 CodeElements 列表中递归查找指定方法
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private CodeElement FindCodeElement(FileCodeModel fcm, string methodName, string sigKey, int ignoreLine, string expectedFullName = null)
	{
		// Any exception from reading fcm.CodeElements, including a null fcm, is caught and gives
		// null instead of propagating.
		ThreadHelper.ThrowIfNotOnUIThread();
		try
		{
			return FindCodeElementRecursive(fcm.CodeElements, methodName, sigKey, ignoreLine, expectedFullName);
		}
		catch { return null; }
	}

	/// <summary>
	/// 在 CodeElements 列表中递归查找指定方法
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private CodeElement FindCodeElementRecursive(CodeElements elements, string methodName, string sigKey, int ignoreLine, string expectedFullName = null)
	{
		// Depth-first walk: functions are tested directly, classes and structs are entered through
		// Children, and namespaces through Members. The first match in element order is returned.
		ThreadHelper.ThrowIfNotOnUIThread();
		if (elements == null) return null;
		Trace.WriteLine(string.Format("FindMethodByName: scanning {0} elements, target='{1}', sigKey='{2}'", elements.Count, methodName, sigKey));
		foreach (CodeElement element in elements)
		{
			try
			{
				Trace.WriteLine(string.Format("  Element: name={0} kind={1} fullName={2}", element.Name, element.Kind, element.FullName));
				if (element.Kind == vsCMElement.vsCMElementFunction)
				{
					// A match needs all of the following: ordinal name equality; the same FullName
					// when expectedFullName is given; a start line other than ignoreLine; a
					// signature equal to sigKey; and element text that passes the parenthesis
					// checks below.
					if (string.Equals(element.Name, methodName, StringComparison.Ordinal))
					{
						// FullName 与期望不符时跳过
						if (!string.IsNullOrEmpty(expectedFullName) && !string.Equals(element.FullName, expectedFullName, StringComparison.Ordinal))
						{
							Trace.WriteLine("  SKIP moved method: actual fullName=" + element.FullName + " expected=" + expectedFullName + global::StringTable.StringTable.Lookup(117698));
							continue;
						}

						// The start line includes attributes, so ignoreLine must point at the
						// first attribute line of an attributed method for it to be skipped.
						int methodLine = element.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
						if (methodLine != ignoreLine)
						{
							if (GetMethodSignature(element) == sigKey)
							{
								// 使用编辑器文本交叉验证
								var start = element.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
								var end = element.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
								string elementText = start.CreateEditPoint().GetText(end);
								if (elementText.Contains("(") &&!elementText.Contains("!(") && !elementText.Contains("//[("))
								{
									Trace.WriteLine(string.Format("FindMethodByName: Found '{0}' at line {1} (actual name confirmed)", methodName, methodLine));
									return element;
								}
							}
						}
					}
				}
				else if (element.Kind == vsCMElement.vsCMElementClass || element.Kind == vsCMElement.vsCMElementStruct)
				{
					CodeElements children = null;
					// If reading Children throws, the element is treated as having no children.
					try { children = element.Children; } catch { }
					if (children != null)
					{
						CodeElement found = FindCodeElementRecursive(children, methodName, sigKey, ignoreLine, expectedFullName);
						if (found != null) return found;
					}
				}
				else if (element.Kind == vsCMElement.vsCMElementNamespace)
				{
					var ns = element as CodeNamespace;
					if (ns != null)
					{
						CodeElement found = FindCodeElementRecursive(ns.Members, methodName, sigKey, ignoreLine, expectedFullName);
						if (found != null) return found;
					}
				}
			}
			catch { }
		}
		return null;
	}

	/// <summary>
	/// 直接在编辑器文本中搜索目标方法定义（不用 FileCodeModel），
	/// 返回每个候选定义的起始行和方法体结束行。
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private List<IDefinitionLocation> FindCandidates(DTE dte, string filePath, string methodName, string signature, int ignoreLine)
	{
		ThreadHelper.ThrowIfNotOnUIThread();
		var results = new List<IDefinitionLocation>();
		try
		{
			// 找到目标文件对应的文档，未打开时先打开
			EnvDTE.Document sourceDoc = null;
			// File paths are compared without regard to case. If the file is not open, it is
			// opened in code view and the document list is scanned again.
			foreach (EnvDTE.Document doc in dte.Documents)
			{
				if (string.Equals(doc.FullName, filePath, StringComparison.OrdinalIgnoreCase))
				{ sourceDoc = doc; break; }
			}
			if (sourceDoc == null)
			{
				dte.ItemOperations.OpenFile(filePath, EnvDTE.Constants.vsViewKindCode);
				foreach (EnvDTE.Document doc in dte.Documents)
				{
					if (string.Equals(doc.FullName, filePath, StringComparison.OrdinalIgnoreCase))
					{ sourceDoc = doc; break; }
				}
			}
			if (sourceDoc == null) return results;

			var textDoc = sourceDoc.Object("TextDocument") as EnvDTE.TextDocument;
			if (textDoc == null) return results;

			// A line becomes a candidate only if it contains methodName wrapped in these two table
			// strings.
			string pattern = global::StringTable.StringTable.Lookup(308) + methodName + global::StringTable.StringTable.Lookup(44522);

			// 提取签名中的参数列表
			string expectedParams = "";
			// The parameter text is taken between the first '(' and the last ')'. For example,
			// "Foo(int a, string b)" gives "int a, string b". Without parentheses it stays "".
			int sigOpen = signature.IndexOf('(');
			int sigClose = signature.LastIndexOf(')');
			if (sigOpen >= 0 && sigClose > sigOpen)
			{
				expectedParams = signature.Substring(sigOpen + 1, sigClose - sigOpen - 1).Trim();
			}
			string normalizedParams = NormalizeParameters(expectedParams);

			int totalLines = textDoc.EndPoint.Line;
			var editPoint = textDoc.StartPoint.CreateEditPoint();

			Trace.WriteLine(string.Format("SearchMethodByText: file={0}, pattern='{1}', params='{2}', ignoreLine={3}", filePath, pattern, normalizedParams, ignoreLine));

			for (int i = 1; i <= totalLines; i++)
			{
				editPoint.MoveToLineAndOffset(i, 1);
				string lineText = editPoint.GetLines(i, i + 1).Trim();

				if (!lineText.Contains(pattern)) continue;
				// The calling line is excluded, but only after the cheaper pattern check has
				// passed.
				if (i == ignoreLine) continue;  // 排除当前调用行

				// 参数列表必须一致
				int lineOpen = lineText.IndexOf('(');
				int lineClose = lineText.LastIndexOf(')');
				if (lineOpen >= 0 && lineClose > lineOpen)
				{
					string lineParams = lineText.Substring(lineOpen + 1, lineClose - lineOpen - 1).Trim();
					if (NormalizeParameters(lineParams) != normalizedParams) continue;
				}
				else if (!string.IsNullOrEmpty(expectedParams))
				{
					continue;
				}

				// 在随后几行内寻找方法体的起始行；遇到结束符则停止
				bool hasBody = false;
				int bodyStartLine = -1;
				// The body's "{" is looked for on the definition line and up to five lines after
				// it, without going past the end of the document. The search stops early at a line
				// ending in the table string, and no brace means no candidate.
				for (int j = i; j <= Math.Min(i + 5, totalLines); j++)
				{
					editPoint.MoveToLineAndOffset(j, 1);
					string bodyLine = editPoint.GetLines(j, j + 1);
					if (bodyLine.Contains("{"))
					{
						hasBody = true;
						bodyStartLine = j;
						break;
					}
					if (bodyLine.Trim().EndsWith(global::StringTable.StringTable.Lookup(42796)))
					{
						break;
					}
				}
				if (!hasBody) continue;

				// 按花括号深度找到方法体结束行
				int depth = 0;
				int bodyEndLine = -1;
				for (int k = bodyStartLine; k <= totalLines; k++)
				{
					editPoint.MoveToLineAndOffset(k, 1);
					string scanLine = editPoint.GetLines(k, k + 1);
					for (int ci = 0; ci < scanLine.Length; ci++)
					{
						char ch = scanLine[ci];
						if (ch == '{') depth++;
						else if (ch == '}') depth--;
					}
					if (depth == 0)
					{
						bodyEndLine = k;
						break;
					}
				}

				// bodyEndLine stays -1 when the braces never balance before the document ends, and
				// such a definition is dropped.
				if (bodyEndLine > 0)
				{
					// 找到了候选方法定义，记录下来
					var location = new IDefinitionLocation();
					// The label is the matched line cut to 80 characters plus "...", which the
					// picker reads back.
					location.FilePath = filePath;
					location.StartLine = i;
					location.EndLine = bodyEndLine;
					location.SetLabel(lineText.Length > 80 ? lineText.Substring(0, 80) + "..." : lineText);
					results.Add(location);
					Trace.WriteLine(string.Format("SearchMethodByText: Candidate '{0}' at lines {1}-{2}", lineText.Substring(0, Math.Min(60, lineText.Length)), i, bodyEndLine));
				}
			}
		}
		catch (Exception ex)
		{
			// Candidates collected before an error are still returned.
			Trace.WriteLine("SearchMethodByText error: " + ex.Message);
		}
		return results;
	}

	/// <summary>
	/// 从候选方法定义列表中让用户选择一条。
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private IDefinitionLocation ShowCandidatePicker(List<IDefinitionLocation> candidates)
	{
		// Returns the candidate selected when OK is pressed. It returns null on Cancel, on closing
		// the window, when nothing is selected, or when the DTE service is missing.
		ThreadHelper.ThrowIfNotOnUIThread();
		var selectedCandidate = (IDefinitionLocation)null;
		var dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
		if (dte == null) return null;

		var pickerWindow = new System.Windows.Window
		{
			Title = "BeginInvokeOnMainThread - Method References",
			Width = 650,
			Height = 320,
			WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
			ResizeMode = System.Windows.ResizeMode.CanResize,
			Topmost = true
		};

		var dockPanel = new System.Windows.Controls.DockPanel
		{
			Margin = new System.Windows.Thickness(10)
		};

		var headerText = new System.Windows.Controls.TextBlock
		{
			Text = candidates.Count > 0 ? string.Format("Found {0} candidate(s)", candidates.Count) : "No candidates",
			Margin = new System.Windows.Thickness(0, 0, 0, 8),
			FontSize = 13
		};
		System.Windows.Controls.DockPanel.SetDock(headerText, System.Windows.Controls.Dock.Top);
		dockPanel.Children.Add(headerText);

		var buttonPanel = new System.Windows.Controls.StackPanel
		{
			Orientation = System.Windows.Controls.Orientation.Horizontal,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
			Margin = new System.Windows.Thickness(0, 8, 0, 0)
		};
		System.Windows.Controls.DockPanel.SetDock(buttonPanel, System.Windows.Controls.Dock.Bottom);

		// Go To and OK are disabled when there are no candidates. Cancel has IsCancel set, so
		// Escape closes the window.
		var gotobtn = new System.Windows.Controls.Button
		{
			Content = "Go To",
			Width = 70,
			Height = 28,
			Margin = new System.Windows.Thickness(0, 0, 8, 0),
			IsEnabled = candidates.Count > 0
		};

		var okbtn = new System.Windows.Controls.Button
		{
			Content = "OK",
			Width = 90,
			Height = 28,
			Margin = new System.Windows.Thickness(0, 0, 8, 0),
			IsDefault = candidates.Count > 0,
			IsEnabled = candidates.Count > 0
		};

		var cancelbtn = new System.Windows.Controls.Button
		{
			Content = "Cancel",
			Width = 70,
			Height = 28,
			IsCancel = true
		};

		var listbox = new System.Windows.Controls.ListBox
		{
			Margin = new System.Windows.Thickness(0),
			FontFamily = new System.Windows.Media.FontFamily("Consolas"),
			FontSize = 12.5
		};

		// List rows are added in the same order as candidates, so SelectedIndex indexes candidates
		// directly. Sorting or filtering the list would break that.
		foreach (var item in candidates)
		{
			string fileName = System.IO.Path.GetFileName(item.FilePath);
			listbox.Items.Add(string.Format("{0}  [{1}]  -  {2}", item.GetLabel(), fileName, item.StartLine));
		}
		if (listbox.Items.Count > 0)
		{
			listbox.SelectedIndex = 0;
		}

		// GoToAction（供 GoTo 按钮和双击共用）
		System.Action goToAction = null;
		goToAction = delegate()
		{
			int sel = listbox.SelectedIndex;
			if (sel < 0) return;
			var candidate = candidates[sel];
			// Only the file is opened, in text view. StartLine is not used here, and the dialog
			// stays open.
			dte.ItemOperations.OpenFile(candidate.FilePath, EnvDTE.Constants.vsViewKindTextView);
		};

		listbox.MouseDoubleClick += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { goToAction(); };
		gotobtn.Click += delegate(object s, System.Windows.RoutedEventArgs e) { goToAction(); };

		okbtn.Click += delegate(object s, System.Windows.RoutedEventArgs e)
		{
			int sel = listbox.SelectedIndex;
			if (sel >= 0)
			{
				// selectedCandidate is captured by the closure and read after ShowDialog returns.
				selectedCandidate = candidates[sel];
			}
			pickerWindow.Close();
		};

		cancelbtn.Click += delegate(object s, System.Windows.RoutedEventArgs e) { pickerWindow.Close(); };

		buttonPanel.Children.Add(gotobtn);
		buttonPanel.Children.Add(okbtn);
		buttonPanel.Children.Add(cancelbtn);
		// The header (docked Top) and the buttons (docked Bottom) are added before the listbox, so
		// the listbox, as the last child, fills the remaining space.
		dockPanel.Children.Add(buttonPanel);
		dockPanel.Children.Add(listbox);
		pickerWindow.Content = dockPanel;

		// ShowDialog blocks until the window closes.
		pickerWindow.ShowDialog();
		return selectedCandidate;
	}

	/// <summary>
	/// 在指定作用域（无法解析时为整个活动文档）中查找与给定语句签名一致的行，
	/// 跳过 ignoreLine 及其后 10 行。未找到时返回 -1。
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private int FindLineIndex(DTE dte, FileCodeModel fileModel, string qualifiedName, string statement, int ignoreLine)
	{
		// Returns -1 right away when qualifiedName holds no usable separator. The whole-document
		// search happens only when a scope name exists but ResolveCodeElement cannot find it.
		ThreadHelper.ThrowIfNotOnUIThread();
		try
		{
			// 从限定名中提取作用域名
			string scopeName = null;
			if (!string.IsNullOrEmpty(qualifiedName) && qualifiedName.Contains(global::StringTable.StringTable.Lookup(308)))
			{
				int sepIdx = qualifiedName.LastIndexOf(global::StringTable.StringTable.Lookup(308));
				// The scope is everything before the last separator. A separator at index 0 leaves
				// no scope, so the method returns -1.
				if (sepIdx > 0)
				{
					scopeName = qualifiedName.Substring(0, sepIdx);
				}
			}
			if (string.IsNullOrEmpty(scopeName)) return -1;

			Trace.WriteLine("TextSearch: scope=" + scopeName);

			CodeElement scopeElement = ResolveCodeElement(fileModel.CodeElements, scopeName);
			int startLine = 1;
			int endLine = 0;

			var textDoc = dte.ActiveDocument.Object("TextDocument") as EnvDTE.TextDocument;
			if (textDoc == null) return -1;

			if (scopeElement != null)
			{
				startLine = scopeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
				endLine = scopeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
				Trace.WriteLine(string.Format("TextSearch: scope {0} spans lines {1}-{2}", scopeName, startLine, endLine));
			}
			else
			{
				endLine = textDoc.EndPoint.Line;
				Trace.WriteLine(string.Format("TextSearch: scope {0} not found, searching whole document up to line {1}", scopeName, endLine));
			}

			Trace.WriteLine("TextSearch: statement=" + statement);

			// 标准化语句文本（去掉换行和多余空格）
			string cleanStatement = statement.Replace("\r\n", "").Replace("\r", " ").Replace("\n", " ");
			while (cleanStatement.Contains("  ")) cleanStatement = cleanStatement.Replace("  ", " ");
			cleanStatement = cleanStatement.Trim();

			// 取左括号前的最后一个词作为名称
			int parenIdx = cleanStatement.IndexOf('(');
			// The name is the last space-separated word before the first '('. For "private void
			// Run(int x);" that is "Run". With no '(' at all, the last word of the whole statement
			// is used.
			string[] words = (parenIdx > 0 ? cleanStatement.Substring(0, parenIdx).Trim() : cleanStatement).Split(new[] { ' ' });
			string name = words[words.Length - 1];
			Trace.WriteLine("TextSearch: name=" + name);

			string expectedSignature = NormalizeSignature(cleanStatement);
			Trace.WriteLine("TextSearch: signature=" + expectedSignature);

			for (int line = startLine; line <= endLine; line++)
			{
				// ignoreLine and the ten lines after it (eleven lines in all) are skipped. An
				// ignoreLine of 0 or less disables the skip.
				if (ignoreLine > 0 && line >= ignoreLine && line <= ignoreLine + 10) continue;

				var editPoint = textDoc.StartPoint.CreateEditPoint();
				editPoint.MoveToLineAndOffset(line, 1);
				string lineText = editPoint.GetLines(line, line + 1).Replace("\n", " ").Trim();

				// A line qualifies only if it contains the name and three table strings and has no
				// '(' at all. Only then are the signatures compared.
				if (lineText.Contains(name)
					&& lineText.Contains(global::StringTable.StringTable.Lookup(42796))
					&& !lineText.Contains("(")
					&& lineText.Contains(global::StringTable.StringTable.Lookup(44522))
					&& lineText.Contains(global::StringTable.StringTable.Lookup(2302)))
				{
					string lineSignature = NormalizeSignature(lineText);
					Trace.WriteLine(string.Format("TextSearch: line {0} signature={1}", line, lineSignature));
					// Either equality or containment is accepted, and the first qualifying line in
					// the scope wins.
					if (lineSignature == expectedSignature || lineSignature.Contains(expectedSignature))
					{
						Trace.WriteLine(string.Format("TextSearch: matched at line {0}", line));
						return line;
					}
				}
			}

			return -1;
		}
		catch (Exception ex)
		{
			Trace.WriteLine("TextSearch error: " + ex.Message);
			return -1;
		}
	}

	/// <summary>
	/// 标准化签名文本，便于比较。
	/// </summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	private string NormalizeSignature(string text)
	{
		// Null or empty input gives "".
		if (string.IsNullOrEmpty(text)) return "";

		string result = text;
		// The text is cut at the first occurrence of each of two table strings in turn. Then all
		// occurrences of a third are removed, space runs are collapsed, and a fixed set of
		// replacements is applied.
		int cutIdx = result.IndexOf(global::StringTable.StringTable.Lookup(42802));
		if (cutIdx >= 0)
		{
			result = result.Substring(0, cutIdx);
		}
		cutIdx = result.IndexOf(global::StringTable.StringTable.Lookup(42810));
		if (cutIdx >= 0)
		{
			result = result.Substring(0, cutIdx);
		}
		result = result.Replace(global::StringTable.StringTable.Lookup(42796), "").Trim();
		while (result.Contains("  ")) result = result.Replace("  ", " ");
		result = result.Replace(global::StringTable.StringTable.Lookup(101372), global::StringTable.StringTable.Lookup(53134)).Replace(global::StringTable.StringTable.Lookup(118818), global::StringTable.StringTable.Lookup(118818));
		result = result.Replace(global::StringTable.StringTable.Lookup(101364), global::StringTable.StringTable.Lookup(16142)).Replace(global::StringTable.StringTable.Lookup(118826), global::StringTable.StringTable.Lookup(118826));
		return result.Trim();
	}
	}
}
