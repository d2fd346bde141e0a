/*
 * Shows an HTML string inside a Visual Studio tool window that hosts a WinForms WebBrowser. The
 * constructor builds the browser and wraps it for the WPF-based pane, and OnToolWindowCreated
 * registers the pane as the frame's document view. ShowHtml finds or creates the single pane,
 * retitles and shows it, and writes a per-process browser emulation value under the current user's
 * registry. It then loads a blank temporary page, polls until loading completes, replaces that
 * document with the supplied HTML, and deletes the temporary file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace PageViewer
{
    [Guid("9B19ED8C-8D4F-4C2E-8B53-FA251B5A9A7E")]
    internal class HtmlPreviewToolWindow : ToolWindowPane
    {
        private WinForms.WebBrowser Browser;
        private WindowsFormsHost BrowserHost;

        public HtmlPreviewToolWindow() : base(null)
        {
            Caption = "HTML View";
            BitmapImageMoniker = KnownMonikers.StatusInformation;

            // Suppressing script errors keeps the browser from raising error dialogs for faulty
            // scripts in the shown HTML.
            Browser = new WinForms.WebBrowser
            {
                Dock = WinForms.DockStyle.Fill,
                ScriptErrorsSuppressed = true
            };
            // The pane's Content is WPF, so the WinForms browser needs a WindowsFormsHost to be
            // placed in it.
            BrowserHost = new WindowsFormsHost { Child = Browser };
            Content = BrowserHost;
        }

        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            if (Frame is IVsWindowFrame frame)
            {
                frame.SetProperty((int)__VSFPROPID.VSFPROPID_DocView, this);
            }
        }

        /// <summary>
        /// Returns to its caller at the first awaited delay; the remaining steps resume later on
        /// the UI thread context captured here.
        /// </summary>
        public static async void ShowHtml(Package package, string projectName, string htmlContent)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ShowAsync");

            // Instance id 0 with create set to true returns the existing pane if there is one, so
            // repeated calls reuse one window.
            var pane = package.FindToolWindow(typeof(HtmlPreviewToolWindow), 0, true) as HtmlPreviewToolWindow;
            if (pane == null || pane.Frame == null)
                throw new NotSupportedException("Cannot create HTML tool window");

            pane.Caption = $"{projectName} - HTML View";

            var frame = (IVsWindowFrame)pane.Frame;
            ErrorHandler.ThrowOnFailure(frame.Show());
            // Configure WebBrowser to use modern IE rendering engine
            try
            {
                // CreateSubKey opens the key or creates it; any failure is swallowed and the
                // browser keeps its default rendering mode.
                using (var regKey = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION"))
                {
                    // The emulation value is keyed by the executable name of the host process.
                    string processName = Process.GetCurrentProcess().ProcessName + ".exe";
                    regKey.SetValue(processName, 11000, RegistryValueKind.DWord); // IE11 edge mode
                }
            }
            catch { }

            // Must wait until loaded then write the content
            string tempPath = Path.Combine(Path.GetTempPath(), $"vsix_codeview_{System.Guid.NewGuid()}.html");
            // A blank page is navigated first so the browser has a loaded Document that can then
            // be rewritten.
            File.WriteAllText(tempPath, "<!DOCTYPE html><html><head></head><body></body></html>", Encoding.UTF8);
            pane.Browser.Navigate(tempPath);

            // Polls every 50 ms with no time limit until the browser reports Complete.
            while (pane.Browser.ReadyState != WinForms.WebBrowserReadyState.Complete)
                await System.Threading.Tasks.Task.Delay(50);

            if (pane.Browser.Document != null)
            {
                // OpenNew(true) starts a fresh document in place of the current history entry, and
                // Write streams the HTML into it.
                pane.Browser.Document.OpenNew(true);
                pane.Browser.Document.Write(htmlContent);
            }

            // Deletion failures are ignored, which leaves the temporary file behind.
            try { File.Delete(tempPath); } catch { }
        }
    }
}
