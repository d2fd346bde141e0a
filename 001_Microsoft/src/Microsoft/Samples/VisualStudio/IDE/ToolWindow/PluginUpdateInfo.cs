/*
 * Plain data holder for an update check's result: whether an update exists, both versions,
 * download location, file name and log text.
 */
namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public class PluginUpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string LocalVersion { get; set; }
        public string RemoteVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Filename { get; set; }
        public string LogText { get; set; }
    }
}
