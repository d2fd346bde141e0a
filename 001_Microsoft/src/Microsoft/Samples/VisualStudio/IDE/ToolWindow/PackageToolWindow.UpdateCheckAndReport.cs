/*
 * Adds three features to the package: an update check, a project report and an external About
 * process. CheckForUpdatesAsync runs two independent checks, one for a base library and one for
 * the plugin. Each check fills its own info object, and a dialog is shown on the main thread
 * afterwards. ShowProjectReport moves to the main thread first, sends the startup project's output
 * path through the tool window control's WSCall and shows the HTML it returns. The nested helper
 * classes hold the state for event handlers: one launches a process and parents its window, and
 * the timer handlers stop their timer and activate the output pane.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class PackageToolWindow : AsyncPackage
    {
        /// <summary>
        /// When isManual is true the dialog is shown even if neither check finds an update, so the
        /// user always gets a result.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool isManual)
        {
            string pluginPath = GlobalConfig.PluginPath;
            // With no plugin path nothing can be located, so the method returns without showing
            // any dialog, even for a manual check.
            if (string.IsNullOrEmpty(pluginPath)) return;

            // Both info objects start with HasUpdate false and the same looked-up placeholder for
            // both versions. A check that fails part-way therefore still leaves values the dialog
            // can display.
            BaseLibUpdateInfo baseInfo = new BaseLibUpdateInfo
            {
                HasUpdate = false,
                LocalVersion = StringTable.StringTable.Lookup(122406),
                RemoteVersion = StringTable.StringTable.Lookup(122406)
            };
            PluginUpdateInfo pluginInfo = new PluginUpdateInfo
            {
                HasUpdate = false,
                LocalVersion = StringTable.StringTable.Lookup(122406),
                RemoteVersion = StringTable.StringTable.Lookup(122406)
            };

            // Any failure here, such as a missing file, a network error or the timeout, is
            // swallowed. baseInfo then keeps whatever was set before the throw, for example a real
            // LocalVersion with a placeholder RemoteVersion. The plugin check below still runs.
            try
            {
                // The path joins the plugin path with four looked-up segments, and the same
                // segment appears twice in a row.
                string basePath = System.IO.Path.Combine(new string[]
                {
                    pluginPath,
                    StringTable.StringTable.Lookup(148448),
                    StringTable.StringTable.Lookup(148468),
                    StringTable.StringTable.Lookup(148468),
                    StringTable.StringTable.Lookup(148484)
                });
                string localBaseVer = UpdateVersions.GetLocalBaseLibVersion(basePath);
                baseInfo.LocalVersion = localBaseVer;

                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.StringTable.Lookup(148504));
                    client.DefaultRequestHeaders.Accept.ParseAdd(StringTable.StringTable.Lookup(148590));
                    // When the 15-second timeout expires, GetStringAsync throws, and the empty
                    // catch below absorbs it.
                    client.Timeout = TimeSpan.FromSeconds(15);

                    string responseContent = await client.GetStringAsync(StringTable.StringTable.Lookup(148648));

                    if (!string.IsNullOrEmpty(responseContent))
                    {
                        // The response is scanned with four separate regular expressions rather
                        // than parsed. Each field defaults to empty on its own when its pattern
                        // does not match, and group 1 holds the captured value.
                        string tagName = "";
                        var tagMatch = System.Text.RegularExpressions.Regex.Match(responseContent, StringTable.StringTable.Lookup(148786));
                        if (tagMatch.Success) tagName = tagMatch.Groups[1].Value;

                        string nameField = "";
                        var nameMatch = System.Text.RegularExpressions.Regex.Match(responseContent, StringTable.StringTable.Lookup(148876));
                        if (nameMatch.Success) nameField = nameMatch.Groups[1].Value;

                        string dlUrl = "";
                        var dlMatch = System.Text.RegularExpressions.Regex.Match(responseContent, StringTable.StringTable.Lookup(148958));
                        // Only the download URL goes through a substring replacement before it is
                        // stored.
                        if (dlMatch.Success) dlUrl = dlMatch.Groups[1].Value.Replace(StringTable.StringTable.Lookup(149054), StringTable.StringTable.Lookup(1124));

                        string bodyText = "";
                        var bodyMatch = System.Text.RegularExpressions.Regex.Match(responseContent, StringTable.StringTable.Lookup(149062));
                        if (bodyMatch.Success)
                        {
                            bodyText = bodyMatch.Groups[1].Value;
                            // The six replacements run in sequence, so each one sees the output of
                            // the one before; reordering them can change the resulting log text.
                            bodyText = bodyText
                                .Replace(StringTable.StringTable.Lookup(149130), StringTable.StringTable.Lookup(43184))
                                .Replace(StringTable.StringTable.Lookup(50348), StringTable.StringTable.Lookup(43184))
                                .Replace(StringTable.StringTable.Lookup(50340), StringTable.StringTable.Lookup(43338))
                                .Replace(StringTable.StringTable.Lookup(107254), StringTable.StringTable.Lookup(106278))
                                .Replace(StringTable.StringTable.Lookup(140596), StringTable.StringTable.Lookup(16198))
                                .Replace(StringTable.StringTable.Lookup(50324), StringTable.StringTable.Lookup(16036));
                        }

                        // The tag is preferred over the name field. If both are empty, the remote
                        // version is empty, and that empty value is passed to CleanFilename and
                        // IsRemoteNewer.
                        string remoteVer = !string.IsNullOrEmpty(tagName) ? tagName : nameField;

                        baseInfo.RemoteVersion = remoteVer;
                        baseInfo.LogText = bodyText;
                        baseInfo.DownloadUrl = dlUrl;
                        // The filename is built from the cleaned remote version plus a fixed
                        // looked-up suffix.
                        baseInfo.Filename = UpdateVersions.CleanFilename(remoteVer) + StringTable.StringTable.Lookup(136814);

                        // HasUpdate becomes true only when IsRemoteNewer says so; otherwise it
                        // keeps the false set at the start.
                        if (UpdateVersions.IsRemoteNewer(localBaseVer, remoteVer))
                        {
                            baseInfo.HasUpdate = true;
                        }
                    }
                }
            }
            catch (Exception) { }

            // This check is independent of the base check, so a failure there does not stop this
            // one.
            try
            {
                string pluginDllPath = System.IO.Path.Combine(pluginPath, StringTable.StringTable.Lookup(149142));
                string localPluginVer = UpdateVersions.GetLocalVsixVersion(pluginDllPath);
                pluginInfo.LocalVersion = localPluginVer;

                // A default info URL is used unless the config file supplies a non-empty override.
                string pluginInfoUrl = StringTable.StringTable.Lookup(149168);
                string configPath = System.IO.Path.Combine(pluginPath, StringTable.StringTable.Lookup(97366));
                if (File.Exists(configPath))
                {
                    // The lines are scanned as sections. A line equal to the header, ignoring
                    // case, opens the section, and any line starting with the second looked-up
                    // prefix closes it. Inside the section, the first matching key with a
                    // non-empty value wins and stops the scan. For example, " Key = v " trims to
                    // "Key = v": the separator is at 4, the key is "Key" and the value is "v".
                    string[] lines = File.ReadAllLines(configPath, Encoding.UTF8);
                    bool inSection = false;
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        if (line.Equals(StringTable.StringTable.Lookup(122204), StringComparison.OrdinalIgnoreCase))
                        {
                            inSection = true;
                        }
                        else if (line.StartsWith(StringTable.StringTable.Lookup(53108)))
                        {
                            inSection = false;
                        }
                        else if (inSection)
                        {
                            int separator = line.IndexOf('=');
                            // The check separator > 0 skips lines with no '=' and lines that start
                            // with '='.
                            if (separator > 0 && line.Substring(0, separator).Trim().Equals(StringTable.StringTable.Lookup(149254), StringComparison.OrdinalIgnoreCase))
                            {
                                string value = line.Substring(separator + 1).Trim();
                                if (!string.IsNullOrEmpty(value))
                                {
                                    pluginInfoUrl = value;
                                    break;
                                }
                            }
                        }
                    }
                }

                // Unlike the base check, this request sets no Accept header.
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.StringTable.Lookup(148504));
                    client.Timeout = TimeSpan.FromSeconds(15);

                    string json = await client.GetStringAsync(pluginInfoUrl);

                    if (!string.IsNullOrEmpty(json))
                    {
                        // The JSON is read into a dictionary. A missing version key falls back to
                        // the placeholder, and a missing URL or notes key falls back to empty.
                        // JSON that is not an object makes Deserialize throw, and the catch below
                        // absorbs it.
                        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                        var data = serializer.Deserialize<Dictionary<string, object>>(json);
                        string remoteVer = data != null && data.ContainsKey(StringTable.StringTable.Lookup(149276))
                            ? data[StringTable.StringTable.Lookup(149276)].ToString()
                            : StringTable.StringTable.Lookup(122406);
                        string dlUrl = data != null && data.ContainsKey(StringTable.StringTable.Lookup(149286)) ? data[StringTable.StringTable.Lookup(149286)].ToString() : "";
                        string notes = data != null && data.ContainsKey(StringTable.StringTable.Lookup(149296)) ? data[StringTable.StringTable.Lookup(149296)].ToString() : "";

                        pluginInfo.RemoteVersion = remoteVer;
                        pluginInfo.DownloadUrl = dlUrl;
                        pluginInfo.LogText = notes;

                        string fname = "";
                        if (!string.IsNullOrEmpty(dlUrl))
                        {
                            // The filename is the text after the last '/': "a/b/f.vsix" has its
                            // last slash at 3, which gives "f.vsix". A trailing slash or a URL
                            // with no slash leaves the name empty.
                            int lastSlash = dlUrl.LastIndexOf('/');
                            if (lastSlash >= 0 && lastSlash < dlUrl.Length - 1)
                                fname = dlUrl.Substring(lastSlash + 1);
                        }

                        // IsNullOrWhiteSpace already covers the empty case. The fallback name is
                        // built from a looked-up prefix, the remote version and a looked-up
                        // suffix.
                        if (string.IsNullOrEmpty(fname) || string.IsNullOrWhiteSpace(fname))
                        {
                            fname = StringTable.StringTable.Lookup(149306) + remoteVer + StringTable.StringTable.Lookup(149326);
                        }

                        pluginInfo.Filename = fname;

                        if (UpdateVersions.IsRemoteNewer(localPluginVer, remoteVer))
                        {
                            pluginInfo.HasUpdate = true;
                        }
                    }
                }
            }
            catch (Exception) { }

            // Reaching this point requires an update in either part or a manual request. For an
            // automatic check with no updates, the method ends silently.
            if (baseInfo.HasUpdate || pluginInfo.HasUpdate || isManual)
            {
                // The WPF dialog must be created on the UI thread, while the HTTP work above may
                // have resumed on another thread.
                await this.JoinableTaskFactory.SwitchToMainThreadAsync();

                try
                {
                    UpdateWindow w = new UpdateWindow(baseInfo, pluginInfo);
                    // The owner is set through the interop helper so that the dialog stays
                    // attached to the IDE's window while it is shown modally.
                    new WindowInteropHelper(w).Owner = GetDialogOwnerHandle();
                    w.ShowDialog();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it. Errors raised inside the try
        /// block are shown to the user in a message box instead of being thrown.
        /// </summary>
        private async void ShowProjectReport()
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            try
            {
                DTE dte = (DTE)GetService(typeof(DTE));
                if (dte == null) return;

                // The DTE is stored in the shared dte2 field before it is used to find the startup
                // project.
                dte2 = dte;
                Project project = GetStartupProject(dte2);
                if (project == null)
                {
                    System.Windows.Forms.MessageBox.Show(StringTable.StringTable.Lookup(127226), StringTable.StringTable.Lookup(127246));
                    return;
                }

                // When GetDirectoryName yields nothing, the method returns silently with no
                // message.
                string projectDir = System.IO.Path.GetDirectoryName(project.FullName);
                if (string.IsNullOrEmpty(projectDir)) return;

                // The output path appends a looked-up suffix to the combined path, and the output
                // name appends the same suffix to the project name.
                string outputPath = System.IO.Path.Combine(projectDir, StringTable.StringTable.Lookup(620), StringTable.StringTable.Lookup(98476)) + StringTable.StringTable.Lookup(141006);
                string outputName = project.Name + StringTable.StringTable.Lookup(141006);

                // WSCall is reached only through this shared instance. When it is null, the user
                // is told and nothing is sent.
                PersistedWindowWPFControl control = PersistedWindowWPFControl.Instance;
                if (control == null)
                {
                    System.Windows.Forms.MessageBox.Show(StringTable.StringTable.Lookup(149390), StringTable.StringTable.Lookup(127246));
                    return;
                }

                // The packed path and name are passed to WSCall with 5 as its first argument. The
                // reply is a tuple of a status code and a byte payload.
                byte[] data = FB.Pack(outputPath, outputName);
                var response = await control.WSCall(5, data);
                int code = response.Item1;
                byte[] payload = response.Item2;
                // Only a negative code counts as failure, and its value is shown in the message.
                // Zero and positive codes go on to read the payload.
                if (code < 0)
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(StringTable.StringTable.Lookup(149438), code), StringTable.StringTable.Lookup(113132));
                    return;
                }

                string html = "";
                // A null payload is treated like an empty one, which leads to the "nothing
                // returned" message below.
                if (payload != null)
                {
                    html = Encoding.UTF8.GetString(payload);
                }

                if (string.IsNullOrEmpty(html))
                {
                    System.Windows.Forms.MessageBox.Show(StringTable.StringTable.Lookup(149488), StringTable.StringTable.Lookup(127246));
                    return;
                }

                // The HTML opens in the browser tool window under the project's name.
                BrowserWindows.BrowserToolWindow.ShowHtml(this, project.Name, html);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.StringTable.Lookup(149516) + ex.Message, StringTable.StringTable.Lookup(113132));
            }
        }

        /// <summary>
        /// These fields hold the state the handler needs: the process, its path and working
        /// directory, and a placeholder window whose interop handle becomes the owner of the
        /// launched process's window.
        /// </summary>
        private sealed class AboutProcessLauncher
        {
            public System.Diagnostics.Process aboutProcess;
            public string beMainPath;
            public string installPath;
            public System.Windows.Window dummy;
            public WindowInteropHelper helper;

            /// <summary>
            /// The handler starts the process, then polls for its main window every 20 ms, up to
            /// 100 times, for at most about 2 seconds. If a window appears, it is made owned by the
            /// placeholder window. The handler then waits for the process to exit off the UI
            /// thread. The finally block always closes the placeholder window and disposes the
            /// process.
            /// </summary>
            internal async void LaunchAboutProcess(object s, EventArgs e)
            {
                try
                {
                    try
                    {
                        aboutProcess = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = beMainPath,
                            Arguments = StringTable.StringTable.Lookup(124754),
                            WorkingDirectory = installPath,
                            UseShellExecute = false
                        });
                        // Process.Start can return null when no new process was started, so the
                        // handler stops early in that case.
                        if (aboutProcess == null)
                        {
                            dummy.Close();
                            return;
                        }

                        IntPtr handle = IntPtr.Zero;
                        int retriesLeft = 100;
                        // The loop ends when a handle appears, the process exits or the retries
                        // run out. Refresh is needed before each read because MainWindowHandle is
                        // otherwise cached.
                        while (handle == IntPtr.Zero && !aboutProcess.HasExited && retriesLeft > 0)
                        {
                            await Task.Delay(20);
                            retriesLeft--;
                            aboutProcess.Refresh();
                            handle = aboutProcess.MainWindowHandle;
                        }

                        if (handle != IntPtr.Zero)
                        {
                            // In Win32, index -8 of SetWindowLongPtr is the owner-window slot, so
                            // the launched window becomes owned by the placeholder's handle.
                            SetWindowLongPtr(handle, -8, helper.Handle);
                        }

                        // WaitForExit blocks, so it runs on the thread pool, and the handler
                        // resumes only after the process ends.
                        await Task.Run(new Action(WaitForAboutExit));
                    }
                    catch (Exception ex)
                    {
                        // Launch and wait errors are only written to the trace output and are
                        // never shown to the user.
                        System.Diagnostics.Trace.WriteLine(string.Format(StringTable.StringTable.Lookup(154196), ex));
                    }
                }
                finally
                {
                    dummy.Close();
                    aboutProcess?.Dispose();
                }
            }

            /// <summary>
            /// This call blocks until the process ends and requires aboutProcess to have been set
            /// by the launch.
            /// </summary>
            internal void WaitForAboutExit()
            {
                aboutProcess.WaitForExit();
            }
        }

        /// <summary>
        /// Each of these small classes stops its timer before acting, so its tick runs the action
        /// once and then activates the package's output pane.
        /// </summary>
        private sealed class PendingActionRunner
        {
            public DispatcherTimer timerSkip;
            public PackageToolWindow Package;

            internal void OnSkipTimerTick(object s, EventArgs args)
            {
                timerSkip.Stop();
                Package.ActivateOutputPane();
            }
        }

        private sealed class BuildWaitState
        {
            public DispatcherTimer timer;
            public PackageToolWindow Package;

            internal void OnRefreshTimerTick(object s, EventArgs args)
            {
                timer.Stop();
                Package.ActivateOutputPane();
            }
        }

        private sealed class PendingActionAfterBuild
        {
            public DispatcherTimer timer;
            public PackageToolWindow Package;

            internal void OnPollTimerTick(object s, EventArgs args)
            {
                timer.Stop();
                Package.ActivateOutputPane();
            }
        }
    }
}
