/*
 * Adds two Solution Explorer context commands that open the Add New Item dialog aimed at a chosen
 * folder. Register wires both command IDs to the same status handler and the same click callback,
 * and the handlers tell the two apart by ID 0x2011. The click callback works out a target
 * directory and creates it if needed. It then starts a background task before it runs the Add New
 * Item command. That task waits for the dialog and writes the directory into the dialog's path
 * field through UI Automation.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Automation;
using VisualStudioGuids;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Manages the "Add New Item to Directory" context menu command in Solution Explorer.
    /// When right-clicking a folder, this triggers the Add New Item dialog and automatically
    /// types the folder path into the "位置" (Location) field. Files are created directly
    /// in the target directory instead of the project root.
    /// </summary>
    public class AddNewItemManager
    {
        /// <summary>
        /// Used only by the background task to find the window that comes to the front after the
        /// Add New Item command runs.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Reads the title of that foreground window, at most 256 characters here, so the dialog
        /// can be told apart from other windows.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder lpString, int nMaxCount);

        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Automation root that supplies the current Solution Explorer selection and runs the Add
        /// New Item command.
        /// </summary>
        private readonly DTE2 _dte;

        /// <summary>
        /// The manager keeps no state beyond these two references, so each command call reads the
        /// selection fresh.
        /// </summary>
        public AddNewItemManager(IServiceProvider serviceProvider, DTE2 dte)
        {
            _serviceProvider = serviceProvider;
            _dte = dte;
        }

        /// <summary>
        /// Must be called once with the package's command service, or neither menu entry is ever
        /// queried or shown.
        /// </summary>
        public void Register(OleMenuCommandService commandService)
        {
            // Command 0x2010 keeps the selected folder's relative path, while 0x2011 takes the
            // folder's FullName unchanged; both share the same handlers.
            var cmdAddNewItemFile = new CommandID(PackageGuids.SecondaryGuid, 0x2010);
            var cmdAddNewItem = new OleMenuCommand(AddNewItemExefileCallback, cmdAddNewItemFile);
            cmdAddNewItem.BeforeQueryStatus += BeforeQueryStatusAddNewItem;
            commandService.AddCommand(cmdAddNewItem);

            var cmdAddNewItemDateFile = new CommandID(PackageGuids.SecondaryGuid, 0x2011);
            var cmdAddNewItemDate = new OleMenuCommand(AddNewItemExefileCallback, cmdAddNewItemDateFile);
            cmdAddNewItemDate.BeforeQueryStatus += BeforeQueryStatusAddNewItem;
            commandService.AddCommand(cmdAddNewItemDate);
        }

        #region "//加入文件夹右键显示“自定义菜单”"
        /// <summary>
        /// Runs each time a menu containing the command opens; the command stays hidden and
        /// disabled unless every check below passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BeforeQueryStatusAddNewItem(object sender, EventArgs e)
        {
            OleMenuCommand cmd = sender as OleMenuCommand;
            if (cmd == null) return;
            // Visible and Enabled are reset first, so any early return or exception leaves the
            // command hidden.
            cmd.Visible = false;
            cmd.Enabled = false;
            try
            {
                // This sits inside the try, so a call off the UI thread is caught and simply
                // leaves the command hidden.
                ThreadHelper.ThrowIfNotOnUIThread("BeforeQueryStatusAddNewItem"); //添加ThrowIfNotOnUIThread验证是否在主线程上执行，并且该方法是否已经在主线程上。
                var items = _dte.SelectedItems;
                // A multi-item or empty selection hides the command, because only one folder can
                // be the target.
                if (items.Count != 1) return;
                var item = items.Item(1);
                if (item.ProjectItem != null)
                {
                    try
                    {
                        dynamic target = item.ProjectItem.Object;
                        // Only a project item whose Kind equals the looked-up string qualifies;
                        // any other kind, or a failure reading it, leaves the command hidden.
                        if (target != null && item.ProjectItem.Kind == StringTable.StringTable.Lookup(112746)) //排除文件情况
                        {
                            cmd.Visible = true;
                            cmd.Enabled = true;

                            // Menu text is set per ID, so the two entries read differently
                            // although they share this handler.
                            string folderLabel = cmd.CommandID.ID == 0x2011 ? "文件夹(命名为日期)" : "文件夹";
                            cmd.Text = "添加新文件(到" + folderLabel + ")...";
                        }
                    }
                    catch { }
                }
            }
            catch (Exception)
            {
                // Silently ignore - command will be hidden
            }
        }
        #endregion

        #region "加入右键单击的“自定义菜单”"
        /// <summary>
        /// Click handler for both commands; it checks the selection again because it may have
        /// changed since the status query.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddNewItemExefileCallback(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("AddNewItemExefileCallback");
            try
            {
                var cmd = sender as OleMenuCommand;
                var items = _dte.SelectedItems;
                if (items.Count != 1) return;
                var item = items.Item(1);
                if (item.ProjectItem == null) return;

                dynamic target = item.ProjectItem.Object;
                if (target == null) return;

                // Only command 0x2011 skips the path trimming below and takes the folder's
                // FullName as it is.
                bool isDateFolder = false; // 是否为“文件夹(命名为日期)”  
                if (cmd != null && cmd.CommandID.ID == 0x2011) // 文件夹(命名为日期)  
                {
                    isDateFolder = true; // “文件夹(命名为日期)”菜单被单击  
                }

                // projectDir is the directory that holds the project file.
                string projectDir = Path.GetDirectoryName(item.ProjectItem.ContainingProject.FullName);
                // FullName is read through dynamic, so a missing member fails at run time and ends
                // in the message box below.
                string subDir = target.FullName;
                if (!isDateFolder)
                {
                    // Drops everything up to and including the first backslash, so "a\b\c" becomes
                    // "b\c" and a value with no backslash gives "", meaning the project directory
                    // itself.
                    int firstBackslash = subDir.IndexOf('\\');
                    if (firstBackslash >= 0) {
                        subDir = subDir.Substring(firstBackslash + 1); 
                    } else {
                        subDir = ""; // 无子目录，直接使用项目目录  
                    }
                }

                // 将文件输出到选中的文件夹目录
                string targetDir = Path.Combine(projectDir, subDir);                
                // CreateDirectory also creates any missing parent directories, so a nested target
                // such as "b\c" is created in one call.
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }
                                
                // Spawn a background task that waits for the dialog to appear
                // (which can take several seconds to load) and then fills in the path
                TryFillLocationField(projectDir,targetDir);
                // The fill task is already polling when this command opens the dialog; a failure
                // here is swallowed, and the task then gives up after its timeout.
                try { _dte.ExecuteCommand("File.AddNewItemFile", ""); } catch (Exception) { }// 打开"新建文件"对话框
            }
            catch (Exception ex)
            {
                // Any other failure is reported to the user with its message and stack trace
                // instead of propagating into the shell.
                VsShellUtilities.ShowMessageBox(
                    _serviceProvider,
                    "自定义菜单错误: " + ex.Message + "\n\n" + ex.StackTrace,
                    "Error",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
        #endregion


        /// <summary>
        /// 添加文件：基于文件夹,
        /// Background task: waits for the Add New Item dialog to appear, then finds the
        /// "位置" (Location) TextBox via UI Automation and fills in the target directory path.
        /// Gives up if the dialog does not appear within about five seconds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryFillLocationField(string projectDir, string targetDir)
        {
            // Runs on a thread-pool thread, so the UI thread stays free while the dialog loads.
            Task.Run(async () =>
            {
                IntPtr dialogWindow = IntPtr.Zero;
                // 50 polls at 100 ms each give about five seconds for the dialog to become the
                // foreground window.
                for (int i = 0; i < 50; i++)
                {
                    await Task.Delay(100);

                    IntPtr fgWindow = GetForegroundWindow();
                    if (fgWindow == IntPtr.Zero) continue;
                    // Get window title to verify it's the dialog
                    System.Text.StringBuilder titleSB = new System.Text.StringBuilder(256);
                    GetWindowText(fgWindow, titleSB, 256);
                    string title = titleSB.ToString();
                    // Matches the English or Chinese dialog title, so either UI language works.
                    if (title.Contains("Add New Item") || title.Contains("添加新项"))
                    {
                        dialogWindow = fgWindow;
                        break;
                    }
                }

                // No matching window within the timeout means nothing is filled and the task ends
                // quietly.
                if (dialogWindow == IntPtr.Zero) return;

                // 搜索位置输入框進行定位
                try
                {
                    var dialogAutomation = AutomationElement.FromHandle(dialogWindow);
                    if (dialogAutomation == null) return;

                    var editCondition = new PropertyCondition(
                        AutomationElement.ControlTypeProperty, ControlType.Edit);
                    // Every edit control under the dialog is searched, since the path field is
                    // found by its content rather than by name.
                    var edits = dialogAutomation.FindAll(
                        TreeScope.Descendants, editCondition);

                    bool filled = false;
                    AutomationElement locationEdit = null;
                    AutomationElement otherEdit = null;

                    foreach (AutomationElement edit in edits)
                    {
                        try
                        {
                            object vpObj;
                            if (edit.TryGetCurrentPattern(
                                ValuePattern.Pattern, out vpObj))
                            {
                                string val = ((ValuePattern)vpObj).Current.Value;
                                // A value containing ".sln" or starting with a drive path such as
                                // "D:\" marks the path field; a later match replaces an earlier
                                // one, and the first other non-blank edit is kept for focus.
                                if (val.Contains(".sln") || (val.Length >= 3 && char.IsLetter(val[0]) && val[1] == ':' && val[2] == '\\'))
                                    locationEdit = edit;
                                else if (otherEdit == null && !string.IsNullOrWhiteSpace(val))
                                    otherEdit = edit;
                            }
                        }
                        catch { }
                    }

                    if (locationEdit != null)
                    {
                        try
                        {
                            var vp = locationEdit.GetCurrentPattern(
                                ValuePattern.Pattern)
                                as ValuePattern;
                            // Overwrites the dialog's path field with the full target directory
                            // path.
                            vp.SetValue(targetDir);
                            filled = true;
                        }
                        catch (Exception) { }
                    }

                    // Focus then moves to the other non-blank edit, which is the first such field
                    // found during the search.
                    if (otherEdit != null)
                    {
                        try { otherEdit.SetFocus(); } catch (Exception) { }
                    }
                }
                catch (Exception) { }
            }); // task run
        }
    }
}
