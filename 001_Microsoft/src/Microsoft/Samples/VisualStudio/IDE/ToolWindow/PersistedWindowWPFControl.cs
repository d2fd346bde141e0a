using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DesignerRegistry;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Content of PersistedWindowToolWindow: a tab control with the designer's component tab (0)
    /// and the property panel (1), and the call channel to the companion program.
    /// </summary>
    public class PersistedWindowWPFControl : UserControl
    {
        private static readonly RpcChannel channel = new RpcChannel();
        private static string lastActivatedWindow;

        public TabControl mainTabControl;
        public PropertyPanelControl propertyPanelControl;
        private TabItem windowDesignerTab;

        public PersistedWindowWPFControl()
        {
            Instance = this;
        }

        public static PersistedWindowWPFControl Instance { get; private set; }

        public static bool IsRpcConnected
        {
            get { return channel.IsConnected; }
        }

        public static bool HasEmbeddedWindow { get; set; }

        public ITrackSelection TrackSelection { get; set; }

        public void InitializeComponent()
        {
            if (mainTabControl != null)
            {
                return;
            }
            propertyPanelControl = new PropertyPanelControl();
            windowDesignerTab = new TabItem { Content = new DynamicWindowWPFControl() };
            mainTabControl = new TabControl();
            mainTabControl.Items.Add(windowDesignerTab);
            mainTabControl.Items.Add(new TabItem { Content = propertyPanelControl });
            mainTabControl.SelectedIndex = 1;
            Content = mainTabControl;
        }

        public void RefreshTheGrid()
        {
            _ = propertyPanelControl?.ReloadCurrentObjectAsync();
        }

        public void Initialize()
        {
            _ = channel.ConnectAsync();
        }

        public Task<(int, byte[])> WSCall(int code, byte[] payload)
        {
            return channel.CallAsync(code, payload);
        }

        public static byte[] ConvertAndPackPropertyValueStatic(int type, string text, string propertyName)
        {
            return WindowDesignerManager.Instance.ConvertPropertyValue(type, text);
        }

        public static void CommitPendingEditsStatic()
        {
            Instance?.propertyPanelControl?.CommitPendingEdits();
        }

        public static void SaveWindow(WindowDesignerControl designer)
        {
            CommitPendingEditsStatic();
            string windowName = designer?.CurrentWindowName;
            if (!string.IsNullOrEmpty(windowName))
            {
                WindowDesignerManager.Instance.SaveWindowXml(windowName);
            }
        }

        /// <summary>
        /// Runs the designer's undo (or redo) of the window after the dispatcher's pending work,
        /// then shows the result on the panel.
        /// </summary>
        public static void QueueUndoRedoInternal(string windowName, bool undo, string actionName)
        {
            string name = string.IsNullOrEmpty(windowName) ? lastActivatedWindow : windowName;
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                CommitPendingEditsStatic();
                bool applied = undo ? WindowDesignerManager.Instance.Undo(name) : WindowDesignerManager.Instance.Redo(name);
                if (applied)
                {
                    WindowDesignerRegistry.FindDesignerByWindowName(name)?.SelectNamedObject(Instance?.propertyPanelControl?.CurrentObjectName);
                }
            }));
        }

        public static void RenameLastActivatedWindow(string oldName, string newName)
        {
            if (lastActivatedWindow == oldName)
            {
                lastActivatedWindow = newName;
            }
        }

        /// <summary>
        /// The host hears of the rename once, from DesignerToolWindow.RenameWindow through
        /// WindowUIThread.RenameCurrentWindow; a second rename there would be refused.
        /// </summary>
        public static Task SendWindowRenamedAsync(string oldName, string newName)
        {
            return Task.CompletedTask;
        }

        public static void SetWindowDesignerTabActive(bool active)
        {
            if (active)
            {
                lastActivatedWindow = DesignerWindows.DesignerToolWindow.FindActiveWindow()?.WindowName ?? lastActivatedWindow;
            }
            PersistedWindowWPFControl control = Instance;
            if (control?.windowDesignerTab == null)
            {
                return;
            }
            control.windowDesignerTab.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            control.mainTabControl.SelectedIndex = active ? 0 : 1;
        }

        public static async Task<bool> ConfirmSaveAsync()
        {
            return await ConfirmCloseOnMainThreadAsync();
        }

        public static async Task<bool> ConfirmCloseOnMainThreadAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            CommitPendingEditsStatic();
            return WindowDesignerManager.Instance.ShowCloseConfirmationDialog(null);
        }

        public static void ConfirmClose()
        {
            CommitPendingEditsStatic();
        }

        public static void Cleanup()
        {
            Instance?.propertyPanelControl?.LoadWindowXml(null);
        }

        public static async Task<string> LoadStateAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return Instance?.mainTabControl?.SelectedIndex.ToString();
        }

        public static async Task SaveStateAsync(string state)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (int.TryParse(state, out int index) && Instance?.mainTabControl != null)
            {
                Instance.mainTabControl.SelectedIndex = index;
            }
        }
    }
}
