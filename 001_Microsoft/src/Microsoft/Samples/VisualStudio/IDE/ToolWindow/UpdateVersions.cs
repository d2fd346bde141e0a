using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// UpdateWindow's version helpers, apart from the WPF window so that they load without WPF.
    /// </summary>
    public static class UpdateVersions
    {
        /// <summary>
        /// 解析版本号为大、中、小三段整型
        /// </summary>
        public static Tuple<int, int, int> ParseVersionCustom(string versionStr)
        {
            if (string.IsNullOrEmpty(versionStr)) return Tuple.Create(0, 0, 0);

            var match = Regex.Match(versionStr, @"\d+(\.\d+)*");
            if (!match.Success) return Tuple.Create(0, 0, 0);

            var parts = match.Value.Split('.');
            int major = 0, minor = 0, patch = 0;
            if (parts.Length > 0) int.TryParse(parts[0], out major);
            if (parts.Length > 1) int.TryParse(parts[1], out minor);
            if (parts.Length > 2) int.TryParse(parts[2], out patch);

            return Tuple.Create(major, minor, patch);
        }

        /// <summary>
        /// 判断远程版本是否比本地版本新
        /// </summary>
        public static bool IsRemoteNewer(string local, string remote)
        {
            var localTuple = ParseVersionCustom(local);
            var remoteTuple = ParseVersionCustom(remote);

            if (remoteTuple.Item1 != localTuple.Item1)
                return remoteTuple.Item1 > localTuple.Item1;
            if (remoteTuple.Item2 != localTuple.Item2)
                return remoteTuple.Item2 > localTuple.Item2;
            return remoteTuple.Item3 > localTuple.Item3;
        }

        /// <summary>
        /// 清理文件名
        /// </summary>
        public static string CleanFilename(string name)
        {
            return Regex.Replace(name, @"[<>:""/\\|?*]", "_").Trim(new char[] { ' ', '.' });
        }

        /// <summary>
        /// 获取本地 VSIX 壳子包版本
        /// </summary>
        public static string GetLocalVsixVersion(string vsixPath)
        {
            if (!File.Exists(vsixPath)) return "未安装";
            try
            {
                using (var archive = ZipFile.OpenRead(vsixPath))
                {
                    var entry = archive.GetEntry("Version.cs");
                    if (entry != null)
                    {
                        using (var stream = entry.Open())
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                        {
                            string content = reader.ReadToEnd();
                            var match = Regex.Match(content, @"ShellVersion\s*=\s*""([^""]+)""");
                            if (match.Success) return match.Groups[1].Value.Trim();
                            match = Regex.Match(content, @"Version\s*=\s*""([^""]+)""");
                            if (match.Success) return match.Groups[1].Value.Trim();
                        }
                    }
                }
            }
            catch (Exception) { }
            return "未安装";
        }

        /// <summary>
        /// 获取本地 BaseLib 版本
        /// </summary>
        public static string GetLocalBaseLibVersion(string headerPath)
        {
            if (!File.Exists(headerPath)) return "未安装";
            try
            {
                string content = "";
                try
                {
                    content = File.ReadAllText(headerPath, Encoding.UTF8);
                }
                catch
                {
                    content = File.ReadAllText(headerPath, Encoding.Default);
                }
                var match = Regex.Match(content, @"PLUGIN_VERSION\s*=\s*""([^""]+)""");
                if (match.Success) return match.Groups[1].Value.Trim();
                match = Regex.Match(content, @"BASELIB_VERSION\s*=\s*""([^""]+)""");
                if (match.Success) return match.Groups[1].Value.Trim();
            }
            catch (Exception) { }
            return "未安装";
        }
    }
}
