/*
 * Loads a placeholder HTML file into an embedded WinForms WebBrowser, writes preview HTML into it
 * after loading, and enables context-menu entries based on what lies under the cursor. ShowContent
 * sets a per-process registry value, creates a temp file when none exists, clears IsPageLoaded and
 * navigates. OnDocumentCompleted sets IsPageLoaded again, and WriteHtmlContent does nothing until
 * that flag is set. OnContextMenuOpening fills contextFilePath and contextLine for the menu
 * handlers and probes the DOM selection through run-time-bound calls built by three small helpers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;

namespace FileExplorer
{
    internal sealed partial class DeclarationTreeControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Captured each time the context menu opens: the selected file if there is one, otherwise
        /// the full path of lastDocument, or null when neither exists.
        /// </summary>
        string contextFilePath;
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ShowContent()
        {
            if (browser == null)
            {
                return;
            }

            // A page that is already loaded and has a live document is kept, so repeated calls
            // don't reload it and wipe HTML written by WriteHtmlContent.
            if (IsPageLoaded && browser.Document != null)
            {
                return;
            }

            SetEmulationVersion();

            // The temp file is reused while it exists; a new one with a GUID-based name and fixed
            // content is written only when the path is blank or the file is gone.
            if (string.IsNullOrWhiteSpace(tempFilePath) || !File.Exists(tempFilePath))
            {
                tempFilePath = Path.Combine(
                    Path.GetTempPath(),
                    StringTable.StringTable.Lookup(17998) + Guid.NewGuid().ToString(StringTable.StringTable.Lookup(858)) + StringTable.StringTable.Lookup(2366));
                File.WriteAllText(tempFilePath, StringTable.StringTable.Lookup(39548), Encoding.UTF8);
            }

            // Cleared before Navigate so that WriteHtmlContent stays a no-op until
            // OnDocumentCompleted reports the new page.
            IsPageLoaded = false;
            browser.Navigate(tempFilePath);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetEmulationVersion()
        {
            // The flag is set before the attempt, so a failed registry write is not retried for
            // this instance.
            if (emulationSet)
            {
                return;
            }

            emulationSet = true;

            // Any registry failure is swallowed, and ShowContent goes on to navigate regardless.
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.StringTable.Lookup(39770)))
                {
                    // The value name starts with the current process name, so the DWORD 11000
                    // applies to this executable under the current user's hive.
                    string valueName = Process.GetCurrentProcess().ProcessName + StringTable.StringTable.Lookup(39938);
                    key.SetValue(valueName, 11000, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch
            {
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            IsPageLoaded = true;
            // Logs the loaded URL, or a fixed fallback text when the event args or the URL are
            // null.
            AppendLog(StringTable.StringTable.Lookup(39950) + (e != null && e.Url != null ? e.Url.ToString() : StringTable.StringTable.Lookup(39992)));
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void WriteHtmlContent()
        {
            // Writing needs a finished load; a call made earlier just returns, so it has to be
            // repeated after OnDocumentCompleted.
            if (!IsPageLoaded || browser == null || browser.Document == null || string.IsNullOrWhiteSpace(PreviewHtml))
            {
                return;
            }

            try
            {
                // OpenNew(true) replaces the current document, so the preview does not follow the
                // placeholder content; write errors are swallowed.
                browser.Document.OpenNew(true);
                browser.Document.Write(PreviewHtml);
            }
            catch
            {
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnContextMenuOpening(object sender, CancelEventArgs e)
        {
            contextFilePath = !string.IsNullOrWhiteSpace(SelectedFilePath) ? SelectedFilePath : lastDocument != null ? lastDocument.GetFullPath() : null;
            // This is reset on every opening so that a line from an earlier element cannot
            // enable the entry.
            contextLine = 0;

            try
            {
                var document = browser.Document;
                if (document != null && document.Body != null)
                {
                    // Hit-tests the cursor in browser client coordinates, then walks up through
                    // the parents until an element's attribute parses as an integer. The first
                    // match wins, so a span inside a row whose attribute is "42" gives contextLine
                    // 42.
                    HtmlElement element = document.GetElementFromPoint(browser.PointToClient(System.Windows.Forms.Cursor.Position));
                    while (element != null)
                    {
                        string attributeValue = element.GetAttribute(StringTable.StringTable.Lookup(40008));
                        if (!string.IsNullOrWhiteSpace(attributeValue) && int.TryParse(attributeValue, out int parsedLine))
                        {
                            contextLine = parsedLine;
                            break;
                        }

                        element = element.Parent;
                    }

                    bool hasSelection = false;
                    try
                    {
                        // hasSelection is true only when the DOM has a selection object, a member
                        // of it equals a fixed string, and the static string check on a member of
                        // the created range returns false. Any binder exception leaves it false.
                        object selection = GetDynamicMember(document.DomDocument, StringTable.StringTable.Lookup(40030));
                        if (selection != null && (dynamic)GetDynamicMember(selection, StringTable.StringTable.Lookup(40052)) == StringTable.StringTable.Lookup(40064))
                        {
                            object range = InvokeDynamicMember(selection, StringTable.StringTable.Lookup(40076));
                            if (range != null && !(dynamic)InvokeStaticMember(typeof(string), StringTable.StringTable.Lookup(40102), GetDynamicMember(range, StringTable.StringTable.Lookup(40132))))
                            {
                                hasSelection = true;
                            }
                        }
                    }
                    catch
                    {
                    }

                    BrowserContextMenu.Items[3].Enabled = hasSelection;
                    // Needs both a line above zero found under the cursor and a context path, so a
                    // parsed 0 or negative value keeps the item disabled.
                    BrowserContextMenu.Items[5].Enabled = contextLine > 0 && !string.IsNullOrWhiteSpace(contextFilePath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a property by name at run time, as the dynamic keyword would, using this control
        /// type as the access context. A new call site is built on every call.
        /// </summary>
        static object GetDynamicMember(object target, string name)
        {
            var site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.GetMember(CSharpBinderFlags.None, name, typeof(DeclarationTreeControl),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Calls a parameterless method by name on the target in the same way and returns its
        /// result.
        /// </summary>
        static object InvokeDynamicMember(object target, string name)
        {
            var site = CallSite<Func<CallSite, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(DeclarationTreeControl),
                    new[] { CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null) }));
            return site.Target(site, target);
        }

        /// <summary>
        /// Calls a static method of the given type with one argument. The IsStaticType flag makes
        /// the binder treat the first argument as the type itself rather than as an instance.
        /// </summary>
        static object InvokeStaticMember(Type type, string name, object argument)
        {
            var site = CallSite<Func<CallSite, Type, object, object>>.Create(
                Binder.InvokeMember(CSharpBinderFlags.None, name, null, typeof(DeclarationTreeControl),
                    new[]
                    {
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.UseCompileTimeType | CSharpArgumentInfoFlags.IsStaticType, null),
                        CSharpArgumentInfo.Create(CSharpArgumentInfoFlags.None, null)
                    }));
            return site.Target(site, type, argument);
        }
    }
}
