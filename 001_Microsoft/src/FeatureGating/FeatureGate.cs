using System;
using System.IO;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;

namespace FeatureGating
{
    /// <summary>
    /// The option that turns on the editor's line re-formatting: InterruptVsAutoCompile in the
    /// [AutoConfig] section of the plugin's config.ini, which the package's option menu toggles.
    /// The file is read once; ResetCache makes the next call read it again.
    /// </summary>
    internal static class FeatureGate
    {
        private static bool? enabled;

        public static bool IsEnabled()
        {
            if (enabled == null)
            {
                enabled = ReadFlag();
            }

            return enabled.Value;
        }

        public static void ResetCache()
        {
            enabled = null;
        }

        // Read as the option menu reads it: only "1" or "true" (any case) turns the option on, and
        // a missing path, file, section or key, or a read error, all mean off.
        private static bool ReadFlag()
        {
            try
            {
                string pluginPath = GlobalConfig.PluginPath;
                if (string.IsNullOrEmpty(pluginPath))
                {
                    return false;
                }

                string configFile = Path.Combine(pluginPath, "config.ini");
                if (!File.Exists(configFile))
                {
                    return false;
                }

                bool inAutoConfigSection = false;
                foreach (string line in File.ReadAllLines(configFile, System.Text.Encoding.UTF8))
                {
                    string trimmedLine = line.Trim();
                    if (trimmedLine.StartsWith("["))
                    {
                        inAutoConfigSection = trimmedLine.Equals("[AutoConfig]", StringComparison.OrdinalIgnoreCase);
                        continue;
                    }

                    int equalIndex = trimmedLine.IndexOf('=');
                    if (inAutoConfigSection && equalIndex > 0 &&
                        trimmedLine.Substring(0, equalIndex).Trim().Equals("InterruptVsAutoCompile", StringComparison.OrdinalIgnoreCase))
                    {
                        string value = trimmedLine.Substring(equalIndex + 1).Trim();
                        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
