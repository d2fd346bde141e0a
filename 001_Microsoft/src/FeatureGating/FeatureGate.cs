using Microsoft.Samples.VisualStudio.IDE.ToolWindow;

namespace FeatureGating
{
    /// <summary>
    /// The option that turns on the editor's line re-formatting: InterruptVsAutoCompile in the
    /// plugin's config.ini, which the package's option menu toggles. The file is read once;
    /// ResetCache makes the next call read it again.
    /// </summary>
    internal static class FeatureGate
    {
        private static bool? enabled;

        public static bool IsEnabled()
        {
            if (enabled == null)
            {
                enabled = PackageToolWindow.IsPluginFlagEnabled();
            }

            return enabled.Value;
        }

        public static void ResetCache()
        {
            enabled = null;
        }
    }
}
