/*
 * Holds the result of an update check in a plain property bag, and adds a package method that
 * waits three seconds and then calls CheckForUpdatesAsync with false, but only if
 * IsSettingNotDisabled returns true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.XPath;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.Win32;
using Stream = System.IO.Stream;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// All properties are unvalidated auto-properties, so the strings stay null and HasUpdate stays
    /// false until set.
    /// </summary>
    public class BaseLibUpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string LocalVersion { get; set; }
        public string RemoteVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Filename { get; set; }
        public string LogText { get; set; }
    }

    public partial class PackageToolWindow : AsyncPackage
    {
        /// <summary>
        /// The delay is awaited, so no thread is blocked, and the returned task completes only
        /// after any check finishes.
        /// </summary>
        private async Task CheckForUpdatesAfterDelayAsync()
        {
            await Task.Delay(3000);
            // The setting is read after the delay, so a change made during those three seconds
            // takes effect.
            if (IsSettingNotDisabled())
            {
                await CheckForUpdatesAsync(false);
            }
        }
    }
}
