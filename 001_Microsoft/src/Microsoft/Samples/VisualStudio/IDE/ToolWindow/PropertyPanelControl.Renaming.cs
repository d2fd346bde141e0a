/*
 * Implements the property panel's color picking, its row lookups and updates, and the renaming of
 * windows and controls across project sources. A message carrying a color request opens the native
 * color dialog and writes the chosen value into the matching property row. Row lookups match rows
 * by trimmed title. A window rename runs in this order: CollectFilesToRename computes every
 * rewritten text, SearchDialog asks for confirmation, WriteZipArchive backs up the untouched
 * files, ApplyFileChanges writes the new texts, the designer side is told, and files moved to a
 * new name are deleted. DetectEncoding and EncodeWithPreamble keep each file's encoding and byte
 * order mark, and RewriteSourceNames does the whole-word replacement.
 */
using App.Catalog;
using App.Records;
using App.Search;
using App.Views;
using Designer;
using DesignerRegistry;
using DesignerWindows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PropertyPanelControl : UserControl
    {
        #region Color Picker Helper

        /// <summary>
        /// Handles a message of at least three '|'-separated parts: a type, a property row name and
        /// an initial color number. Parts beyond the third are ignored, and any exception is
        /// swallowed, so a bad message changes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleIncomingMessage(string message)
        {
            try
            {
                // For example "T|Width|255" gives colorType "T", textBoxName "Width" and
                // initialColorText "255".
                var parts = message.Split('|');
                if (parts.Length < 3)
                    return;

                string colorType = parts[0];
                string textBoxName = parts[1];
                string initialColorText = parts[2];

                // Any message whose first part differs from this table string is ignored before
                // the dialog opens.
                if (colorType != StringTable.StringTable.Lookup(136644))
                    return;

                // A missing or unparsable number stays 0. The parsed number goes into rgbResult as
                // the starting value, and rgbResult is read back after the dialog as the chosen
                // value.
                int initialColor = 0;
                if (!string.IsNullOrEmpty(initialColorText))
                    int.TryParse(initialColorText, out initialColor);

                var cc = new ColorChooserData();
                // lStructSize must hold the struct's marshaled size for the native ChooseColor call.
                cc.lStructSize = Marshal.SizeOf(typeof(ColorChooserData));
                cc.hwndOwner = Process.GetCurrentProcess().MainWindowHandle;
                cc.rgbResult = initialColor;
                // With CC_RGBINIT the dialog opens on rgbResult, so the parsed initial color is
                // preselected.
                cc.Flags = 0x00000003; // CC_RGBINIT | CC_FULLOPEN

                // customColors is pinned because native code reads and writes it through the raw
                // address in lpCustColors. It is freed in the finally block so it never stays
                // pinned after an exception.
                GCHandle customColorsHandle = GCHandle.Alloc(customColors, GCHandleType.Pinned);
                cc.lpCustColors = customColorsHandle.AddrOfPinnedObject();
                try
                {
                    // ChooseColor returns false when the user cancels, and then neither the row
                    // nor the property is touched.
                    if (ChooseColor(ref cc))
                    {
                        // The color is written back as decimal text, the same form that
                        // initialColorText is parsed from, so the value round-trips through the
                        // row.
                        string colorText = cc.rgbResult.ToString();
                        InvokeSetTableText(textBoxName, colorText);
                        SetPropertyValue(textBoxName, colorText);
                    }
                }
                finally
                {
                    customColorsHandle.Free();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Does a linear search for the first row whose trimmed title equals propertyName exactly,
        /// and sets only that row. Nothing happens before initialization or when no row matches.
        /// Unlike UpdatePropertyValue, this does not marshal to the UI thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InvokeSetTableText(string propertyName, string textValue)
        {
            try
            {
                if (!isInitialized)
                    return;

                for (var i = 0; i < propertyRows.Count; i++)
                {
                    var item = propertyRows[i];
                    if (item.GetTrimmedTitle() == propertyName)
                    {
                        item.SetValueText(textValue);
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the name and value of the selected row. The result is (null, null) before
        /// initialization, when currentIndex is outside the rows (for example -1), or on any
        /// exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public (string name, string value) InvokeGetTableCurVal()
        {
            try
            {
                if (!isInitialized || currentIndex < 0 || currentIndex >= propertyRows.Count)
                    return (null, null);

                var item = propertyRows[currentIndex];
                return (item.GetTrimmedTitle(), item.GetValueText());
            }
            catch (Exception)
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Returns the value text of the first row whose trimmed title matches exactly, or null
        /// when none matches, before initialization, or on an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string InvokeGetTableVal(string propertyName)
        {
            try
            {
                if (!isInitialized)
                    return null;

                foreach (var item in propertyRows)
                {
                    if (item.GetTrimmedTitle() == propertyName)
                    {
                        return item.GetValueText();
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same search as InvokeGetTableVal, but returns the row's type name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string InvokeGetTableType(string propertyName)
        {
            try
            {
                if (!isInitialized)
                    return null;

                foreach (var item in propertyRows)
                {
                    if (item.GetTrimmedTitle() == propertyName)
                    {
                        return item.GetTypeName();
                    }
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string CurrentObjectName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return currentObjectName; }
        }

        /// <summary>
        /// Returns null for an empty current name or one with no entry in objectInfos; otherwise
        /// the stored info.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ObjectInfo GetCurrentObjectInfo()
        {
            if (string.IsNullOrEmpty(currentObjectName))
                return null;

            if (!objectInfos.ContainsKey(currentObjectName))
                return null;

            return objectInfos[currentObjectName];
        }

        /// <summary>
        /// Commits in a fixed order: the panel-wide commitHandler first, then the selected row's
        /// own commit action, and finally the keyboard focus is cleared so no editor keeps focus
        /// afterwards. Before initialization it does nothing, and exceptions are swallowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CommitPendingEdits()
        {
            try
            {
                if (!isInitialized)
                    return;

                commitHandler?.Invoke();

                if (currentIndex >= 0 && currentIndex < propertyRows.Count)
                {
                    var currentItem = propertyRows[currentIndex];
                    currentItem.GetCommit()?.Invoke();
                }

                var focusedElement = System.Windows.Input.Keyboard.FocusedElement;
                if (focusedElement != null)
                {
                    System.Windows.Input.Keyboard.ClearFocus();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// When called off the UI thread it re-runs itself through Dispatcher.Invoke, which blocks
        /// the caller until the row is updated. A name with no row is ignored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRowEnabled(string propName, bool enabled)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetRowEnabled(propName, enabled));
                return;
            }
            var item = propertyRows.Find(i => i.GetTrimmedTitle() == propName);
            item?.SetActiveState(enabled);
        }

        /// <summary>
        /// Off the UI thread it queues itself with BeginInvoke and returns at once, so the row may
        /// not be updated yet when the call returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePropertyValue(string propertyName, string value)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => UpdatePropertyValue(propertyName, value)));
                return;
            }

            try
            {
                var itemToUpdate = propertyRows.Find(item => item.GetTrimmedTitle() == propertyName);
                if (itemToUpdate != null)
                {
                    itemToUpdate.SetValueText(value);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renames a window across the startup project. It returns true when there is nothing to do
        /// or the rename ran, and false when it stops at a warning, the dialog is declined, the
        /// backup is abandoned or an exception occurs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool RenameWindow(string oldName, string newName)
        {
            try
            {
                // A blank name counts as nothing to do and reports success, unlike RenameControl,
                // which returns false here.
                if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
                    return true;

                // The comparison is exact, so a change of case alone still goes ahead.
                if (oldName == newName)
                    return true;

                var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (dte == null)
                {
                    MessageBox.Show(StringTable.StringTable.Lookup(136732), StringTable.StringTable.Lookup(136754), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                var activeProject = FindStartupProject(dte);
                if (activeProject == null)
                {
                    MessageBox.Show(StringTable.StringTable.Lookup(127226), StringTable.StringTable.Lookup(136754), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // An exception from FullName or GetDirectoryName leaves projectPath null, which
                // falls into the warning below.
                string projectPath = null;
                try { projectPath = Path.GetDirectoryName(activeProject.FullName); } catch { }
                if (string.IsNullOrEmpty(projectPath) || !Directory.Exists(projectPath))
                {
                    MessageBox.Show(StringTable.StringTable.Lookup(136768), StringTable.StringTable.Lookup(136754), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // Both module names are the same table prefix joined to the window name, so the
                // old and new names differ only in the window part.
                string oldDllName = StringTable.StringTable.Lookup(294) + oldName;
                string newDllName = StringTable.StringTable.Lookup(294) + newName;

                // 一次扫描：找出含老符号的源文件
                var affectedFiles = CollectFilesToRename(projectPath, oldName, newName, oldDllName, newDllName);
                // With no affected files, nothing is backed up, no dialog is shown and the call
                // reports success.
                if (affectedFiles.Count == 0)
                    return true;

                var backupDir = Path.Combine(projectPath, StringTable.StringTable.Lookup(109760), StringTable.StringTable.Lookup(294));
                var defaultBackupName = oldName + StringTable.StringTable.Lookup(136794);

                // 弹强制结果窗口（阻塞）
                var resultWindow = new SearchDialog(
                    oldName, newName,
                    oldDllName, newDllName,
                    projectPath, affectedFiles,
                    backupDir,
                    defaultBackupName);
                // The dialog is owned by the foreground window; if setting the owner fails, the
                // dialog is still shown without one.
                try
                {
                    var helper = new WindowInteropHelper(resultWindow);
                    helper.Owner = GetForegroundWindow();
                }
                catch { }

                var resultChoice = resultWindow.ShowDialog();
                // The dialog must both close with true and report acceptance; otherwise no file
                // has been touched yet and the call returns false.
                if (resultChoice != true || !resultWindow.IsAccepted())
                    return false;

                // Invalid file-name characters are stripped and the result trimmed, so " my:backup
                // " becomes "mybackup". An empty result falls back to the default name, and the
                // suffix is added only when it is not already there, ignoring case.
                var backupFileName = SanitizeFileName(resultWindow.GetEnteredText());
                if (string.IsNullOrWhiteSpace(backupFileName))
                    backupFileName = defaultBackupName;
                if (!backupFileName.EndsWith(StringTable.StringTable.Lookup(136814), StringComparison.OrdinalIgnoreCase))
                    backupFileName += StringTable.StringTable.Lookup(136814);
                // A failure to create the folder is ignored here; WriteZipArchive then fails and
                // leads to the prompt below.
                try { Directory.CreateDirectory(backupDir); } catch { }
                var backupFilePath = Path.Combine(backupDir, backupFileName);

                try
                {
                    WriteZipArchive(backupFilePath, projectPath, affectedFiles);
                }
                catch (Exception ex)
                {
                    // OK continues the rename without a backup, and any other choice stops before
                    // any source file is changed.
                    var retryChoice = MessageBox.Show(
                        StringTable.StringTable.Lookup(136826) + ex.Message + StringTable.StringTable.Lookup(136846),
                        StringTable.StringTable.Lookup(136888),
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Warning);
                    if (retryChoice != MessageBoxResult.OK)
                        return false;
                }

                var outcomeLines = new List<string>();
                // Writes each file's new text under its target name; files that move to a new name
                // still exist at their old path afterwards.
                ApplyFileChanges(dte, affectedFiles, outcomeLines);

                // Each designer-side update has its own try, so one failing does not stop the
                // rest; they run after the files are written.
                try { WindowDesignerManager.Instance.RenameWindowInMaps(oldName, newName); } catch (Exception) { }
                try { DesignerToolWindow.RenameWindow(oldName, newName); } catch (Exception) { }
                try { PersistedWindowWPFControl.RenameLastActivatedWindow(oldName, newName); } catch (Exception) { }
                try { RenameObject(oldName, newName); } catch (Exception) { }
                try { PersistedWindowWPFControl.SendWindowRenamedAsync(oldName, newName); } catch (Exception) { }

                // Old copies are deleted only when the target differs by more than case. A target
                // that differs only in case names the same file on Windows, and deleting it would
                // remove the file just written. The read-only attribute is cleared first so Delete
                // can succeed.
                foreach (var file in affectedFiles)
                {
                    if (!string.Equals(file.SourceName, file.TargetName, StringComparison.OrdinalIgnoreCase))
                    {
                        try { if (File.Exists(file.SourceName)) { try { File.SetAttributes(file.SourceName, FileAttributes.Normal); } catch { } File.Delete(file.SourceName); } }
                        catch (Exception ex) { outcomeLines.Add(StringTable.StringTable.Lookup(136900) + Path.GetFileName(file.SourceName) + StringTable.StringTable.Lookup(136914) + ex.Message); }
                    }
                }

                var summary = new StringBuilder();
                summary.AppendLine(StringTable.StringTable.Lookup(136928) + oldName + StringTable.StringTable.Lookup(126296) + newName);
                summary.AppendLine(StringTable.StringTable.Lookup(136944) + backupFilePath);
                summary.AppendLine(string.Format(StringTable.StringTable.Lookup(136956), affectedFiles.Count));
                var totalOccurrences = affectedFiles.Sum(a => a.Occurrences);
                summary.AppendLine(string.Format(StringTable.StringTable.Lookup(136980), totalOccurrences));
                if (outcomeLines.Count > 0)
                {
                    summary.AppendLine();
                    summary.AppendLine(StringTable.StringTable.Lookup(137008));
                    foreach (var line in outcomeLines) summary.AppendLine(StringTable.StringTable.Lookup(43344) + line);
                }

                // Per-file failures collected in outcomeLines do not change the result.
                return true;
            }
            catch (Exception ex)
            {
                // The exception text is shown in an error box. Steps that have already completed
                // are not undone.
                MessageBox.Show(string.Format(StringTable.StringTable.Lookup(137026), ex), StringTable.StringTable.Lookup(136754), MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Renames a control in the current window. It validates the new name, rewrites the project
        /// sources, tells the host pipe and then the manager state, and reverses the pipe rename if
        /// the state update fails. After that it updates the designer and the object list and
        /// reports the affected files. Every validation failure returns false without a message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool RenameControl(string oldName, string newNameTrim)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newNameTrim))
                    return false;

                if (string.Equals(oldName, newNameTrim, StringComparison.Ordinal))
                    return true;

                // 新名合法性（C# 标识符简化校验：首字符字母/下划线，后续字母/数字/下划线）
                if (!IsValidIdentifier(newNameTrim))
                    return false;

                var manager = WindowDesignerManager.Instance;
                // Needs the loaded window data with both a root element and a project path;
                // otherwise there is nothing to rename against.
                var xmlData = manager.GetLoadedWindow(currentWindowName);
                if (xmlData?.RootElement == null || string.IsNullOrEmpty(xmlData.ProjectPath))
                    return false;

                // 新名不能等于窗口自身根名（避免命名空间冲突）
                if (string.Equals(newNameTrim, currentWindowName, StringComparison.Ordinal))
                {
                    return false;
                }

                // Finds the first element whose table-named attribute equals oldName. Elements
                // without that attribute cast to null and never match.
                var oldElement = xmlData.RootElement.Descendants().FirstOrDefault(e => (string)e.Attribute(StringTable.StringTable.Lookup(134806)) == oldName);
                if (oldElement == null)
                    return false;

                // 检查新名是否已被占用
                var clash = xmlData.RootElement.Descendants().Any(e => (string)e.Attribute(StringTable.StringTable.Lookup(134806)) == newNameTrim);
                // The comparison is ordinal, so a name that differs only in case does not count as
                // a clash.
                if (clash)
                {
                    return false;
                }

                var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                if (dte == null)
                {
                    return false;
                }

                // Source files are rewritten before the pipe and state updates. The rollback below
                // reverses only the pipe rename, so these file edits stay when the state update
                // fails.
                var affectedFiles = RenameInProjectFiles(dte, xmlData.ProjectPath, currentWindowName, oldName, newNameTrim);

                HostPipeClient.Instance().RenameControl(currentWindowName, oldName, newNameTrim);

                // A false result from the state update undoes the pipe rename by renaming back,
                // then reports failure.
                if (manager.RenameControlInState(currentWindowName, oldName, newNameTrim) == false)
                {
                    try { HostPipeClient.Instance().RenameControl(currentWindowName, newNameTrim, oldName); } catch { }

                    return false;
                }

                {
                    var designer = WindowDesignerRegistry.FindDesignerByWindowName(currentWindowName);
                    designer?.RenameControl(oldName, newNameTrim);
                }

                RenameObject(oldName, newNameTrim);

                loadedEventListKey = null;
                try
                {
                    PackageToolWindow.GetInstance()?.ReportErrorsToOutput(oldName, newNameTrim, affectedFiles);
                }
                catch (Exception)
                {
                    /* 刷新失败不回滚已完成的改名 */
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Empty names fail. Otherwise the first character must pass IsIdentifierStart and every
        /// later character IsIdentifierPart, so a one-character name is checked by the start rule
        /// only.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsValidIdentifier(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (!IsIdentifierStart(name[0])) return false;
            for (var i = 1; i < name.Length; i++)
            {
                if (!IsIdentifierPart(name[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Works in two passes. The first finds candidate files, both on disk and among open editor
        /// documents. The second rewrites each candidate: open documents in their editor buffer,
        /// and other files on disk in their original encoding. One ScanRecord is returned per file
        /// whose text actually changed, holding its first match line and match count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<ScanRecord> RenameInProjectFiles(
            EnvDTE.DTE dte, string projectPath,
            string windowName, string oldName, string newName)
        {
            var result = new List<ScanRecord>();
            // Folder names left out of the disk enumeration, compared ignoring case.
            var skippedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                StringTable.StringTable.Lookup(127254),
                StringTable.StringTable.Lookup(127268),
                StringTable.StringTable.Lookup(127976),
                StringTable.StringTable.Lookup(126670),
                StringTable.StringTable.Lookup(128620),
                StringTable.StringTable.Lookup(137054),
                StringTable.StringTable.Lookup(137064),
                StringTable.StringTable.Lookup(137078),
                StringTable.StringTable.Lookup(137090),
                StringTable.StringTable.Lookup(137100),
                StringTable.StringTable.Lookup(131208),
                StringTable.StringTable.Lookup(137110),
                StringTable.StringTable.Lookup(137130),
            };

            // 同时覆盖磁盘枚举 + 已开编辑器文档
            var docsToProcess = new HashSet<string>(StringComparer.OrdinalIgnoreCase);  // 含磁盘 + DTE 已开文档

            // Files that cannot be read are skipped in this pass.
            foreach (var path in EnumerateFiles(projectPath, skippedFolders))
            {
                var ext = (Path.GetExtension(path) ?? string.Empty).ToLowerInvariant();
                if (!IsSourceFileExtension(ext)) continue;

                string content = null;
                try { DetectEncoding(File.ReadAllBytes(path), out content, out Encoding encoding, out bool isBOM); }
                catch { continue; }

                // In a file that declares the window, every whole-word occurrence counts;
                // elsewhere only occurrences qualified by the window name count.
                bool isDeclFile = MentionsWindow(path, content, windowName);
                var matches = new List<TextMatch>();
                // The rewritten text is discarded here; this pass only decides which files have
                // matches.
                RewriteSourceNames(content, windowName, oldName, newName, matches, isDeclFile);
                if (matches.Count > 0)
                    docsToProcess.Add(Path.GetFullPath(path));
            }

            // Open documents are scanned too, because their buffers can differ from the file on
            // disk. Documents outside the project path are skipped.
            foreach (EnvDTE.Document doc in dte.Documents)
            {
                try
                {
                    var full = Path.GetFullPath(doc.FullName);
                    if (!full.StartsWith(Path.GetFullPath(projectPath), StringComparison.OrdinalIgnoreCase))
                        continue;
                    var ext = (Path.GetExtension(full) ?? string.Empty).ToLowerInvariant();
                    if (!IsSourceFileExtension(ext)) continue;

                    var textDoc = doc.Object(StringTable.StringTable.Lookup(98566)) as EnvDTE.TextDocument;
                    if (textDoc == null) continue;
                    var content = textDoc.StartPoint.CreateEditPoint().GetText(textDoc.EndPoint) ?? string.Empty;

                    bool isDeclFile = MentionsWindow(full, content, windowName);
                    var matches = new List<TextMatch>();
                    RewriteSourceNames(content, windowName, oldName, newName, matches, isDeclFile);
                    if (matches.Count > 0) docsToProcess.Add(full);
                }
                catch { /* ignore */ }
            }

            // docsToProcess ignores case, so a file found both on disk and open in the editor is
            // processed once.
            foreach (var path in docsToProcess)
            {
                // 优先使用已开的 document 对象（更快、对已编辑未落盘状态也安全）
                var openDocument = FindOpenDocument(dte, path);
                if (openDocument != null)
                {
                    if (openDocument.Object(StringTable.StringTable.Lookup(98566)) is EnvDTE.TextDocument textDoc)
                    {
                        var editPoint = textDoc.StartPoint.CreateEditPoint();
                        var content = editPoint.GetText(textDoc.EndPoint) ?? string.Empty;

                        var matches = new List<TextMatch>();
                        bool isDeclFile = MentionsWindow(path, content, windowName);
                        var replaced = RewriteSourceNames(content, windowName, oldName, newName, matches, isDeclFile);
                        // Nothing is written or reported unless matches were found and the text
                        // actually changed.
                        if (matches.Count > 0 && !string.Equals(content, replaced, StringComparison.Ordinal))
                        {
                            var endPoint = textDoc.EndPoint.CreateEditPoint();
                            // Replaces the whole buffer while keeping editor markers. The document
                            // is not saved here, so the change stays in the editor buffer.
                            editPoint.ReplaceText(endPoint, replaced, (int)EnvDTE.vsEPReplaceTextOptions.vsEPReplaceTextKeepMarkers);
                            result.Add(new ScanRecord
                            {
                                FilePath = path,
                                FirstLine = matches.Min(o => o.Line),
                                MatchCount = matches.Count,
                            });
                        }
                    }
                }
                else
                {
                    // 文档未启用时直接文件 I/O
                    DetectEncoding(File.ReadAllBytes(path), out var content, out var encoding, out var isBOM);
                    var matches = new List<TextMatch>();
                    bool isDeclFile = MentionsWindow(path, content, windowName);
                    var replaced = RewriteSourceNames(content, windowName, oldName, newName, matches, isDeclFile);
                    if (matches.Count > 0 && !string.Equals(content, replaced, StringComparison.Ordinal))
                    {
                        // Written back with the encoding and byte order mark it was read with.
                        File.WriteAllBytes(path, EncodeWithPreamble(replaced, encoding, isBOM));
                        result.Add(new ScanRecord
                        {
                            FilePath = path,
                            FirstLine = matches.Min(o => o.Line),
                            MatchCount = matches.Count,
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds an open document by comparing full paths, ignoring case. It returns null for a
        /// null dte, an empty or unresolvable path, or no match. Documents whose path cannot be
        /// resolved are skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static EnvDTE.Document FindOpenDocument(EnvDTE.DTE dte, string path)
        {
            if (dte == null || string.IsNullOrEmpty(path)) return null;
            string target;
            try { target = Path.GetFullPath(path); } catch { return null; }
            foreach (EnvDTE.Document document in dte.Documents)
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(document.FullName), target, StringComparison.OrdinalIgnoreCase))
                        return document;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// A file counts as declaring the window when its name without extension equals the window
        /// name exactly, or when its text contains the table prefix, the window name and the table
        /// suffix joined together.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool MentionsWindow(string filePath, string content, string windowName)
        {
            string fileNameOnly = string.Empty;
            try { fileNameOnly = Path.GetFileNameWithoutExtension(filePath) ?? string.Empty; } catch { }
            if (string.Equals(fileNameOnly, windowName, StringComparison.Ordinal)) return true;
            var expectedClass = StringTable.StringTable.Lookup(294) + windowName + StringTable.StringTable.Lookup(308);
            return !string.IsNullOrEmpty(content) && content.IndexOf(expectedClass, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Checks whether the identifier at identStart is qualified by expected. It walks back over
        /// whitespace to a '.', '-&gt;' or '::', then back over whitespace again, and reads the
        /// identifier before it. For "Main . btnOk" with identStart at 'b' and expected "Main", the
        /// token is "Main" and the result is true. After '::' the token must equal the table prefix
        /// joined to expected instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool MatchesQualifiedName(string text, int identStart, string expected)
        {
            if (identStart <= 0 || string.IsNullOrEmpty(expected)) return false;
            int k = identStart - 1;
            while (k >= 0 && char.IsWhiteSpace(text[k])) k--;
            if (k < 0) return false;

            bool expectNs = false;
            if (text[k] == '.') k--;
            else if (text[k] == '>' && k > 0 && text[k - 1] == '-') k -= 2;
            else if (text[k] == ':' && k > 0 && text[k - 1] == ':') { k -= 2; expectNs = true; }
            else return false;

            while (k >= 0 && char.IsWhiteSpace(text[k])) k--;
            int end = k;
            while (k >= 0 && IsIdentifierPart(text[k])) k--;
            // No identifier characters before the separator leaves end below k + 1, and the name
            // does not count as qualified.
            if (end < k + 1) return false;

            string token = text.Substring(k + 1, end - k);
            if (!expectNs) return string.Equals(token, expected, StringComparison.Ordinal);
            return string.Equals(token, StringTable.StringTable.Lookup(300) + expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Renames the identifier oldName to newName in a source text and lists each rename. In
        /// the file that declares the window every occurrence counts, with the object's handlers
        /// (oldName_event); elsewhere only names qualified by the window.
        /// </summary>
        private static string RewriteSourceNames(string text, string windowName, string oldName, string newName, List<TextMatch> matches, bool isDeclFile)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldName))
                return text;
            var result = new StringBuilder(text.Length);
            int copied = 0;
            // The search resumes after the whole old name even when a hit is skipped. With oldName
            // "oldName", "myoldName" is skipped because the character before it is part of an
            // identifier.
            for (int i = text.IndexOf(oldName, StringComparison.Ordinal); i >= 0; i = text.IndexOf(oldName, i + oldName.Length, StringComparison.Ordinal))
            {
                int end = i + oldName.Length;
                bool wholeStart = i == 0 || !IsIdentifierPart(text[i - 1]);
                bool whole = end >= text.Length || !IsIdentifierPart(text[end]);
                // whole is false only when end is inside the text, so reading text[end] is in
                // range. In a declaring file, "oldName_Click" matches through this handler case.
                bool handler = isDeclFile && !whole && text[end] == '_';
                if (!wholeStart || !(whole || handler))
                    continue;
                if (!isDeclFile && !MatchesQualifiedName(text, i, windowName))
                    continue;
                // Copies the untouched text since the last replacement, then the new name.
                result.Append(text, copied, i - copied).Append(newName);
                copied = end;
                // Line numbers are taken from positions in the original text.
                matches.Add(new TextMatch { Line = GetLineNumber(text, i) });
            }
            // With no replacement, copied stays 0 and the input string is returned as it is.
            return copied == 0 ? text : result.Append(text, copied, text.Length - copied).ToString();
        }

        /// <summary>
        /// Lists the project's sources that a window rename rewrites: the window's names and its
        /// module name as identifiers, and includes of the window's renamed files. Files named
        /// after the window get the new name.
        /// </summary>
        private static List<CatalogItem> CollectFilesToRename(string projectPath, string oldName, string newName, string oldDllName, string newDllName)
        {
            // Unlike RenameInProjectFiles, no folders are excluded from this enumeration.
            var sources = EnumerateFiles(projectPath, new HashSet<string>()).Where(path => IsSourceFileExtension((Path.GetExtension(path) ?? string.Empty).ToLowerInvariant())).ToList();
            var renamedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in sources)
            {
                // Only an exact, case-sensitive file-name match is renamed. The file keeps its
                // folder and extension, so with Form1 renamed to Form2, Form1.h becomes Form2.h.
                // Keys are full paths, matching the include resolution below.
                if (string.Equals(Path.GetFileNameWithoutExtension(path), oldName, StringComparison.Ordinal))
                    renamedFiles[Path.GetFullPath(path)] = Path.Combine(Path.GetDirectoryName(path), newName + Path.GetExtension(path));
            }
            var items = new List<CatalogItem>();
            var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
            foreach (var path in sources)
            {
                string content;
                Encoding encoding;
                bool isBOM;
                // Unreadable files are skipped, but an open document's buffer text replaces the
                // disk text read here.
                try { DetectEncoding(File.ReadAllBytes(path), out content, out encoding, out isBOM); }
                catch { continue; }
                // ApplyFileChanges rewrites an open file in its buffer, so its text, unsaved edits
                // included, is what gets renamed.
                if (FindOpenDocument(dte, path)?.Object(StringTable.StringTable.Lookup(98566)) is EnvDTE.TextDocument openText)
                    content = openText.StartPoint.CreateEditPoint().GetText(openText.EndPoint) ?? string.Empty;
                var item = new CatalogItem { SourceName = path };
                // Runs three rewrites in order: the module name first, then the plain name, then
                // includes of renamed files. The first two treat every whole-word occurrence and
                // handler name as a match. Matches from all three accumulate in item.Matches.
                string text = RewriteSourceNames(content, oldName, oldDllName, newDllName, item.Matches, true);
                text = RewriteSourceNames(text, oldName, oldName, newName, item.Matches, true);
                text = RenameIncludeHeaders(text, Path.GetDirectoryName(Path.GetFullPath(path)), renamedFiles, item.Matches);
                renamedFiles.TryGetValue(Path.GetFullPath(path), out string target);
                item.TargetName = target ?? path;
                item.NewText = text;
                // A file is listed when it has any match, or when its name changes even though its
                // text does not.
                if (item.Matches.Count > 0 || target != null)
                    items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Removes every character that is invalid in a file name, then trims; null gives an empty
        /// string.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            return string.Concat((name ?? string.Empty).Where(c => Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0)).Trim();
        }

        /// <summary>Backs the files up as they are before the rename, by their project paths.</summary>
        private static void WriteZipArchive(string zipPath, string projectPath, List<CatalogItem> files)
        {
            // The trailing separator makes the prefix test match whole folder names, so a root of
            // C:\P does not claim C:\PX\a.cs.
            string root = Path.GetFullPath(projectPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var entries = new Dictionary<string, byte[]>();
            foreach (var file in files)
            {
                string full = Path.GetFullPath(file.SourceName);
                // Entries are named by their path relative to the project. A file outside the
                // project is stored under its file name alone, and a later entry with the same
                // name replaces an earlier one.
                string entry = full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full.Substring(root.Length) : Path.GetFileName(full);
                // Bytes are read from disk, so unsaved edits in open editors are not in the
                // backup.
                entries[entry.Replace('\\', '/')] = File.ReadAllBytes(full);
            }
            PackedArchive.ArchiveFile.SaveArchive(zipPath, entries);
        }

        /// <summary>
        /// Writes each rewritten text to its target file, in the encoding it was read in; a file
        /// open in the editor is rewritten in its buffer and saved there.
        /// </summary>
        private static void ApplyFileChanges(EnvDTE.DTE dte, List<CatalogItem> files, List<string> outcomeLines)
        {
            foreach (var file in files)
            {
                try
                {
                    var doc = FindOpenDocument(dte, file.SourceName);
                    if (doc != null && doc.Object(StringTable.StringTable.Lookup(98566)) is EnvDTE.TextDocument textDoc)
                    {
                        textDoc.StartPoint.CreateEditPoint().ReplaceText(textDoc.EndPoint, file.NewText, (int)EnvDTE.vsEPReplaceTextOptions.vsEPReplaceTextKeepMarkers);
                        // Saving to TargetName writes the buffer under the new name when the file
                        // is being renamed.
                        doc.Save(file.TargetName);
                        continue;
                    }
                    // The source is read again only to learn its encoding and byte order mark; the
                    // new text goes to TargetName, and the old file is left for RenameWindow to
                    // delete.
                    DetectEncoding(File.ReadAllBytes(file.SourceName), out _, out Encoding encoding, out bool isBOM);
                    File.WriteAllBytes(file.TargetName, EncodeWithPreamble(file.NewText, encoding, isBOM));
                }
                catch (Exception ex)
                {
                    // A failure is recorded and the loop continues with the next file.
                    outcomeLines.Add(StringTable.StringTable.Lookup(136900) + Path.GetFileName(file.SourceName) + StringTable.StringTable.Lookup(136914) + ex.Message);
                }
            }
        }

        /// <summary>
        /// A byte order mark decides the encoding; without one, text that is valid UTF-8 is read
        /// as UTF-8, anything else in the system's ANSI code page.
        /// </summary>
        private static void DetectEncoding(byte[] bytes, out string content, out Encoding encoding, out bool isBOM)
        {
            // UTF-8 is checked first, then UTF-16 little-endian and big-endian; the first preamble
            // that matches wins.
            foreach (var candidate in new Encoding[] { Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode })
            {
                byte[] preamble = candidate.GetPreamble();
                // A file shorter than a preamble cannot match it, so an empty file falls through
                // and decodes as empty UTF-8.
                if (bytes.Length >= preamble.Length && bytes.Take(preamble.Length).SequenceEqual(preamble))
                {
                    encoding = candidate;
                    isBOM = true;
                    content = candidate.GetString(bytes, preamble.Length, bytes.Length - preamble.Length);
                    return;
                }
            }
            isBOM = false;
            try
            {
                // The throwing decoder raises DecoderFallbackException on bytes that are not valid
                // UTF-8, which switches to the ANSI fallback.
                content = new UTF8Encoding(false, true).GetString(bytes);
                encoding = new UTF8Encoding(false);
            }
            catch (DecoderFallbackException)
            {
                encoding = Encoding.Default;
                content = encoding.GetString(bytes);
            }
        }

        /// <summary>
        /// Adds the preamble only when the file had one, so the bytes round-trip with what
        /// DetectEncoding saw.
        /// </summary>
        private static byte[] EncodeWithPreamble(string text, Encoding encoding, bool isBOM)
        {
            byte[] body = encoding.GetBytes(text);
            return isBOM ? encoding.GetPreamble().Concat(body).ToArray() : body;
        }

        /// <summary>
        /// Rewrites one include of a renamed file (by its path resolved from fileDir) to the new
        /// file name.
        /// </summary>
        private sealed class HeaderRenamer
        {
            /// <summary>
            /// Directory of the including file; included paths are resolved against it.
            /// </summary>
            public string fileDir;
            /// <summary>
            /// Maps old full paths to new paths, as built by CollectFilesToRename.
            /// </summary>
            public Dictionary<string, string> renamedHeaders;
            /// <summary>
            /// The text the matches come from, used only to compute match line numbers.
            /// </summary>
            public string src;
            /// <summary>
            /// May be null, in which case rewrites are not recorded.
            /// </summary>
            public List<TextMatch> matches;

            /// <summary>
            /// Takes the first '"' or '&lt;' as the opening mark and the next '"' or '&gt;' after
            /// it as the closing mark. For "#include \"ui/Main.h\"", with Main.h renamed to
            /// Other.h, the include becomes "ui/Other.h": the folder part before the last slash is
            /// kept. Angle-bracket includes are also resolved against fileDir. Unresolvable paths
            /// and includes with no rename entry are returned unchanged.
            /// </summary>
            internal string RewriteIncludeMatch(Match match)
            {
                string text = match.Value;
                int open = text.IndexOfAny(new[] { '"', '<' });
                int close = open < 0 ? -1 : text.IndexOfAny(new[] { '"', '>' }, open + 1);
                if (close < 0)
                    return text;
                string included = text.Substring(open + 1, close - open - 1);
                string target;
                try
                {
                    if (!renamedHeaders.TryGetValue(Path.GetFullPath(Path.Combine(fileDir, included)), out target))
                        return text;
                }
                catch (Exception)
                {
                    return text;
                }
                int nameStart = included.LastIndexOfAny(new[] { '/', '\\' }) + 1;
                matches?.Add(new TextMatch { Line = GetLineNumber(src, match.Index) });
                return text.Substring(0, open + 1) + included.Substring(0, nameStart) + Path.GetFileName(target) + text.Substring(close);
            }
        }
    }
}
