/*
 * Runs a console probe that either serves a named pipe or loads UI plugin DLL metadata from a
 * plugin directory, prints it, encodes it as a binary FB buffer and checks the round trip. Main
 * parses the arguments into Options and resolves the plugin directory through GlobalConfig: a
 * command-line override wins, otherwise the current user's registry is read, 32-bit view before
 * 64-bit. The directory goes to HostServer or to UiLibraryMetadataLoader, which fills a
 * HostCatalog of library, component and property records that PrintCatalog walks and
 * CatalogFbSerializer encodes. The optional window smoke test runs inside the loader's using
 * block, while the loader it is given is still undisposed. Exit code 0 means success or help, 1
 * any exception, and 2 no components found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // UTF-8 output lets the non-ASCII error and help texts print as written.
            Console.OutputEncoding = Encoding.UTF8;
            // Routes Trace output to the console, and AutoFlush writes each trace line at once so
            // it interleaves in order with Console.WriteLine output.
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            Trace.AutoFlush = true;

            try
            {
                var options = ParseOptions(args);
                if (options.ShowHelp)
                {
                    PrintUsage();
                    return 0;
                }

                // The override must be applied before PluginPath is read on the next line, because
                // the getter caches the first non-blank value it finds.
                if (!string.IsNullOrWhiteSpace(options.PluginPath))
                    GlobalConfig.SetPluginPath(options.PluginPath);

                string pluginRoot = GlobalConfig.PluginPath;
                HostCatalog catalog;
                // Pipe mode returns the server's exit code and skips the whole probe, so catalog
                // is never assigned on that path.
                if (!string.IsNullOrEmpty(options.PipeName))
                {
                    using (HostServer server = new HostServer(
                        options.PipeName, pluginRoot, options.ParentProcessId, Console.WriteLine))
                        return server.Run();
                }

                Console.WriteLine("BEWin32.host metadata probe");
                Console.WriteLine("Process bitness : " + (IntPtr.Size * 8) + "-bit");
                Console.WriteLine("Framework       : " + Environment.Version);
                Console.WriteLine("Plugin path     : " + (pluginRoot ?? "(null)"));
                Console.WriteLine();

                using (var loader = new UiLibraryMetadataLoader(Console.WriteLine))
                {
                    catalog = loader.Load(pluginRoot);
                    PrintCatalog(catalog, options.Verbose);

                    // Any exception thrown by serialization or round-trip validation lands in the
                    // catch below and turns the run into exit code 1.
                    byte[] fb = CatalogFbSerializer.Serialize(catalog);
                    CatalogFbSerializer.ValidateRoundTrip(fb, catalog);

                    Console.WriteLine();
                    Console.WriteLine("FB round-trip   : OK (" + fb.Length + " bytes)");
                    if (!string.IsNullOrWhiteSpace(options.FbOutput))
                    {
                        // A relative path resolves against the current directory; the parent is
                        // created first so that WriteAllBytes does not fail on a missing folder,
                        // and it is skipped when GetDirectoryName yields null or empty for a root
                        // path.
                        string output = Path.GetFullPath(options.FbOutput);
                        string parent = Path.GetDirectoryName(output);
                        if (!string.IsNullOrEmpty(parent))
                            Directory.CreateDirectory(parent);
                        File.WriteAllBytes(output, fb);
                        Console.WriteLine("FB output       : " + output);
                    }

                    if (options.WindowSmoke)
                        RunWindowSmoke(loader, catalog);
                }

                // Checked after the loader is disposed, using only the managed lists in catalog;
                // the FB file may already have been written even when this returns 2.
                if (catalog.ComponentCount == 0)
                {
                    Console.Error.WriteLine("没有解析到任何组件。");
                    return 2;
                }

                Console.WriteLine("Probe result    : SUCCESS");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine();
                Console.Error.WriteLine("Probe result    : FAILED");
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Prints totals first, then one block per library; property lines are printed only when
        /// verbose is set.
        /// </summary>
        private static void PrintCatalog(HostCatalog catalog, bool verbose)
        {
            Console.WriteLine();
            Console.WriteLine("=== Catalog ===");
            Console.WriteLine("DLLs            : " + catalog.Libraries.Count);
            Console.WriteLine("Components      : " + catalog.ComponentCount);
            Console.WriteLine("Properties      : " + catalog.PropertyCount);
            Console.WriteLine("CBytes exports  : " + (catalog.CoreCBytesAvailable ? "complete" : "missing"));
            Console.WriteLine("Design mode     : " + (catalog.SetDesignModeAvailable ? "available" : "missing"));

            foreach (UiLibraryInfo library in catalog.Libraries)
            {
                Console.WriteLine();
                Console.WriteLine("[DLL] " + library.FileName);
                Console.WriteLine("  loaded/meta   : " + library.ModuleLoaded + "/" + library.MetadataLoaded);
                if (!string.IsNullOrEmpty(library.Error))
                    Console.WriteLine("  error         : " + library.Error);
                Console.WriteLine("  module/group  : " + library.ModuleName + " / " + library.GroupName);
                Console.WriteLine("  sdk/author    : " + library.SdkMajor + "." + library.SdkMinor + " / " + library.Author);
                // CBytes is reported true only when all four of New, GetPointer, Free and CopyFrom
                // are exported; HasCBytesNew2 takes no part in it.
                Console.WriteLine("  exports       : UI_Info=" + library.HasUiInfo +
                    ", CBytes=" + (library.HasCBytesNew && library.HasCBytesGetPointer &&
                    library.HasCBytesFree && library.HasCBytesCopyFrom) +
                    ", UI_SetDesignMode=" + library.HasSetDesignMode);

                foreach (UiComponentInfo component in library.Components)
                {
                    // The icon column shows the byte length of IconData, or 0 when it is null.
                    Console.WriteLine("  [Component] " + component.Name +
                        " | group=" + component.GroupName +
                        " | type=" + component.ComponentType +
                        " | icon=" + (component.IconData == null ? 0 : component.IconData.Length) +
                        " | props=" + component.Properties.Count +
                        " | create/set/interact=" + component.HasCreateFunction + "/" +
                        component.HasSetPropertyFunction + "/" + component.HasEditorFunction);

                    if (!verbose) continue;

                    foreach (UiPropertyInfo property in component.Properties)
                    {
                        Console.WriteLine("    [Property] #" + property.Index + " " + property.Name +
                            " | type=" + property.Type +
                            " | nullable=" + property.Nullable +
                            " | child=" + property.Child +
                            " | default=" + property.GetDefaultValueString() +
                            (string.IsNullOrEmpty(property.EnumValues) ? "" : " | enum=" + property.EnumValues));
                    }
                }
            }
        }

        private static void RunWindowSmoke(UiLibraryMetadataLoader loader, HostCatalog catalog)
        {
            // The loop does not stop at the first match, so the last component named "窗口" across
            // all libraries is the one tested.
            UiComponentInfo window = null;
            foreach (UiLibraryInfo library in catalog.Libraries)
                foreach (UiComponentInfo component in library.Components)
                    if (component.Name == "窗口") window = component;
            if (window == null || !window.HasCreateFunction)
                throw new InvalidDataException("窗口组件或 fn创建 不可用。");

            // The same fixed window id is passed to Build, Create, Resize and Destroy, which ties
            // the four calls to one window; if Create or Resize throws, Destroy is skipped but the
            // using block still disposes the manager.
            using (var manager = new NativeWindowManager(loader, delegate { }, Console.WriteLine))
            {
                // A no-op delegate is handed to the manager, so whatever it reports through that
                // parameter is ignored during the smoke test.
                byte[] call = HostWindowParameterBuilder.Build(window, "__BEWin32HostSmoke");
                IntPtr hwnd = manager.Create("__BEWin32HostSmoke", "窗口", call, null);
                if (hwnd == IntPtr.Zero)
                    throw new InvalidOperationException("x86 Host 窗口创建测试失败。");
                if (!manager.Resize("__BEWin32HostSmoke", 10, 10, 380, 250))
                    throw new InvalidOperationException("x86 Host 窗口尺寸测试失败。");
                manager.Destroy("__BEWin32HostSmoke");
                Console.WriteLine("Window smoke    : OK (create/subclass/resize/destroy)");
            }
        }

        /// <summary>
        /// Value-taking flags only match when another argument follows; otherwise they fall through
        /// to the final else. For example, ["--pipe"] gives i + 1 = 1, which is not less than 1, so
        /// an ArgumentException is thrown. A repeated flag overwrites the earlier value, and --help
        /// does not stop parsing, so a later unknown argument still throws.
        /// </summary>
        private static Options ParseOptions(string[] args)
        {
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "--plugin-path" && i + 1 < args.Length)
                    options.PluginPath = args[++i];
                else if (arg == "--fb-output" && i + 1 < args.Length)
                    options.FbOutput = args[++i];
                else if (arg == "--verbose")
                    options.Verbose = true;
                else if (arg == "--window-smoke")
                    options.WindowSmoke = true;
                else if (arg == "--pipe" && i + 1 < args.Length)
                    options.PipeName = args[++i];
                else if (arg == "--parent-pid" && i + 1 < args.Length)
                    options.ParentProcessId = int.Parse(args[++i]);
                else if (arg == "--help" || arg == "-h" || arg == "/?")
                    options.ShowHelp = true;
                else
                    throw new ArgumentException("未知或缺少参数值：" + arg);
            }
            return options;
        }

        private static void PrintUsage()
        {
            Console.WriteLine("BEWin32.host.exe [options]");
            Console.WriteLine("  --plugin-path <dir>  覆盖注册表中的插件安装路径");
            Console.WriteLine("  --fb-output <file>   将完整元数据目录写为嵌套 FB 二进制");
            Console.WriteLine("  --verbose            输出每个属性的详细信息");
            Console.WriteLine("  --window-smoke       创建、子类化、缩放并销毁真实 DLL 窗口");
            Console.WriteLine("  --pipe <name>        启动命名管道宿主服务");
            Console.WriteLine("  --parent-pid <pid>   父 VS 进程退出时自动结束");
            Console.WriteLine("  --help               显示帮助");
        }

        /// <summary>
        /// ParentProcessId stays 0 when --parent-pid is absent, and every string stays null when
        /// its flag is absent.
        /// </summary>
        private sealed class Options
        {
            public string PluginPath;
            public string FbOutput;
            public string PipeName;
            public int ParentProcessId;
            public bool Verbose;
            public bool WindowSmoke;
            public bool ShowHelp;
        }
    }

    public static class GlobalConfig
    {
        private static string _pluginPath;

        /// <summary>
        /// Only a non-blank result is cached, so when neither registry view has a value the getter
        /// returns null and repeats both lookups on the next read.
        /// </summary>
        public static string PluginPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_pluginPath))
                    return _pluginPath;

                _pluginPath =
                    ReadPluginPath(RegistryView.Registry32) ??
                    ReadPluginPath(RegistryView.Registry64);
                return _pluginPath;
            }
        }

        public static void SetPluginPath(string pluginPath)
        {
            // Surrounding double quotes are trimmed before the path is made absolute; a blank
            // argument resets the cache to null, so the next read falls back to the registry.
            _pluginPath = string.IsNullOrWhiteSpace(pluginPath)
                ? null
                : Path.GetFullPath(pluginPath.Trim('"'));
        }

        // The COLORREF (red in the low byte) of the Visual Studio theme's tool window background.
        // Only the extension calls it, so the host never loads the shell assembly it names.
        public static uint GetVsThemeBackgroundColor()
        {
            System.Drawing.Color color = Microsoft.VisualStudio.PlatformUI.VSColorTheme.GetThemedColor(
                Microsoft.VisualStudio.PlatformUI.EnvironmentColors.ToolWindowBackgroundColorKey);
            // For example, R=0x10, G=0x20, B=0x30 gives 0x10 | 0x2000 | 0x300000 = 0x302010.
            return (uint)(color.R | color.G << 8 | color.B << 16);
        }

        /// <summary>
        /// Every failure, whether a missing key, a missing value or an exception while opening,
        /// yields null, so the caller can try the other registry view. A non-string value is
        /// returned through ToString.
        /// </summary>
        private static string ReadPluginPath(RegistryView view)
        {
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view))
                using (RegistryKey ide = root.OpenSubKey(@"Software\ixvatra\BE"))
                {
                    object value = ide == null ? null : ide.GetValue("InstallPath");
                    return value == null ? null : value.ToString();
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// ProtocolVersion starts from HostMessage.ProtocolVersion; PointerSize, PluginPath and
    /// HeaderPath are left for the loader to set.
    /// </summary>
    public sealed class HostCatalog
    {
        public int ProtocolVersion { get; set; } = HostMessage.ProtocolVersion;
        public int PointerSize { get; set; }
        public string PluginPath { get; set; }
        public string HeaderPath { get; set; }
        public List<UiLibraryInfo> Libraries { get; } = new List<UiLibraryInfo>();
        public bool CoreCBytesAvailable { get; set; }
        public bool SetDesignModeAvailable { get; set; }

        /// <summary>
        /// Recomputed on every read by walking all libraries, so it always reflects the current
        /// lists.
        /// </summary>
        public int ComponentCount
        {
            get
            {
                int count = 0;
                foreach (UiLibraryInfo library in Libraries)
                    count += library.Components.Count;
                return count;
            }
        }

        public int PropertyCount
        {
            get
            {
                int count = 0;
                foreach (UiLibraryInfo library in Libraries)
                    foreach (UiComponentInfo component in library.Components)
                        count += component.Properties.Count;
                return count;
            }
        }
    }

    public sealed class UiLibraryInfo
    {
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public bool ModuleLoaded { get; set; }
        public bool MetadataLoaded { get; set; }
        public string Error { get; set; }
        public uint SdkMajor { get; set; }
        public uint SdkMinor { get; set; }
        public string ModuleName { get; set; }
        public string GroupName { get; set; }
        public string Author { get; set; }
        public string Date { get; set; }
        public bool HasUiInfo { get; set; }
        public bool HasCBytesNew { get; set; }
        public bool HasCBytesNew2 { get; set; }
        public bool HasCBytesGetPointer { get; set; }
        public bool HasCBytesFree { get; set; }
        public bool HasCBytesCopyFrom { get; set; }
        public bool HasSetDesignMode { get; set; }
        public List<UiComponentInfo> Components { get; } = new List<UiComponentInfo>();
    }

    public sealed class UiComponentInfo
    {
        public string ModuleName { get; set; }
        public string GroupName { get; set; }
        public string Name { get; set; }
        public int ComponentType { get; set; }
        public byte[] IconData { get; set; }
        public int PropertyCountDeclared { get; set; }
        public bool HasCreateFunction { get; set; }
        public bool HasSetPropertyFunction { get; set; }
        public bool HasEditorFunction { get; set; }
        public bool HasPropertyPanelCallback { get; set; }
        public List<UiPropertyInfo> Properties { get; } = new List<UiPropertyInfo>();
    }

    public sealed class UiPropertyInfo
    {
        public int Index { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public byte[] DefaultValueRaw { get; set; }
        public string EnumValues { get; set; }
        public string Description { get; set; }
        public int Nullable { get; set; }
        public int Child { get; set; }

        /// <summary>
        /// Decodes the raw default bytes by Type and returns an empty string for anything it cannot
        /// decode. A buffer shorter than 4 bytes is rejected first. When Nullable is 1 and the
        /// first pointer-size bytes are all zero, the value counts as absent; in a 64-bit process
        /// an 8-byte zero buffer returns empty. Types 0, 2 and 3 read the first four bytes as an
        /// Int32 and format it with the invariant culture. Type 1 checks only the first byte, and
        /// type 4 needs 8 bytes for a double.
        /// </summary>
        public string GetDefaultValueString()
        {
            byte[] raw = DefaultValueRaw;
            if (raw == null || raw.Length < 4) return string.Empty;
            if (Nullable == 1)
            {
                bool allZero = true;
                int length = Math.Min(raw.Length, IntPtr.Size);
                for (int i = 0; i < length; i++)
                    if (raw[i] != 0) { allZero = false; break; }
                if (allZero) return string.Empty;
            }

            try
            {
                switch (Type)
                {
                    case 0: case 2: case 3:
                        return BitConverter.ToInt32(raw, 0).ToString(
                            System.Globalization.CultureInfo.InvariantCulture);
                    case 1:
                        return raw[0] == 0 ? "false" : "true";
                    case 4:
                        return raw.Length >= 8 ? BitConverter.ToDouble(raw, 0).ToString(
                            System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
                    case 6:
                        // The stored value is read as a pointer of the current process size and
                        // then as a null-terminated UTF-16 string. In a 64-bit process a 4-byte
                        // buffer makes ToInt64 throw, and the catch below turns that into an empty
                        // string.
                        IntPtr ptr = IntPtr.Size == 4 ? new IntPtr(BitConverter.ToInt32(raw, 0)) :
                            new IntPtr(BitConverter.ToInt64(raw, 0));
                        return ptr == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(ptr) ?? string.Empty;
                    default:
                        return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    public sealed class PanelCallbackResult
    {
        /// <summary>
        /// A new result allows the operation unless a caller sets Allow to false, and it starts
        /// with no actions.
        /// </summary>
        public bool Allow { get; set; } = true;
        public List<PanelCallbackAction> Actions { get; } = new List<PanelCallbackAction>();
    }

    public sealed class PanelCallbackAction
    {
        public int ActionType { get; set; }
        public string PropertyName { get; set; }
        public string Value { get; set; }
        public bool Enabled { get; set; }
    }
}
