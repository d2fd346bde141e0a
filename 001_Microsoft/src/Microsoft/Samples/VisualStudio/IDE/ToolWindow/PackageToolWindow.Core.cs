using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using EnvDTE;
using EnvDTE80;
using Guids;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// The package's start: registration, its tool windows, and the commands of both command sets
    /// (ids as in PackageToolWindow.vsct).
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideToolWindow(typeof(DesignerWindows.DesignerToolWindow), MultiInstances = true, Transient = true)]
    [ProvideToolWindow(typeof(PersistedWindows.PersistedWindowToolWindow), Style = VsDockStyle.Tabbed, Window = ToolWindowGuids.SolutionExplorer)]
    [ProvideToolWindow(typeof(BrowserWindows.BrowserToolWindow), Transient = true)]
    [ProvideToolWindow(typeof(PersistedToolWindow.PlaceholderToolWindow), Transient = true)]
    [Guid(GuidList.PackageGuidString)]
    public partial class PackageToolWindow : AsyncPackage
    {
        private static PackageToolWindow instance;
        private DTE dte2;
        private IVsOutputWindowPane outputPane;

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            instance = this;
            dte2 = await GetServiceAsync(typeof(DTE)) as DTE;
            var mcs = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs == null) return;

            Guid set = GuidList.CommandSetGuid;
            AddCommand(mcs, set, 0x2023, OnOpenClassHeaderInvoked, UpdateClassHeaderCommandStatus);
            AddCommand(mcs, set, 0x2024, OnOpenLocalizedHeaderInvoked, UpdateClassHeaderCommandStatus);
            AddCommand(mcs, set, 0x2025, OnDeleteFunctionInvoked, UpdateCodeCommandVisibility);
            AddCommand(mcs, set, 0x2026, InsertNextMethodMarker, UpdateCodeCommandState);
            AddCommand(mcs, set, 0x2027, OnToggleFlagClicked, OnQueryFlagMenu);
            AddCommand(mcs, set, 0x2028, OnInsertBaseClassFunctionsInvoked, UpdateDocumentCommandStatus);
            AddCommand(mcs, set, 0x2029, OnCreateClassInvoked, UpdateActiveDocumentStatus);
            AddCommand(mcs, set, 0x202A, OnRemoveMarkerBlocksInvoked, UpdateActiveEditorCommandStatus);
            AddCommand(mcs, set, 0x202B, OnRevealResourceHeaderInvoked, UpdateSelectedFileCommandStatus);
            AddCommand(mcs, set, 0x202C, OnLaunchMainToolInvoked, null);
            AddCommand(mcs, set, 0x202D, OnGenerateCommentInvoked, UpdateActiveEditorCommandStatus);
            AddCommand(mcs, set, 0x202E, (s, e) => ShowProjectReport(), UpdateProjectKindStatus);
            AddCommand(mcs, set, 0x202F, (s, e) => _ = JoinableTaskFactory.RunAsync(() => CheckForUpdatesAsync(true)), null);
            AddCommand(mcs, set, 0x2030, (s, e) => global::ToolWindows.SingletonToolWindow.ShowOrActivate(), null);
            AddCommand(mcs, set, 0x2031, ShowPersistedWindow, null);
            AddCommand(mcs, set, 0x2032, OnOpenDesignerInvoked, (s, e) => ((OleMenuCommand)s).Visible = TryGetDesignerSource(out _, out _));

            DTE2 dte = (DTE2)dte2;
            new AddNewItemManager(this, dte).Register(mcs);
            new RegionManager(this, dte, mcs).Register();
            new DeleteItemManager(this, dte).Register(mcs);
            new OpenInExplorerManager(this, dte).Register(mcs);
            new VSProjRenameManager(this, dte).Register(mcs);

            _ = JoinableTaskFactory.RunAsync(CheckForUpdatesAfterDelayAsync);
        }

        private void AddCommand(OleMenuCommandService mcs, Guid set, int id, EventHandler invoke, EventHandler status)
        {
            OleMenuCommand command = MakeCommandHandler(invoke, new CommandID(set, id));
            if (status != null) command.BeforeQueryStatus += status;
            mcs.AddCommand(command);
        }

        public static PackageToolWindow GetInstance() => instance;

        internal OleMenuCommand MakeCommandHandler(EventHandler handler, CommandID id) => new OleMenuCommand(handler, id);

        /// <summary>
        /// Reads a string of VSPackage.resx, named as "@100".
        /// </summary>
        public string GetResourceString(string resourceName)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var manager = (IVsResourceManager)GetService(typeof(SVsResourceManager));
            Guid package = GuidList.PackageGuid;
            return ErrorHandler.Succeeded(manager.LoadResourceString(ref package, -1, resourceName, out string value)) ? value : resourceName;
        }

        /// <summary>
        /// The persisted window (property panel host) if it has been created; null otherwise.
        /// </summary>
        public WindowPane GetPersistedWindow() => FindToolWindow(typeof(PersistedWindows.PersistedWindowToolWindow), 0, false);

        private void ShowPersistedWindow(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            ToolWindowPane pane = FindToolWindow(typeof(PersistedWindows.PersistedWindowToolWindow), 0, true);
            ErrorHandler.ThrowOnFailure(((IVsWindowFrame)pane.Frame).Show());
        }

        /// <summary>
        /// The window whose source is the active document: projectPath\SPA\name.cpp or
        /// projectPath\SPA\xml\name.wndxml, the files WindowDesignerManager.LoadWindowData reads.
        /// </summary>
        private bool TryGetDesignerSource(out string windowName, out string projectPath)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            windowName = projectPath = null;
            string path = (GetService(typeof(DTE)) as DTE)?.ActiveDocument?.FullName;
            if (string.IsNullOrEmpty(path)) return false;
            string dir = System.IO.Path.GetDirectoryName(path);
            if (string.Equals(System.IO.Path.GetFileName(dir), "xml", StringComparison.OrdinalIgnoreCase)) dir = System.IO.Path.GetDirectoryName(dir);
            if (!string.Equals(System.IO.Path.GetFileName(dir), "SPA", StringComparison.OrdinalIgnoreCase)) return false;
            windowName = System.IO.Path.GetFileNameWithoutExtension(path);
            projectPath = System.IO.Path.GetDirectoryName(dir);
            return true;
        }

        /// <summary>
        /// Opens the active document's window in the designer, with the panel beside it.
        /// </summary>
        private void OnOpenDesignerInvoked(object sender, EventArgs e)
        {
            if (!TryGetDesignerSource(out string windowName, out string projectPath)) return;
            ShowPersistedWindow(sender, e);
            DesignerWindows.DesignerToolWindow.OpenWindowDesigner(this, windowName, projectPath);
        }

        private IVsOutputWindowPane GetOutputPane()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (outputPane == null && GetService(typeof(SVsOutputWindow)) is IVsOutputWindow output)
            {
                Guid pane = GuidList.PackageGuid;
                output.CreatePane(ref pane, "BEMCtrlCompanion", 1, 1);
                output.GetPane(ref pane, out outputPane);
            }
            return outputPane;
        }

        internal void ActivateOutputPane() => GetOutputPane()?.Activate();

        /// <summary>
        /// Lists the files a rename changed as "file(line): old -> new (count)" lines, which the
        /// Output window opens on double-click.
        /// </summary>
        public void ReportErrorsToOutput(string oldName, string newName, IEnumerable<App.Records.ScanRecord> affectedFiles)
        {
            IVsOutputWindowPane pane = GetOutputPane();
            if (pane == null) return;
            foreach (var file in affectedFiles)
                pane.OutputStringThreadSafe(string.Format("{0}({1}): {2} -> {3} ({4})\r\n", file.FilePath, file.FirstLine, oldName, newName, file.MatchCount));
            pane.Activate();
        }

        private static Project GetStartupProject(DTE dte) => PropertyPanelControl.FindStartupProject(dte);

        private static bool HasGameType(Project project) => project.Globals.get_VariableExists("GameType");

        /// <summary>
        /// Late-bound read of a code-model property that the EnvDTE interfaces do not declare
        /// (VC code model: "Bases", "Inherits", ...).
        /// </summary>
        private static object GetPropertyValue(object target, string name) =>
            target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null);

        /// <summary>
        /// The part of a nested type's name after its last separator, or null without one.
        /// </summary>
        private static string GetChildSuffix(CodeElement child)
        {
            string name = child.Name ?? "";
            int sep = name.LastIndexOf(StringTable.StringTable.Lookup(294), StringComparison.Ordinal);
            return sep < 0 ? null : name.Substring(sep + StringTable.StringTable.Lookup(294).Length);
        }

        /// <summary>
        /// Marker style from the active document's language; both flags stay as given without one.
        /// </summary>
        private void ReadDocumentLanguage(ref bool isCSharp, ref bool isCOrCpp)
        {
            Document doc = (GetService(typeof(DTE)) as DTE)?.ActiveDocument;
            if (doc == null) return;
            isCSharp = string.Equals(doc.Language, "CSharp", StringComparison.OrdinalIgnoreCase);
            isCOrCpp = string.Equals(doc.Language, "C/C++", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Below the function that holds the caret, at that function's indentation.
        /// </summary>
        private static bool TryGetInsertionPoint(DTE2 dte, TextSelection selection, out int insertLine, out string indent, out string indentUnit)
        {
            insertLine = 0; indent = indentUnit = null;
            try
            {
                CodeElement function = dte.ActiveDocument.ProjectItem?.FileCodeModel?.CodeElementFromPoint(selection.ActivePoint, vsCMElement.vsCMElementFunction);
                if (function == null) return false;
                insertLine = function.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                indent = GetLineIndentation((TextDocument)dte.ActiveDocument.Object("TextDocument"), function.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line);
                indentUnit = GetIndentUnit(indent);
                return true;
            }
            catch { return false; }
        }

        private partial class IDefinitionLocation
        {
            private string label;
            /// <summary>File path of the candidate.</summary>
            public string FilePath { get; set; }
            /// <summary>First line of the candidate.</summary>
            public int StartLine { get; set; }
            /// <summary>Last line of the candidate.</summary>
            public int EndLine { get; set; }
        }
    }
}
