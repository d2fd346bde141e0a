/*
 * Shows a WPF window that compares local and remote versions of two update items, a core package
 * and a base library. It logs the comparison and downloads the chosen items into a folder under
 * the plugin path. Either both info objects are passed in and shown at once by RenderLogs, or the
 * parameterless constructor runs LoadVersionStatusAsync on Loaded, which fills the same objects
 * from local files and two HTTP sources and then sets up the check boxes and start button.
 * StartButton_Click reads those objects and calls DownloadFileAsync for each chosen item in turn,
 * reporting through LogMessage and ReportProgress, which both queue work on the dispatcher.
 * _isDownloading and _cancellationTokenSource connect the start handler with CancelButton_Click,
 * which either cancels the running download or closes the window.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Windows;
using static Microsoft.Samples.VisualStudio.IDE.ToolWindow.UpdateVersions;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class UpdateWindow : Window
    {
        /// <summary>
        /// Filled either by the caller or by LoadVersionStatusAsync. The reference never changes,
        /// but its version, address, file name, log text and HasUpdate values are written during
        /// loading and read by RenderLogs and StartButton_Click.
        /// </summary>
        private readonly BaseLibUpdateInfo _baseLibInfo;
        private readonly PluginUpdateInfo _pluginInfo;
        /// <summary>
        /// Replaced with a new source at every start, so a cancel from an earlier run does not
        /// affect a later one. CancelButton_Click cancels whichever source is current.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// True from the start of a download run until it finishes, fails or is cancelled. It stops
        /// a second run from starting and makes the cancel button cancel instead of close.
        /// </summary>
        private bool _isDownloading = false;

        public UpdateWindow(BaseLibUpdateInfo baseLibInfo, PluginUpdateInfo pluginInfo)
        {
            // Uses version data gathered by the caller. Nothing is fetched here, and RenderLogs
            // runs at once to disable items without updates and write the summary.
            InitializeComponent();
            _baseLibInfo = baseLibInfo;
            _pluginInfo = pluginInfo;
            RenderLogs();
        }

        /// <summary>
        /// 无参便捷构造函数，供 UpdateManager 中 Show 调用
        /// </summary>
        public UpdateWindow()
        {
            InitializeComponent();
            // 初始化为空信息
            _baseLibInfo = new BaseLibUpdateInfo();
            _pluginInfo = new PluginUpdateInfo();

            // 默认禁用向导按钮，直到加载数据后启用
            BaseLibCheckBox.IsEnabled = false;
            BaseLibCheckBox.IsChecked = false;
            PluginCheckBox.IsEnabled = false;
            PluginCheckBox.IsChecked = false;
            StartButton.IsEnabled = false;

            // 在窗口加载期间异步获取版本状态
            this.Loaded += async (s, e) =>
            {
                await LoadVersionStatusAsync();
            };
        }

        /// <summary>
        /// 渲染版本对比与下载日志
        /// </summary>
        private void RenderLogs()
        {
            // 根据是否有更新，禁用或启用对应的更新项
            if (!_baseLibInfo.HasUpdate)
            {
                // Items without an update are unchecked and disabled. This method never enables
                // anything, so items that do have an update keep whatever state the window markup
                // gives them.
                BaseLibCheckBox.IsChecked = false;
                BaseLibCheckBox.IsEnabled = false;
            }
            if (!_pluginInfo.HasUpdate)
            {
                PluginCheckBox.IsChecked = false;
                PluginCheckBox.IsEnabled = false;
            }

            // 如果两项都没有更新，禁用开始按钮
            if (!_baseLibInfo.HasUpdate && !_pluginInfo.HasUpdate)
            {
                StartButton.IsEnabled = false;
            }

            // The whole text is built here and assigned at the end, replacing anything already in
            // LogTextBox. LoadVersionStatusAsync instead appends line by line, but writes the same
            // sections in the same order: core package first, then base library.
            var sb = new StringBuilder();

            // === 核心代码包日志 ===
            sb.AppendLine("==================== 核心代码包 ====================");
            sb.AppendLine("版本获取源: RenveDor 账户");
            sb.AppendLine($"  • 本地版本: {_pluginInfo.LocalVersion}");
            sb.AppendLine($"  • 远程版本: {_pluginInfo.RemoteVersion}");
            if (!string.IsNullOrEmpty(_pluginInfo.DownloadUrl))
            {
                sb.AppendLine($"  • 下载地址: {_pluginInfo.DownloadUrl}");
            }
            if (_pluginInfo.HasUpdate)
            {
                sb.AppendLine("更新内容:");
                // For the core package, the notes line is left out when the log text is empty. The
                // base library section below prints its notes line even when the text is empty.
                if (!string.IsNullOrEmpty(_pluginInfo.LogText))
                {
                    sb.AppendLine($"  {_pluginInfo.LogText}");
                }
            }
            else
            {
                sb.AppendLine($"ℹ️ 远程版本 ({_pluginInfo.LocalVersion}) 与本地版本相同，无需更新。");
            }
            sb.AppendLine("\n" + new string('=', 40) + "\n");

            // === Base Library 日志 ===
            sb.AppendLine("\n==================== Base Library(Plus) ====================");
            sb.AppendLine("版本获取源: RenveDor 账户");
            sb.AppendLine($"  • 本地版本: {_baseLibInfo.LocalVersion}");
            sb.AppendLine($"  • 远程版本: {_baseLibInfo.RemoteVersion}");
            if (!string.IsNullOrEmpty(_baseLibInfo.DownloadUrl))
            {
                sb.AppendLine($"  • 下载地址: {_baseLibInfo.DownloadUrl}");
            }
            if (_baseLibInfo.HasUpdate)
            {
                sb.AppendLine("更新内容:");
                sb.AppendLine($"  {_baseLibInfo.LogText}");
            }
            else
            {
                sb.AppendLine($"ℹ️ 远程版本 ({_baseLibInfo.LocalVersion}) 与本地版本相同，无需更新。");
            }
            sb.AppendLine("\n" + new string('=', 60) + "\n");

            if (!_baseLibInfo.HasUpdate && !_pluginInfo.HasUpdate)
            {
                sb.AppendLine("当前已是最新版本，无需执行更新操作。");
            }
            else
            {
                sb.AppendLine("请确认下方更新项，点击开始更新执行下载替换任务。");
            }

            LogTextBox.Text = sb.ToString();
        }

        /// <summary>
        /// 异步探测本地与远端更新版本
        /// </summary>
        private async Task LoadVersionStatusAsync()
        {
            // Runs on the UI thread after Loaded, and each await resumes there. The info objects
            // and buttons are therefore set directly, while log lines still go through the
            // dispatcher queue.
            LogMessage("==================== 核心代码包 ====================");
            LogMessage("版本获取源: RenveDor 账户");

            // 1. 本地 BEVC 壳子版本
            string pluginPath = GlobalConfig.PluginPath;
            // Without a plugin path nothing else is checked. The method returns with every check
            // box and the start button still in their disabled state.
            if (string.IsNullOrEmpty(pluginPath))
            {
                LogMessage("❌ 获取本地安装路径失败");
                return;
            }
            string vsixPath = Path.Combine(pluginPath, "BEVC++.vsix");
            // The local version read here is compared below with the remote tag, and it is also
            // stored for display.
            string localVsixVersion = GetLocalVsixVersion(vsixPath);
            _pluginInfo.LocalVersion = localVsixVersion;
            LogMessage($"  • 本地版本: {localVsixVersion}");

            // 2. 获取远程版本信息地址 (version.txt 中 [壳子url] 段的 URL 优先)
            string releaseInfoUrl = "https://updates.example/plugin/release.json";
            // Reads version.txt beside the plugin as a sectioned text file. A header equal to
            // [壳子url] in any letter case opens the section, any other line starting with '['
            // closes it, and inside it the first URL=value line with a non-empty value wins. For
            // example, the lines [壳子url] and url = X give X. Any error while reading the file
            // keeps the default address.
            try
            {
                string versionTxtPath = Path.Combine(pluginPath, "version.txt");
                if (File.Exists(versionTxtPath))
                {
                    string[] lines = File.ReadAllLines(versionTxtPath, Encoding.UTF8);
                    bool inShellSection = false;
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        if (line.Equals("[壳子url]", StringComparison.OrdinalIgnoreCase))
                        {
                            inShellSection = true;
                        }
                        else if (line.StartsWith("["))
                        {
                            inShellSection = false;
                        }
                        else if (inShellSection)
                        {
                            int eqIndex = line.IndexOf('=');
                            // Requiring eqIndex > 0 skips lines without '=' and lines that begin
                            // with '=', since those have no key.
                            if (eqIndex > 0)
                            {
                                string key = line.Substring(0, eqIndex).Trim();
                                if (key.Equals("URL", StringComparison.OrdinalIgnoreCase))
                                {
                                    string urlVal = line.Substring(eqIndex + 1).Trim();
                                    if (!string.IsNullOrEmpty(urlVal))
                                    {
                                        releaseInfoUrl = urlVal;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }


            try
            {
                // A new client is used for each request, with a 15-second timeout. GetStringAsync
                // throws on a failed request or a non-success status, which lands in the catch
                // below; the plugin fields are then left as they were, and the base library check
                // still runs.
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; BEVC++-Updater/1.0)");
                    client.Timeout = System.TimeSpan.FromSeconds(15);

                    string jsonResp = await client.GetStringAsync(releaseInfoUrl);
                    if (!string.IsNullOrEmpty(jsonResp))
                    {
                        var serializer = new JavaScriptSerializer();
                        // The response is read as a JSON object. tag_name, download_url and body
                        // are taken when present; a missing tag gives the placeholder text, and
                        // missing address or notes give empty strings.
                        var releaseDict = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonResp);
                        string remoteTagName = releaseDict != null && releaseDict.ContainsKey("tag_name") ? releaseDict["tag_name"].ToString() : "未安装";
                        string remoteVsixDownloadUrl = releaseDict != null && releaseDict.ContainsKey("download_url") ? releaseDict["download_url"].ToString() : "";
                        string remoteBody = releaseDict != null && releaseDict.ContainsKey("body") ? releaseDict["body"].ToString() : "";

                        _pluginInfo.RemoteVersion = remoteTagName;
                        _pluginInfo.DownloadUrl = remoteVsixDownloadUrl;
                        _pluginInfo.LogText = remoteBody;

                        string vsixFilename = "";
                        if (!string.IsNullOrEmpty(remoteVsixDownloadUrl))
                        {
                            // The file name is the text after the last '/' of the download
                            // address, passed through CleanFilename; for a/b/pkg.vsix that is
                            // pkg.vsix. An address with no '/', or one ending in '/', yields no
                            // name, so the name is built from the tag plus .vsix instead.
                            int slashIndex = remoteVsixDownloadUrl.LastIndexOf('/');
                            if (slashIndex >= 0 && slashIndex < remoteVsixDownloadUrl.Length - 1)
                            {
                                vsixFilename = CleanFilename(remoteVsixDownloadUrl.Substring(slashIndex + 1));
                            }
                        }

                        if (string.IsNullOrEmpty(vsixFilename) || string.IsNullOrWhiteSpace(vsixFilename))
                        {
                            vsixFilename = CleanFilename("BEVC++_" + remoteTagName + ".vsix");
                        }
                        _pluginInfo.Filename = vsixFilename;

                        LogMessage($"  • 远程版本: {remoteTagName}");
                        if (!string.IsNullOrEmpty(remoteVsixDownloadUrl))
                        {
                            LogMessage($"  • 下载地址: {remoteVsixDownloadUrl}");
                        }

                        // HasUpdate is only ever set to true in this file. When IsRemoteNewer says
                        // the remote tag is not newer, the flag keeps its prior value.
                        if (IsRemoteNewer(localVsixVersion, remoteTagName))
                        {
                            _pluginInfo.HasUpdate = true;
                            LogMessage("更新内容:");
                            if (!string.IsNullOrEmpty(remoteBody))
                            {
                                LogMessage($"  {remoteBody}");
                            }
                        }
                        else
                        {
                            LogMessage($"ℹ️ 远程版本 ({localVsixVersion}) 与本地版本相同，无需更新。");
                        }
                    }
                    else
                    {
                        LogMessage("❌ 从 RenveDor 账户获取连接失败");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ 拉取远程账户版本失败: {ex.Message}");
            }

            LogMessage("\n" + new string('=', 40) + "\n");

            // 3. 本地 BaseLib 版本
            LogMessage("\n==================== Base Library(Plus) ====================");
            LogMessage("版本获取源: RenveDor 账户");
            // The local base library version is read from a header under
            // include\safeReport\safeReport inside the plugin folder.
            var safpath = Path.Combine(pluginPath, "include", "safeReport", "safeReport", "safeReport.h");
            string localBaseLibVersion = GetLocalBaseLibVersion(safpath);
            _baseLibInfo.LocalVersion = localBaseLibVersion;
            LogMessage($"  • 本地版本: {localBaseLibVersion}");

            // 4. 远程 BaseLib 版本
            try
            {
                // This request has its own try block, so a failed core-package fetch above does
                // not stop this check, and a failure here leaves the plugin results untouched.
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; BEVC++-Updater/1.0)");
                    client.DefaultRequestHeaders.Accept.ParseAdd("text/plain, text/html");
                    client.Timeout = System.TimeSpan.FromSeconds(15);

                    string respBody = await client.GetStringAsync("https://updates.example/baselib/version.js");
                    if (!string.IsNullOrEmpty(respBody))
                    {
                        // Regex 提取
                        string remoteVersion = "";
                        // Each value is pulled out with a case-insensitive pattern for a name
                        // followed by a double-quoted string. v_num and base_up use '=',
                        // download_url uses ':', and in the address the escaped slashes \/ are
                        // turned back into /.
                        var matchVnum = Regex.Match(respBody, @"(?i)v_num\s*=\s*[""]([^""]+)[""]");
                        if (matchVnum.Success) remoteVersion = matchVnum.Groups[1].Value;

                        string remoteUpdate = "";
                        var matchBaseUp = Regex.Match(respBody, @"(?i)base_up\s*=\s*[""]([^""]+)[""]");
                        if (matchBaseUp.Success) remoteUpdate = matchBaseUp.Groups[1].Value;

                        string remoteDownloadUrl = "";
                        var matchDownloadUrl = Regex.Match(respBody, @"(?i)download_url:\s*[""]([^""]+)[""]");
                        if (matchDownloadUrl.Success) remoteDownloadUrl = matchDownloadUrl.Groups[1].Value.Replace("\\/", "/");

                        string remoteLogText = "";
                        // The notes are everything after content: up to the first comma that is
                        // followed by a line break and _technical_ID, and (?s) lets the lazy match
                        // span several lines. Escape sequences are then turned into real
                        // characters, with \r\n handled before \n so that a Windows line break
                        // becomes one newline, and doubled backslashes handled last.
                        var matchLogText = Regex.Match(respBody, @"(?s)content:\s*(.*?)(?=,\s*\r?\n\s*_technical_ID)");
                        if (matchLogText.Success)
                        {
                            remoteLogText = matchLogText.Groups[1].Value;
                            // 清洗 Javascript 格式字符
                            remoteLogText = remoteLogText.Replace("\\r\\n", "\n")
                                                        .Replace("\\n", "\n")
                                                        .Replace("\\t", "\t")
                                                        .Replace("\\'", "'")
                                                        .Replace("\\\"", "\"")
                                                        .Replace("\\\\", "\\");
                        }

                        // v_num takes precedence, and base_up is used only when v_num is missing
                        // or empty. The same value names the download, so version 3.2 gives
                        // CleanFilename("3.2") followed by .exe.
                        string actualVersion = !string.IsNullOrEmpty(remoteVersion) ? remoteVersion : remoteUpdate;

                        _baseLibInfo.RemoteVersion = actualVersion;
                        _baseLibInfo.LogText = remoteLogText;
                        _baseLibInfo.DownloadUrl = remoteDownloadUrl;
                        _baseLibInfo.Filename = CleanFilename(actualVersion) + ".exe";

                        LogMessage($"  • 远程版本: {actualVersion}");
                        if (!string.IsNullOrEmpty(remoteDownloadUrl))
                        {
                            LogMessage($"  • 下载地址: {remoteDownloadUrl}");
                        }

                        if (IsRemoteNewer(localBaseLibVersion, actualVersion))
                        {
                            _baseLibInfo.HasUpdate = true;
                            LogMessage("更新内容:");
                            LogMessage($"  {remoteLogText}");
                        }
                        else
                        {
                            LogMessage($"ℹ️ 远程版本 ({localBaseLibVersion}) 与本地版本相同，无需更新。");
                        }
                    }
                    else
                    {
                        LogMessage("❌ 从 RenveDor 账户获取连接失败");
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage($"❌ 拉取 Base Library 远端信息失败: {ex.Message}");
            }

            LogMessage("\n" + new string('=', 60) + "\n");
            // Final state is set after both checks. The start button is enabled when either item
            // has an update, and each check box is enabled and pre-checked exactly when its own
            // item has one.
            if (!_baseLibInfo.HasUpdate && !_pluginInfo.HasUpdate)
            {
                LogMessage("当前已是最新版本，无需执行更新操作。");
                StartButton.IsEnabled = false;
            }
            else
            {
                LogMessage("请确认下方更新项，点击开始更新执行下载替换任务。");
                StartButton.IsEnabled = true;
            }

            // 默认核选更新项
            if (_baseLibInfo.HasUpdate)
            {
                BaseLibCheckBox.IsEnabled = true;
                BaseLibCheckBox.IsChecked = true;
            }
            else
            {
                BaseLibCheckBox.IsEnabled = false;
                BaseLibCheckBox.IsChecked = false;
            }

            if (_pluginInfo.HasUpdate)
            {
                PluginCheckBox.IsEnabled = true;
                PluginCheckBox.IsChecked = true;
            }
            else
            {
                PluginCheckBox.IsEnabled = false;
                PluginCheckBox.IsChecked = false;
            }
        }

        /// <summary>
        /// 向浮窗输出追加日志
        /// </summary>
        private void LogMessage(string message)
        {
            // BeginInvoke queues the append instead of running it at once, so callers on any
            // thread are not blocked. Messages queued at the same priority are applied in the
            // order they were queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LogTextBox.AppendText(message + "\n");
                LogTextBox.ScrollToEnd();
            }));
        }

        /// <summary>
        /// 实时更新下载进度条与状态
        /// </summary>
        private void ReportProgress(double percent, long downloaded, long total)
        {
            // Called once per buffer read, so many updates are queued, and the bar takes percent
            // directly on a 0–100 scale. When total is not positive, only the downloaded size is
            // shown.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                DownloadProgressBar.Value = percent;
                if (total > 0)
                {
                    ProgressTextBlock.Text = $"{percent:F1}% ({FormatBytes(downloaded)} / {FormatBytes(total)})";
                }
                else
                {
                    ProgressTextBlock.Text = $"已下载 {FormatBytes(downloaded)}";
                }
            }));
        }

        /// <summary>
        /// 格式化文件大小
        /// </summary>
        private string FormatBytes(long bytes)
        {
            // Thresholds use 1024: 500 gives 500 B, 1536 gives 1.5 KB, and 1048576 gives 1.0 MB.
            // Anything below 1024 is shown as whole bytes.
            if (bytes >= 1024 * 1024)
            {
                return $"{bytes / 1024.0 / 1024.0:F1} MB";
            }
            else if (bytes >= 1024)
            {
                return $"{bytes / 1024.0:F1} KB";
            }
            return $"{bytes} B";
        }

        /// <summary>
        /// 开始按钮事件：执行强力更新
        /// </summary>
        private async void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag, not only the disabled button, keeps a second run from starting while one
            // is active.
            if (_isDownloading)
            {
                return;
            }

            // IsChecked is a nullable bool, so comparing with true treats the null (indeterminate)
            // state as unchecked.
            bool updateBaseLib = BaseLibCheckBox.IsChecked == true;
            bool updatePlugin = PluginCheckBox.IsChecked == true;

            if (!updateBaseLib && !updatePlugin)
            {
                MessageBox.Show("请至少勾选一项更新项！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // From here until one of the exits below, the window is in downloading mode. Inputs
            // are disabled, the cancel button becomes a cancel action, and a new token source is
            // created for this run.
            _isDownloading = true;
            StartButton.IsEnabled = false;
            BaseLibCheckBox.IsEnabled = false;
            PluginCheckBox.IsEnabled = false;
            CancelButton.Content = "取消下载";
            _cancellationTokenSource = new CancellationTokenSource();

            string updateDir = Path.Combine(GlobalConfig.PluginPath, "BEVC_Updates");

            try
            {
                // 创建本地下载目录
                if (!Directory.Exists(updateDir)) Directory.CreateDirectory(updateDir);

                // An item is downloaded only when it is both checked and flagged as having an
                // update. The base library goes first, and the core package is tried only if that
                // succeeded, so one failure ends the run.
                bool success = true;

                // 下载 BaseLib
                if (updateBaseLib && _baseLibInfo.HasUpdate)
                {
                    LogMessage("\n==================== 执行 Base Library 更新 ====================");
                    bool libOk = await DownloadFileAsync(
                        _baseLibInfo.DownloadUrl,
                        _baseLibInfo.Filename,
                        updateDir,
                        _cancellationTokenSource.Token
                    );
                    if (!libOk) success = false;
                }

                // 下载 Core Package
                if (updatePlugin && _pluginInfo.HasUpdate && success)
                {
                    LogMessage("\n==================== 执行核心代码包更新 ====================");
                    bool pluginOk = await DownloadFileAsync(
                        _pluginInfo.DownloadUrl,
                        _pluginInfo.Filename,
                        updateDir,
                        _cancellationTokenSource.Token
                    );
                    if (!pluginOk) success = false;
                }

                if (success)
                {
                    LogMessage("\n✅ 下载任务全部完成！");
                    LogMessage($"文件已下载至: {updateDir}");
                    LogMessage("双击对应 EXE 文件开始一键解压覆盖更新！");

                    // 打开本地下载目录
                    try
                    {
                        // The folder path is quoted so that spaces survive. A failure to open it
                        // is only logged, and the run still counts as complete.
                        System.Diagnostics.Process.Start("explorer.exe", $"\"{updateDir}\"");
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"尝试打开本地下载目录失败: {ex.Message}");
                    }

                    // With _isDownloading cleared, the cancel button now closes the window. The
                    // start button stays disabled, so the same run cannot be repeated.
                    CancelButton.Content = "关闭窗口";
                    _isDownloading = false;
                }
                else
                {
                    // On failure, the start button and every check box whose item has an update
                    // are re-enabled, so the user can retry.
                    LogMessage("\n❌ 下载发生错误或已被取消。");
                    StartButton.IsEnabled = true;
                    if (_baseLibInfo.HasUpdate) BaseLibCheckBox.IsEnabled = true;
                    if (_pluginInfo.HasUpdate) PluginCheckBox.IsEnabled = true;
                    _isDownloading = false;
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when DownloadFileAsync rethrows after the token was cancelled. The
                // controls are restored the same way as after a failed download.
                LogMessage("\n⚠️ 下载已被用户取消。");
                StartButton.IsEnabled = true;
                if (_baseLibInfo.HasUpdate) BaseLibCheckBox.IsEnabled = true;
                if (_pluginInfo.HasUpdate) PluginCheckBox.IsEnabled = true;
                _isDownloading = false;
            }
            catch (Exception ex)
            {
                // Catches anything else, such as an error creating the download folder, and
                // restores the controls for another try.
                LogMessage($"\n❌ 更新过程中发生异常: {ex.Message}");
                StartButton.IsEnabled = true;
                if (_baseLibInfo.HasUpdate) BaseLibCheckBox.IsEnabled = true;
                if (_pluginInfo.HasUpdate) PluginCheckBox.IsEnabled = true;
                _isDownloading = false;
            }
        }

        /// <summary>
        /// 执行实际的异步串流下载
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string filename, string updateDir, CancellationToken cancellationToken)
        {
            // Streams one file into a .download file in the update folder and moves it to its
            // final name only after the whole body has been read. A transfer that breaks off
            // therefore leaves nothing under the final name.
            string targetPath = Path.Combine(updateDir, filename);
            string tempPath = targetPath + ".download";

            try
            {
                // The base path gets exactly one trailing separator before the prefix test. A name
                // like ..\x.exe, which resolves outside the folder, is rejected, and so is a
                // sibling folder whose name merely starts with the same text, such as
                // BEVC_Updates2.
                string baseDir = Path.GetFullPath(updateDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullTargetPath = Path.GetFullPath(targetPath);
                if (string.IsNullOrWhiteSpace(filename) || !fullTargetPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    LogMessage($"❌ 下载 {filename} 失败: 文件名无效");
                    return false;
                }

                var request = (HttpWebRequest)WebRequest.Create(url);
                request.UserAgent = "Mozilla/5.0 (compatible; BEVC++-Updater/1.0)";
                request.Timeout = 30000;

                // 处理取消
                using (cancellationToken.Register(() => request.Abort()))
                {
                    // The registration aborts the request if the token is cancelled while waiting
                    // for the response or reading the body. Disposing it after the block keeps a
                    // later cancel from touching a finished request.
                    using (WebResponse response = await request.GetResponseAsync())
                    using (Stream responseStream = response.GetResponseStream())
                    {
                        // ContentLength is -1 when the server sends no length. In that case
                        // percent stays 0 and progress shows only the bytes received.
                        long totalBytes = response.ContentLength;
                        long downloadedBytes = 0;
                        byte[] buffer = new byte[8192];
                        int bytesRead;

                        using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            while ((bytesRead = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            {
                                // Checked again after each read, so no further chunk is written
                                // once cancellation has been requested.
                                cancellationToken.ThrowIfCancellationRequested();
                                await fs.WriteAsync(buffer, 0, bytesRead, cancellationToken);

                                downloadedBytes += bytesRead;
                                double percent = totalBytes > 0 ? (double)downloadedBytes / totalBytes * 100 : 0;
                                ReportProgress(percent, downloadedBytes, totalBytes);
                            }
                        }

                        // The final report uses the byte count as the total. 2,048,000 bytes gives
                        // 100.0% (2.0 MB / 2.0 MB); an empty body gives a total of 0 and shows
                        // only the downloaded size.
                        ReportProgress(100, downloadedBytes, downloadedBytes);
                    }
                }

                // 如果进度下载成功，重命名为最终文件
                if (File.Exists(targetPath))
                {
                    // File.Move throws when the destination already exists, so an older copy with
                    // the same name is deleted first.
                    File.Delete(targetPath);
                }
                File.Move(tempPath, targetPath);

                LogMessage($"✅ 下载完成: {filename}");
                return true;
            }
            catch (Exception ex)
            {
                // Any failure after cancellation, including the exception caused by request.Abort,
                // is rethrown as OperationCanceledException so that StartButton_Click reports a
                // cancel instead of an error. Other failures are logged, remove the temporary file
                // and return false.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                LogMessage($"❌ 下载 {filename} 失败: {ex.Message}");
                // 清理残余临时文件
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// 取消或关闭按钮事件
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading)
            {
                // Cancelling the token triggers the abort registered in DownloadFileAsync and also
                // ends its pending reads and writes.
                _cancellationTokenSource?.Cancel();
            }
            else
            {
                // Reached when no run is active, whether before any download or after a finished,
                // failed or cancelled one.
                this.Close();
            }
        }
    }
}
