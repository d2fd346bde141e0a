/*
 * Adds four right-click commands to Visual Studio, each registered on an OleMenuCommandService
 * under PackageGuids.SecondaryGuid with its own numeric ID. Every command pairs a
 * BeforeQueryStatus handler, which hides and disables it and then shows it only when the DTE
 * selection, solution or active document fits, with a callback that reads that state again before
 * acting. The actions are: deleting a .cs project item together with a same-named .razor file,
 * selecting an item in Windows Explorer, launching an external renamer executable with the
 * solution folder, and toggling outlining at the #region that encloses the caret. Every handler
 * calls ThreadHelper.ThrowIfNotOnUIThread before touching the DTE, and most failures are either
 * swallowed or shown in a message box.
 */
using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VisualStudioGuids;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Deletes the selected file from project, based on right click context menu
    /// </summary>
    public class DeleteItemManager
    {
        /// <summary>
        /// Used only as the owner of the confirmation and error message boxes.
        /// </summary>
        private readonly System.IServiceProvider serviceProvider;
        /// <summary>
        /// Automation root whose SelectedItems is read on every status query and every invocation,
        /// so no selection is kept between the two.
        /// </summary>
        private readonly DTE2 dte;

        public DeleteItemManager(System.IServiceProvider serviceProvider, DTE2 dte)
        {
            this.serviceProvider = serviceProvider;
            this.dte = dte;
        }

        /// <summary>
        /// The pair (SecondaryGuid, 8211) identifies this command. Until Register runs with the
        /// package's command service, neither handler is ever called.
        /// </summary>
        public void Register(OleMenuCommandService commandService)
        {
            CommandID menuCommandID = new CommandID(PackageGuids.SecondaryGuid, 8211);
            OleMenuCommand menuItem = new OleMenuCommand(this.MenuItemCallback, menuCommandID);
            // BeforeQueryStatus runs each time the menu is about to show, so visibility follows
            // the current selection rather than being fixed at registration.
            menuItem.BeforeQueryStatus += MenuItemOnBeforeQueryStatus;
            commandService.AddCommand(menuItem);
        }

        private void MenuItemOnBeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) return;

            // Hide by default
            menuCommand.Visible = false;
            // Both flags are cleared first, so any early return or swallowed exception below
            // leaves the command hidden.
            menuCommand.Enabled = false;

            try
            {
                var selectedItems = dte.SelectedItems;
                // An empty selection or a multi-selection, for example two files, keeps the
                // command hidden.
                if (selectedItems.Count != 1)
                {
                    return;
                }

                // SelectedItems is a 1-based collection, so Item(1) is the single selected entry.
                var selectedItem = selectedItems.Item(1);

                // Check if it's a project item
                if (selectedItem.ProjectItem != null)
                {
                    var name = selectedItem.ProjectItem.Name;
                    // The match ignores case, so "Index.CS" qualifies and "Index.razor" does not.
                    // Nodes without a ProjectItem, such as the solution or a project, were already
                    // excluded above.
                    if (name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                    {
                        menuCommand.Visible = true;
                        menuCommand.Enabled = true;
                        menuCommand.Text = ">>>CSE:DELETE";
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Runs on click: it finds the .razor counterpart in the project and on disk, asks once for
        /// confirmation, then removes the counterpart and the main item from the project and
        /// deletes both files from disk.
        /// </summary>
        private void MenuItemCallback(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var selectedItems = dte.SelectedItems;
                // The selection is read again here. The .cs extension is not rechecked; the
                // command only becomes visible for .cs items through the status handler.
                if (selectedItems.Count != 1)
                {
                    return;
                }

                var selectedItem = selectedItems.Item(1);
                var projectItem = selectedItem.ProjectItem;
                if (projectItem == null)
                {
                    return;
                }

                var itemName = projectItem.Name;

                // Derive sidecar files
                var razorFileName = Path.GetFileNameWithoutExtension(itemName) + ".razor";

                // The counterpart name keeps the base name and swaps the extension, so
                // "Counter.cs" gives "Counter.razor". This variable holds the project item with
                // that name, if one exists.
                ProjectItem childProjectItem = null;

                // Scan the items next to this one for the matching counterpart
                try
                {
                    // Collection is the ProjectItems that contains the selected item, so this
                    // scans its siblings. The first case-insensitive name match wins. The
                    // surrounding empty catch lets the disk check below still run if the scan
                    // fails.
                    if (projectItem.Collection != null)
                    {
                        foreach (ProjectItem child in projectItem.Collection)
                        {
                            if (child.Name.Equals(razorFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                childProjectItem = child;
                                break;
                            }
                        }
                    }
                }
                catch { }

                // Also check disk-based siblings
                string siblingRazorPath = null;
                string fullPath = null;
                // FileNames is 1-based and index 1 is the item's full path. If reading it throws,
                // fullPath stays null, and both the sibling lookup and the final disk delete are
                // skipped.
                try { fullPath = projectItem.FileNames[1]; } catch { }
                if (!string.IsNullOrEmpty(fullPath))
                {
                    // The counterpart is looked for in the same folder, so "...\Pages\Counter.cs"
                    // is checked against "...\Pages\Counter.razor".
                    var razorPath = Path.Combine(Path.GetDirectoryName(fullPath), razorFileName);
                    if (File.Exists(razorPath))
                    {
                        siblingRazorPath = razorPath;
                    }
                }

                // True when the counterpart was found in the project, on disk, or both. The single
                // Yes/No answer then covers both files.
                var hasChild = childProjectItem != null || !string.IsNullOrEmpty(siblingRazorPath);
                var message = $"Delete '{itemName}'?";
                if (hasChild)
                {
                    message += $"\n\nAlso delete associated file '{razorFileName}'?";
                }

                // OLEMSGDEFBUTTON_SECOND makes No the default, so pressing Enter cancels the
                // delete.
                int result = VsShellUtilities.ShowMessageBox(
                    this.serviceProvider,
                    message,
                    "Confirm Delete",
                    OLEMSGICON.OLEMSGICON_WARNING,
                    OLEMSGBUTTON.OLEMSGBUTTON_YESNO,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND);

                // Only an explicit Yes goes on. No, or closing the dialog, ends the method with
                // nothing changed.
                if (result == (int)VSConstants.MessageBoxResult.IDYES)
                {
                    // Delete child first if found in collection
                    if (childProjectItem != null)
                    {
                        // Each deletion step has its own empty catch, so one failure does not stop
                        // the remaining steps.
                        try { childProjectItem.Remove(); } catch (Exception) { }
                    }

                    // Existence is checked again just before deleting, and the file is skipped if
                    // it is already gone.
                    if (!string.IsNullOrEmpty(siblingRazorPath) && File.Exists(siblingRazorPath))
                    {
                        try { File.Delete(siblingRazorPath); } catch (Exception) { }
                    }

                    // Delete the main file from project
                    try { projectItem.Remove(); } catch (Exception) { }

                    // Physically delete the main file from disk
                    if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
                    {
                        // fullPath was captured before the item was removed from the project, so
                        // the physical file can still be found and deleted here.
                        try { File.Delete(fullPath); } catch (Exception) { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by exceptions not caught locally, for example from reading the selection
                // or from showing the confirmation dialog.
                VsShellUtilities.ShowMessageBox(
                    this.serviceProvider,
                    "Error: " + ex.Message,
                    "Error",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }

    /// <summary>
    /// Opens the selected file/folder in Windows Explorer, based on right click context menu
    /// </summary>
    public class OpenInExplorerManager
    {
        /// <summary>
        /// Used only as the owner of the warning and error message boxes.
        /// </summary>
        private readonly System.IServiceProvider serviceProvider;
        private readonly DTE2 dte;

        public OpenInExplorerManager(System.IServiceProvider serviceProvider, DTE2 dte)
        {
            this.serviceProvider = serviceProvider;
            this.dte = dte;
        }

        /// <summary>
        /// Registered under command ID 8212 with the same command set GUID as the other commands.
        /// </summary>
        public void Register(OleMenuCommandService commandService)
        {
            CommandID menuCommandID = new CommandID(PackageGuids.SecondaryGuid, 8212);
            OleMenuCommand menuItem = new OleMenuCommand(this.MenuItemCallback, menuCommandID);
            menuItem.BeforeQueryStatus += MenuItemOnBeforeQueryStatus;
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Shows the command only for a single selected item whose first file name exists on disk
        /// as either a file or a directory.
        /// </summary>
        private void MenuItemOnBeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) return;

            // Hide by default
            menuCommand.Visible = false;
            menuCommand.Enabled = false;

            try
            {
                var selectedItems = dte.SelectedItems;
                if (selectedItems.Count != 1)
                {
                    return;
                }

                var selectedItem = selectedItems.Item(1);

                // Check if it's a project item
                if (selectedItem.ProjectItem != null && selectedItem.ProjectItem.FileCount > 0)
                {
                    // If reading FileNames[1] throws, the exception is swallowed and filePath
                    // stays null, which keeps the command hidden.
                    string filePath = null;
                    try { filePath = selectedItem.ProjectItem.FileNames[1]; } catch { }

                    if (!string.IsNullOrEmpty(filePath))
                    {
                        // Check if file exists or directory exists
                        if (File.Exists(filePath) || Directory.Exists(filePath))
                        {
                            // Directory.Exists lets folder nodes qualify as well as files.
                            menuCommand.Visible = true;
                            menuCommand.Enabled = true;
                            menuCommand.Text = ">>>CSE: OPEN IN EXPLORER";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Checks the selection again on click. Unlike the status handler, a path that no longer
        /// exists produces a warning instead of being silently ignored.
        /// </summary>
        private void MenuItemCallback(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var selectedItems = dte.SelectedItems;
                if (selectedItems.Count != 1)
                {
                    return;
                }

                var selectedItem = selectedItems.Item(1);
                var projectItem = selectedItem.ProjectItem;
                // Items with no backing file, where FileCount is 0, have no path to reveal.
                if (projectItem == null || projectItem.FileCount == 0)
                {
                    return;
                }

                string filePath = null;
                try { filePath = projectItem.FileNames[1]; } catch { }
                if (string.IsNullOrEmpty(filePath))
                {
                    return;
                }

                // Explorer's "/select," switch opens the parent folder with the item highlighted.
                // Quoting keeps a path that contains spaces as one argument, for example
                // /select,"...\Pages\Counter.cs". Explorer is started and not waited on.
                if (File.Exists(filePath) || Directory.Exists(filePath))
                {
                    // Open Explorer with the item selected
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{filePath}\"");
                }
                else
                {
                    // Reached when the path existed during the status query but was gone by the
                    // time the command was clicked.
                    VsShellUtilities.ShowMessageBox(
                        this.serviceProvider,
                        $"File or directory not found: {filePath}",
                        "Error",
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                }
            }
            catch (Exception ex)
            {
                // Reports any other exception, such as a failure to start explorer.exe, in a
                // critical message box.
                VsShellUtilities.ShowMessageBox(
                    this.serviceProvider,
                    "Error: " + ex.Message,
                    "Error",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }

    /// <summary>
    /// Opens the CsprojRename plugin to rename/domain-shift files and folders, based on right click context menu
    /// </summary>
    public class VSProjRenameManager
    {
        private readonly System.IServiceProvider serviceProvider;
        private readonly DTE2 dte;

        public VSProjRenameManager(System.IServiceProvider serviceProvider, DTE2 dte)
        {
            this.serviceProvider = serviceProvider;
            this.dte = dte;
        }

        public void Register(OleMenuCommandService commandService)
        {
            CommandID menuCommandID = new CommandID(PackageGuids.SecondaryGuid, 8236);
            OleMenuCommand menuItem = new OleMenuCommand(this.MenuItemCallback, menuCommandID);
            menuItem.BeforeQueryStatus += MenuItemOnBeforeQueryStatus;
            commandService.AddCommand(menuItem);
        }

        /// <summary>
        /// Visibility here does not depend on the selection. The command shows whenever an open
        /// solution has a non-empty FullName.
        /// </summary>
        private void MenuItemOnBeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) return;

            menuCommand.Visible = false;
            menuCommand.Enabled = false;

            try
            {
                // Must have at least one solution open to be meaningful
                if (dte.Solution != null && dte.Solution.IsOpen && !string.IsNullOrEmpty(dte.Solution.FullName))
                {
                    menuCommand.Visible = true;
                    menuCommand.Enabled = true;
                    menuCommand.Text = ">>>CSE: RENAME FILE OR FOLDER";
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// On click, reads GlobalConfig.PluginPath, builds the runner executable's path under it,
        /// and starts the runner with the solution folder as its only argument when that folder
        /// exists.
        /// </summary>
        private void MenuItemCallback(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                string pluginPath = GlobalConfig.PluginPath;
                // A blank or whitespace-only path counts as missing. The user is told how to set
                // it, and nothing is started.
                if (string.IsNullOrWhiteSpace(pluginPath))
                {
                    VsShellUtilities.ShowMessageBox(
                        this.serviceProvider,
                        "Plugin path not detected. Run 0_Install PLUGIN.bat first to establish base paths.",
                        ">>>CSE: RENAME FILE OR FOLDER",
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }

                // For a plugin path "...\Tools" this gives
                // "...\Tools\VSPROJ-STUFF\CsprojRenameInstanceRunner.exe".
                var exePath = Path.Combine(pluginPath, "VSPROJ-STUFF", "CsprojRenameInstanceRunner.exe");

                if (!File.Exists(exePath))
                {
                    VsShellUtilities.ShowMessageBox(
                        this.serviceProvider,
                        "Plugin executable not found at: " + exePath,
                        ">>>CSE: RENAME FILE OR FOLDER",
                        OLEMSGICON.OLEMSGICON_WARNING,
                        OLEMSGBUTTON.OLEMSGBUTTON_OK,
                        OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
                    return;
                }

                // Get active solution path to pass as argument
                string solutionDir = null;
                try
                {
                    // The solution is read again here. Any failure, or a folder that does not
                    // exist, leaves the runner started with no arguments.
                    if (dte.Solution != null && dte.Solution.IsOpen && !string.IsNullOrEmpty(dte.Solution.FullName))
                    {
                        solutionDir = Path.GetDirectoryName(dte.Solution.FullName);
                    }
                }
                catch { }

                // The runner starts in its own folder rather than the IDE's. UseShellExecute set
                // to false launches the executable directly.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath),
                    UseShellExecute = false
                };

                if (!string.IsNullOrEmpty(solutionDir) && Directory.Exists(solutionDir))
                {
                    // Quoting keeps a solution folder that contains spaces as a single argument.
                    startInfo.Arguments = "\"" + solutionDir + "\"";
                }

                // The returned Process is discarded and never waited on, so the IDE carries on
                // while the runner is open.
                System.Diagnostics.Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                // Startup failures such as a missing file or access denied end up here, with the
                // exception message shown.
                VsShellUtilities.ShowMessageBox(
                    this.serviceProvider,
                    "Error starting plugin: " + ex.Message,
                    ">>>CSE: RENAME FILE OR FOLDER",
                    OLEMSGICON.OLEMSGICON_CRITICAL,
                    OLEMSGBUTTON.OLEMSGBUTTON_OK,
                    OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
            }
        }
    }

    /// <summary>
    /// Toggles outlining of the enclosing #region via right click context menu
    /// </summary>
    public class RegionManager
    {
        private readonly DTE2 dte;
        private readonly Package package;
        /// <summary>
        /// Kept because Register takes no parameters and adds the command through this service.
        /// </summary>
        private readonly OleMenuCommandService commandService;

        /// <summary>
        /// RegionManager constructor
        /// </summary>
        /// <param name="package">PackageInstance</param>
        /// <param name="dte">Automation object of the IDE</param>
        /// <param name="commandService">Service the command is added to</param>
        public RegionManager(Package package, DTE2 dte, OleMenuCommandService commandService)
        {
            this.package = package;
            this.dte = dte;
            this.commandService = commandService;
        }

        /// <summary>
        /// Registers command ID 8210 with the stored service. Call it once, after construction.
        /// </summary>
        public void Register()
        {
            #region REGION        
            {
                CommandID menuCommandID = new CommandID(PackageGuids.SecondaryGuid, 8210);
                OleMenuCommand menuItem = new OleMenuCommand(MenuItemCallback, menuCommandID);
                menuItem.BeforeQueryStatus += MenuItemOnBeforeQueryStatus;
                commandService.AddCommand(menuItem);
            }
            #endregion
        }

        /// <summary>
        /// Context Menu opening event
        /// </summary>
        private void MenuItemOnBeforeQueryStatus(object sender, EventArgs eventArgs)
        {
            // The command is hidden first, so it stays hidden when there is no active document or
            // the document language is not supported.
            OleMenuCommand menuCommand = sender as OleMenuCommand;
            if (menuCommand == null) return;
            menuCommand.Visible = false;
            menuCommand.Enabled = false;

            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                if (dte.ActiveDocument != null)
                {
                    // The comparison is exact and case-sensitive against the DTE language names,
                    // so only C# and Visual Basic documents show the command.
                    if (dte.ActiveDocument.Language == "CSharp" ||
                        dte.ActiveDocument.Language == "Basic")
                    {
                        menuCommand.Visible = true;
                        menuCommand.Enabled = true;
                    }
                }
            }
            catch
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Find the enclosing #region tag and toggle its outlining.  
        /// </summary>
        private void MenuItemCallback(object sender, EventArgs e)
        {
            // Finds the #region that encloses the caret, moves the caret onto it, and toggles
            // outlining there. If no region encloses the caret, it toggles outlining at the
            // caret's current position.
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                var document = dte.ActiveDocument;
                if (document == null) return;

                // Documents that are not text, such as designers, give null here and the method
                // returns without doing anything.
                var textDoc = document.Object("TextDocument") as EnvDTE.TextDocument;
                if (textDoc == null) return;

                var selection = textDoc.Selection;
                if (selection == null) return;

                // Get current cursor line
                int currentLine = selection.ActivePoint.Line;
                // This edit point is only used to read whole lines by number through GetLines. Its
                // own position does not affect the search.
                var editPoint = textDoc.CreateEditPoint(null);
                editPoint.MoveToLineAndOffset(currentLine, 1);

                // Search backwards for #region
                bool found = false;
                // Set to -1 until a region start is accepted, and used only when found is true.
                int foundLine = -1;
                int depth = 0;
                for (int line = currentLine; line >= 1; line--)
                {
                    // GetLines treats its end line as exclusive, so (line, line + 1) returns
                    // exactly that line's text.
                    string lineText = editPoint.GetLines(line, line + 1);

                    // Region ends passed on the way up are matched with their own starts
                    string trimmedText = (lineText ?? string.Empty).Trim();
                    // The caret's own line is not counted. With the caret on an #endregion line,
                    // the search therefore stops at that region's own start. Both the C# and VB
                    // end spellings are accepted, ignoring case.
                    if (line < currentLine &&
                        (trimmedText.StartsWith("#endregion", StringComparison.OrdinalIgnoreCase) ||
                         trimmedText.StartsWith("#End Region", StringComparison.OrdinalIgnoreCase)))
                    {
                        depth++;
                        continue;
                    }

                    // Check if line contains #region (but not #endregion)
                    if (IsRegionStartLine(lineText))
                    {
                        // A start that closes an end passed on the way up belongs to a sibling
                        // region, not the enclosing one, so it is skipped.
                        if (depth > 0)
                        {
                            depth--;
                            continue;
                        }
                        found = true;
                        foundLine = line;
                        break;
                    }
                }

                // Toggling at the caret position only works on the region once the caret has been
                // moved onto its #region line.
                if (found)
                {
                    // Move cursor to found line
                    selection.MoveToLineAndOffset(foundLine, 1, false);

                    // Toggle outlining (collapse/expand region)
                    try
                    {
                        // Toggles the outline at the caret. If that command throws, the fallback
                        // toggles outlining for the whole document.
                        dte.ExecuteCommand("Edit.ToggleOutliningExpansion", "");
                    }
                    catch
                    {
                        // If ToggleOutliningExpansion doesn't work, try Edit.ToggleAllOutlining
                        try
                        {
                            dte.ExecuteCommand("Edit.ToggleAllOutlining", "");
                        }
                        catch { }
                    }
                }
                else
                {
                    // If no #region found, toggle outlining at the current position
                    try
                    {
                        // No enclosing region was found, so whatever outline contains the caret,
                        // such as a method body, is toggled.
                        dte.ExecuteCommand("Edit.ToggleOutliningExpansion", "");
                    }
                    catch
                    {
                        // If ToggleOutliningExpansion doesn't work, try Edit.ToggleAllOutlining
                        try
                        {
                            dte.ExecuteCommand("Edit.ToggleAllOutlining", "");
                        }
                        catch { }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors
            }
        }

        /// <summary>
        /// Checks if a line contains #region (is a region start line)
        /// </summary>
        private bool IsRegionStartLine(string lineText)
        {
            // Null, empty and blank lines never count as region starts.
            if (string.IsNullOrWhiteSpace(lineText))
                return false;

            string trimmed = lineText.Trim();

            // Check for C# region: must start with #region
            if (trimmed.StartsWith("#region", StringComparison.OrdinalIgnoreCase))
                return true;

            // Check for VB region: must start with #Region (VB is case-insensitive, but usually uses capital R)
            if (trimmed.StartsWith("#Region", StringComparison.OrdinalIgnoreCase))
                return true;

            // "#endregion" and "#End Region" do not begin with "#region", so they fall through to
            // false. Any line whose trimmed text begins with "#region", in any case, returns true.
            return false;
        }
    }
}
