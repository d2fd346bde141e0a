/*
 * Menu command handlers and their status callbacks for a Visual Studio package. Each
 * "Update…Status" callback first hides and disables its OleMenuCommand, then shows it again only
 * when its own condition holds, and swallows exceptions, so a failure before that point leaves the
 * entry hidden. Invoke handlers get the DTE automation object or the active designer view and hand
 * the work to helpers in other classes, writing failures to Trace. The class-header commands share
 * GetActiveDesigner and GetUueBaseDirectory, so the path checked for visibility is the same path
 * that is opened. Every On…Invoked handler asserts it runs on the UI thread before touching DTE or
 * shell services.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using DesignerWindows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;


namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PackageToolWindow : AsyncPackage
    {
        /// <summary>
        /// Picks the indentation unit for a line. An empty line, a line with a tab anywhere in it,
        /// or a line that does not start with a space gets string-table entry 106278. Otherwise the
        /// leading spaces are counted and reduced to a step size.
        /// </summary>
        private static string GetIndentUnit(string line)
        {
            if (string.IsNullOrEmpty(line)) return StringTable.StringTable.Lookup(106278);
            if (line.IndexOf('\t') >= 0) return StringTable.StringTable.Lookup(106278);
            int spaces = 0;
            foreach (char ch in line)
            {
                if (ch != ' ') break;
                spaces++;
            }
            if (spaces <= 0) return StringTable.StringTable.Lookup(106278);
            // Leading-space count to width: 8 → 4 (multiple of 4), 6 → 2 (even), 3 → 3 (odd count
            // is used as is).
            int width = spaces % 4 == 0 ? 4 : spaces % 2 == 0 ? 2 : spaces;
            return new string(' ', width);
        }

        /// <summary>
        /// Returns the leading spaces and tabs of a 1-based line, read through a pair of EditPoints
        /// spanning that line. Any exception while moving or reading yields an empty string.
        /// </summary>
        private static string GetLineIndentation(TextDocument doc, int line)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(123488));
            try
            {
                EditPoint start = doc.StartPoint.CreateEditPoint();
                // Line numbers below 1 are clamped to the first line.
                start.MoveToLineAndOffset(Math.Max(1, line), 1);
                EditPoint end = start.CreateEditPoint();
                end.EndOfLine();
                string text = start.GetText(end);
                int count = 0;
                while (count < text.Length && (text[count] == ' ' || text[count] == '\t')) count++;
                return text.Substring(0, count);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Does nothing without a DTE or an active document; otherwise the brace-style work runs in
        /// BaseTypeExtractor. Exceptions are only traced, so the user sees no message.
        /// </summary>
        private void OnInsertBaseClassFunctionsInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(123528));
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null || dte.ActiveDocument == null) return;
                BaseTypeAnalysis.BaseTypeExtractor.RunBraceStyleCommand(dte);
            }
            catch (System.Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(123594),ex));
            }
        }

        /// <summary>
        /// Shows the command only when the active document is named .h, .c or .cs
        /// (case-insensitive), or its language is C/C++, and it exposes a TextDocument whose full
        /// text contains a fixed marker string (ordinal, case-sensitive match).
        /// </summary>
        private void UpdateDocumentCommandStatus(object sender, EventArgs e)
        {
            // Hidden and disabled first, so every early return below and the empty catch leave the
            // entry off.
            var item = sender as OleMenuCommand; if (item==null) return; item.Visible=false; item.Enabled=false;
            try
            {
                DTE dte=(DTE)GetService(typeof(DTE));
                if(dte?.ActiveDocument==null)return;
                var fileName=dte.ActiveDocument.Name??string.Empty;
                if(!(fileName.EndsWith(".h",System.StringComparison.OrdinalIgnoreCase)||fileName.EndsWith(".c",System.StringComparison.OrdinalIgnoreCase)||fileName.EndsWith(".cs",System.StringComparison.OrdinalIgnoreCase)||string.Equals(dte.ActiveDocument.Language,"C/C++",System.StringComparison.OrdinalIgnoreCase)))return;
                var doc=dte.ActiveDocument.Object("TextDocument") as TextDocument;
                if(doc==null)return;
                // Reads the whole buffer from start point to end point on each status query.
                var text=doc.StartPoint.CreateEditPoint().GetText(doc.EndPoint);
                if(string.IsNullOrEmpty(text))return;
                if(text.IndexOf("ENGIN_DLL",System.StringComparison.Ordinal)<0)return;
                item.Visible=true;item.Enabled=true;
            }
            catch{}
        }

        /// <summary>
        /// Same guard as the other DTE commands: no DTE or no active document means no action,
        /// otherwise ClassCreator gets the DTE.
        /// </summary>
        private void OnCreateClassInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(123690));
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null || dte.ActiveDocument == null) return;
                ClassCreation.ClassCreator.CreateClassAsync(dte);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(123748), ex));
            }
        }

        private void OnRemoveMarkerBlocksInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(123812));
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null || dte.ActiveDocument == null) return;

                // The returned count is only written to the trace output.
                int count = BlockRemoval.BlockRemover.RemoveBlocksFromActiveDocument(dte);
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(123878), count));
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(123968), ex));
            }
        }

        /// <summary>
        /// Finds the document view of the currently active window frame through the shell selection
        /// monitor. Returns it only if it is a DesignerToolWindow. A missing service, a non-S_OK
        /// HRESULT or a view of another type gives null; an exception is traced and also gives
        /// null.
        /// </summary>
        private DesignerToolWindow GetActiveDesigner()
        {
            try
            {
                IVsMonitorSelection monSel = GetService(typeof(SVsShellMonitorSelection)) as IVsMonitorSelection;
                if (monSel == null) return null;
                object val;
                if (monSel.GetCurrentElementValue(
                            (uint)VSConstants.VSSELELEMID.SEID_WindowFrame, out val) != VSConstants.S_OK)
                    return null;
                IVsWindowFrame frame = val as IVsWindowFrame;
                if (frame == null) return null;
                object docViewObj;
                if (frame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out docViewObj)
                        != VSConstants.S_OK)
                    return null;
                return docViewObj as DesignerToolWindow;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(124040),ex));
                return null;
            }
        }

        /// <summary>
        /// Visible only when the active designer has a non-empty FilePath that exists on disk at
        /// query time.
        /// </summary>
        private void UpdateSelectedFileCommandStatus(object sender, EventArgs e)
        {
            var item = sender as OleMenuCommand; if (item==null) return;
            item.Visible=false; item.Enabled=false;
            try {
            	var tool = GetActiveDesigner();
            	if (tool == null) return;
            	string path = tool.FilePath;
            	if (string.IsNullOrEmpty(path)) return;
            	if (!File.Exists(path)) return;
            	item.Visible=true; item.Enabled=true;
            } catch {}

        }

        /// <summary>
        /// Status callback shared by the two header commands. It needs an active designer with a
        /// non-empty class name and a resolvable base directory before it looks at the command ID.
        /// </summary>
        private void UpdateClassHeaderCommandStatus(object sender, EventArgs e)
        {
            var item = sender as OleMenuCommand; if (item==null) return;
            item.Visible=false; item.Enabled=false;
            try {
            	var tool = GetActiveDesigner();
            	if (tool == null) return;
            	string uueClass = tool.GetUueClassName();
            	if (string.IsNullOrEmpty(uueClass)) return;
            	string target;
            	
            	// Command 0x2023 targets the plain header and 0x2024 the header in the localized
            	// subfolder. These paths match the ones OpenClassHeader builds, so the entry shows
            	// only when that file exists. Any other ID keeps the entry hidden.
            	if (item.CommandID.ID == 0x2023)
            	{
            		string baseDir = GetUueBaseDirectory(tool.FilePath);
            		if (baseDir == null) return;
            		target = Path.Combine(baseDir, "ue_Classes", uueClass + ".h");
            	}
            	else if (item.CommandID.ID == 0x2024)
            	{
            		string baseDir = GetUueBaseDirectory(tool.FilePath);
            		if (baseDir == null) return;
            		target = Path.Combine(baseDir, "ue_Classes", StringTable.StringTable.Lookup(294), uueClass + StringTable.StringTable.Lookup(124118));
            	}
            	else return;
            	
            	if (!File.Exists(target)) return;
            	item.Visible=true; item.Enabled=true;
            } catch {}

        }

        private void OnOpenClassHeaderInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(124132));
            OpenClassHeader(false);
        }

        private void OnOpenLocalizedHeaderInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(124184));
            // true selects the localized path under the subfolder from string-table entry 294.
            OpenClassHeader(true);
        }

        /// <summary>
        /// Rebuilds the same header path the status callback checked, then opens it in the primary
        /// view through ItemOperations.OpenFile. The existence check runs again here, so a file
        /// removed after the menu was shown produces a warning box naming the path instead of an
        /// open attempt.
        /// </summary>
        private void OpenClassHeader(bool useLocalization)
        {
            try {
                var tool = GetActiveDesigner();
                if (tool == null) return;
                string uueClass = tool.GetUueClassName();
                if (string.IsNullOrEmpty(uueClass)) return;
                string baseDir = GetUueBaseDirectory(tool.FilePath);
                if (baseDir == null) return;
                string target;
                if (useLocalization)
                {
                    target = Path.Combine(baseDir, "ue_Classes", StringTable.StringTable.Lookup(294), uueClass + StringTable.StringTable.Lookup(124118));
                }
                else
                {
                    target = Path.Combine(baseDir, "ue_Classes", uueClass + ".h");
                }
                if (!File.Exists(target)) {
                    VsShellUtilities.ShowMessageBox(this, "File not found: " + target,
                        "BEMCtrlCompanion", OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null) return;
                dte.ItemOperations.OpenFile(target, EnvDTE.Constants.vsViewKindPrimary);
            } catch (Exception ex) {
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(124336), ex));
            }
        }
        private string GetUueBaseDirectory(string rh)
        {
            if (string.IsNullOrEmpty(rh)) return null;
            try {
                string dir = Path.GetDirectoryName(rh);
                if (dir == null) return null;
                // This suffix test ignores case; the two ue_LocClasses searches below are
                // case-sensitive ordinal matches.
                if (dir.EndsWith("ue_Classes", StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(dir);
                // GetDirectoryName leaves no trailing separator, so this test needs a folder below
                // ue_LocClasses. A directory ending exactly in ue_LocClasses matches neither test
                // and is returned as is.
                if (dir.Contains("\\ue_LocClasses\\"))
                {
                    int idx = dir.IndexOf("\\ue_LocClasses\\");
                    return dir.Substring(0, idx);
                }
                if (dir.Contains("\\ue_LocClasses_"))
                {
                    int idx = dir.IndexOf("\\ue_LocClasses_");
                    return dir.Substring(0, idx);
                }
                return dir;
            } catch { return null; }
        }

        private void OnRevealResourceHeaderInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(124424));
            try {
                var tool = GetActiveDesigner();
                if (tool == null) return;
                string rh = tool.FilePath;
                // Two different warnings: one when the designer stores no path at all, one naming
                // the missing file.
                if (string.IsNullOrEmpty(rh) || !File.Exists(rh)) {
                    VsShellUtilities.ShowMessageBox(this,
                        string.IsNullOrEmpty(rh) ? "No .r.h file path stored for this document."
                                                : "File not found: " + rh,
                        "BEMCtrlCompanion", OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }
                // Open Explorer with /select,<r.h path> to highlight it there.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + rh + "\"");
            } catch (Exception ex) {
                Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(124560), ex));
            }
        }

        /// <summary>
        /// Starts the external main program in its about mode. It needs the plugin path from
        /// GlobalConfig and a fixed relative executable path under it, and warns and stops if
        /// either is empty or missing.
        /// </summary>
        private void OnLaunchMainToolInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(124634));
            try
            {
                var launcher = new AboutProcessLauncher();
                launcher.installPath = GlobalConfig.PluginPath;

                if (string.IsNullOrWhiteSpace(launcher.installPath))
                {
                    VsShellUtilities.ShowMessageBox(this,
                        "无法从 BE 取得插件路径（BE_GetBEMCtrlCompanionPath 返回空）。" +
                        "请检查插件是否已正确载入、以及是否处于 BlueprintEditor 宿主进程中运行。",
                        "BEMCtrlCompanion — Plugin Path",
                        OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }

                const string BeMainRelPath = @"Program\BE_3A_U5.exe";
                launcher.beMainPath = Path.Combine(launcher.installPath, BeMainRelPath);
                if (!File.Exists(launcher.beMainPath))
                {
                    VsShellUtilities.ShowMessageBox(this,
                        "BE 主程序不存在:\n" + launcher.beMainPath,
                        "BEMCtrlCompanion — Plugin Path",
                        OLEMSGICON.OLEMSGICON_WARNING, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }

                // 拿 VS 主窗口 HWND，作为 AboutWindow 的 WPF Owner
                IntPtr ownerHwnd = GetDialogOwnerHandle();
                if (ownerHwnd == IntPtr.Zero)
                {
                    // Without an owner window the executable is started directly with the about
                    // argument and the install folder as working directory, and no hidden window
                    // is created.
                    System.Diagnostics.Process.Start(new ProcessStartInfo
                    {
                        FileName         = launcher.beMainPath,
                        Arguments        = "--bemctrl-about",
                        WorkingDirectory = launcher.installPath,
                        UseShellExecute  = false,
                    });
                    return;
                }

                // Zero size, zero opacity, a transparent background and an off-screen position
                // keep this modal window invisible. WPF allows AllowsTransparency only with
                // WindowStyle.None, which is set here.
                launcher.dummy = new System.Windows.Window
                {
                    Width               = 0,
                    Height              = 0,
                    WindowStyle         = WindowStyle.None,
                    AllowsTransparency  = true,
                    Background          = System.Windows.Media.Brushes.Transparent,
                    ShowInTaskbar       = false,
                    Opacity             = 0,
                    Left                = -10000,
                    Top                 = -10000,
                };

                launcher.helper = new WindowInteropHelper(launcher.dummy);
                // The owner is set before ShowDialog so the hidden window is owned by the IDE main
                // window when its HWND is created.
                launcher.helper.Owner = ownerHwnd;
                launcher.aboutProcess = null;

                // SourceInitialized fires once, when ShowDialog creates the HWND, so the handler
                // must be attached before that call. LaunchAboutProcess then runs with the window
                // already owned.
                launcher.dummy.SourceInitialized += launcher.LaunchAboutProcess;

                // Blocks until the dummy window is closed; this method never closes it itself.
                launcher.dummy.ShowDialog();
            }
            catch (Exception ex)
            {
                // Failures go both to Trace and to a critical message box showing the exception
                // message.
                Trace.WriteLine(string.Format("BEMCtrlCompanion About failed: {0}", ex));
                VsShellUtilities.ShowMessageBox(this,
                    "About 启动失败：" + ex.Message,
                    "BEMCtrlCompanion — Plugin Path",
                    OLEMSGICON.OLEMSGICON_CRITICAL, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }

        /// <summary>
        /// 取 VS IDE 主窗口 HWND，作为 About 窗口的 WPF Owner。
        /// 先走 IVsUIShell.GetDialogOwnerHwnd()，取不到时退回 DTE 主窗口句柄。
        /// </summary>
        private IntPtr GetDialogOwnerHandle()
        {
            // Each attempt has its own empty catch, so an exception in the shell query still lets
            // the DTE fallback run. IntPtr.Zero is returned only when both fail.
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(124866));
            try
            {
                IVsUIShell uiShell = GetService(typeof(SVsUIShell)) as IVsUIShell;
                if (uiShell != null && uiShell.GetDialogOwnerHwnd(out IntPtr hwnd) == VSConstants.S_OK)
                    return hwnd;
            }
            catch { }
            try
            {
                DTE2 dte2 = GetService(typeof(DTE)) as DTE2;
                if (dte2 != null && dte2.MainWindow != null)
                    return dte2.MainWindow.HWnd;
            }
            catch { }
            return IntPtr.Zero;
        }
        private void OnGenerateCommentInvoked(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(124912));
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null) return;
                // A false result is only traced; the user gets no message box.
                bool ok = FunctionCommentGenerator.GenerateComment(dte);
                if (!ok)
                {
                    Trace.WriteLine("：C++ 注释错误：前双花括号后无 BEMERROR(xx=X,xx=X)");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(string.Format("GenerateFunctionComment failed: {0}", ex));
            }
        }

        /// <summary>
        /// Visible and enabled whenever any document is active, with no check on file type.
        /// </summary>
        private void UpdateActiveEditorCommandStatus(object sender, EventArgs e)
        {
            var item = sender as OleMenuCommand; if (item == null) return;
            item.Visible = false; item.Enabled = false;
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte != null && dte.ActiveDocument != null) { item.Visible = true; item.Enabled = true; }
            }
            catch { }
        }

        /// <summary>
        /// Shows the command only when the startup project's Kind equals string-table entry 125214.
        /// The check mark is set when HasGameType returns false, so the entry can be visible but
        /// unchecked. An exception after the visibility step leaves the command shown.
        /// </summary>
        private void UpdateProjectCheckedStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(125138));
            var item = sender as OleMenuCommand;
            if (item == null) return;
            item.Visible = false; item.Enabled = false; item.Checked = false;
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                Project project = GetStartupProject(dte);
                if (project == null || project.Kind != StringTable.StringTable.Lookup(125214)) return;
                item.Visible = true; item.Enabled = true;
                if (!HasGameType(project)) item.Checked = true;
            }
            catch { }
        }

        /// <summary>
        /// Same condition as UpdateActiveEditorCommandStatus: visible and enabled whenever DTE
        /// reports an active document.
        /// </summary>
        private void UpdateActiveDocumentStatus(object sender, EventArgs e)
        {
            var item = sender as OleMenuCommand; if (item == null) return;
            item.Visible = false; item.Enabled = false;
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null) return;
                if (dte.ActiveDocument != null) { item.Visible = true; item.Enabled = true; }
            }
            catch { }
        }

        /// <summary>
        /// Same project-kind test as UpdateProjectCheckedStatus, but it never touches Checked.
        /// </summary>
        private void UpdateProjectKindStatus(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(125294));
            var item = sender as OleMenuCommand;
            if (item == null) return;
            item.Visible = false; item.Enabled = false;
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                Project project = GetStartupProject(dte);
                if (project != null && project.Kind == StringTable.StringTable.Lookup(125214)) { item.Visible = true; item.Enabled = true; }
            }
            catch { }
        }
    }
}
