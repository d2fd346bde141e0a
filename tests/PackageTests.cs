using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The update check's version reading and comparison (UpdateVersions, which the package's
    /// CheckForUpdatesAsync and UpdateWindow both call).
    /// </summary>
    public class PackageTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "PackageTests_" + Guid.NewGuid().ToString("N"));

        public PackageTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void RemoteIsNewerOnlyByNumericComponents()
        {
            Assert.True(UpdateVersions.IsRemoteNewer("1.2.3", "v1.2.4"));
            Assert.True(UpdateVersions.IsRemoteNewer("1.9.9", "1.10.0"));
            Assert.False(UpdateVersions.IsRemoteNewer("2.0.0", "1.99.99"));
            Assert.False(UpdateVersions.IsRemoteNewer("1.2.3", "1.2.3"));
            // Nothing installed reads as 0.0.0, so any real remote version is newer.
            Assert.True(UpdateVersions.IsRemoteNewer("未安装", "0.0.1"));
        }

        [Fact]
        public void BaseLibVersionIsReadFromTheHeader()
        {
            string header = Path.Combine(dir, "safeReport.h");
            File.WriteAllText(header, "#pragma once\nconst char* BASELIB_VERSION = \"1.0.0\";\nconst char* PLUGIN_VERSION = \" 2.5.1 \";\n", Encoding.UTF8);
            Assert.Equal("2.5.1", UpdateVersions.GetLocalBaseLibVersion(header));

            File.WriteAllText(header, "BASELIB_VERSION = \"3.1\"", Encoding.UTF8);
            Assert.Equal("3.1", UpdateVersions.GetLocalBaseLibVersion(header));

            Assert.Equal("未安装", UpdateVersions.GetLocalBaseLibVersion(Path.Combine(dir, "missing.h")));
        }

        [Fact]
        public void PluginVersionIsReadFromVersionCsInTheVsix()
        {
            string vsix = Path.Combine(dir, "BEVC++.vsix");
            WriteZip(vsix, "Version.cs", "class V { const string ShellVersion = \"4.2.0\"; const string Version = \"9.9.9\"; }");
            Assert.Equal("4.2.0", UpdateVersions.GetLocalVsixVersion(vsix));

            WriteZip(vsix, "Other.cs", "const string ShellVersion = \"4.2.0\";");
            Assert.Equal("未安装", UpdateVersions.GetLocalVsixVersion(vsix));

            File.WriteAllText(vsix, "not a zip");
            Assert.Equal("未安装", UpdateVersions.GetLocalVsixVersion(vsix));
        }

        private static void WriteZip(string path, string entryName, string content)
        {
            File.Delete(path);
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(entryName).Open(), new UTF8Encoding(false)))
                writer.Write(content);
        }
    }
}
