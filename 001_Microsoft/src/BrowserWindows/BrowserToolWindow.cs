/*
 * Shows an HTML report in a Visual Studio tool window that hosts a Windows Forms WebBrowser inside
 * a WindowsFormsHost. ShowHtml switches to the main thread, gets or creates the single window
 * instance, sets its caption and shows it. It then writes the HTML to a uniquely named temp file,
 * navigates to that file, polls until loading completes, writes the same HTML into a fresh
 * document, and deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Imaging;
using Task = System.Threading.Tasks.Task;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace BrowserWindows
{
    [Guid("9B19ED8C-8D4F-4C2E-8B53-FA251B5A9A7E")]
    class BrowserToolWindow : ToolWindowPane
    {
        private WebBrowser browser;
        private WindowsFormsHost browserHost;

        public BrowserToolWindow() : base(null)
        {
            this.Caption = "SELVOVEL++ Report";
            this.BitmapImageMoniker = KnownMonikers.StatusInformation;

            browser = new WebBrowser();
            browser.Dock = DockStyle.Fill;
            // Script errors in report pages are not shown as dialogs.
            browser.ScriptErrorsSuppressed = true;

            browserHost = new WindowsFormsHost();
            browserHost.Child = browser;
            this.Content = browserHost;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            if (Frame is IVsWindowFrame frame)
            {
                // Registers this pane as the frame's document view object.
                frame.SetProperty((int)__VSFPROPID.VSFPROPID_DocView, this);
            }
        }

        /// <summary>
        /// Because the method is async void, exceptions thrown after the first await, including the
        /// NotSupportedException, are not returned to the caller.
        /// </summary>
        public static async void ShowHtml(Package package, string projectName, string htmlContent)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            // Instance id 0 with create set to true reuses the one existing window or creates it.
            var window = package.FindToolWindow(typeof(BrowserToolWindow), 0, true) as BrowserToolWindow;

            if (window == null || window.Frame == null)
                throw new NotSupportedException("Cannot create HTML viewer window");

            window.Caption = projectName + " - SELVOVEL++ Report";

            var frame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(frame.Show());

            // Ép WebBrowser dùng IE11 mode để hỗ trợ các thẻ HTML5 hiện đại (video, audio, v.v.)
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    // The setting is keyed by the running executable's file name, so it covers
                    // every WebBrowser in this process.
                    string appName = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";
                    key.SetValue(appName, 11000, RegistryValueKind.DWord);
                }
            }
            catch
            {
                // Có thể không đủ quyền ghi Registry, bỏ qua để không chặn việc hiển thị báo cáo
            }

            // The Guid keeps separate reports from overwriting each other's temp files.
            var tempHtml = Path.Combine(
                Path.GetTempPath(),
                string.Format("selvovel_report_{0}.html", Guid.NewGuid()));
            File.WriteAllText(tempHtml, htmlContent, Encoding.UTF8);
            window.browser.Navigate(tempHtml);

            // Chờ cho WebBrowser tải trang xong
            while (window.browser.ReadyState != WebBrowserReadyState.Complete)
            {
                // Awaiting yields the UI thread so the control can keep loading between checks.
                await Task.Delay(50);
            }

            if (window.browser.Document != null)
            {
                window.browser.Document.OpenNew(true);
                window.browser.Document.Write(htmlContent);
            }
            try
            {
                // A failed delete is ignored and leaves the file in the temp folder.
                File.Delete(tempHtml);
            }
            catch
            {
            }
        }
    }
}
