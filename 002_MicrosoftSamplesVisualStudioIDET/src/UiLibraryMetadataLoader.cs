using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Loads the native UI libraries (every *.dll under &lt;plugin&gt;\BEModG that exports UI_Info),
    /// reads their metadata with the struct layouts CppStructParser takes from VSDllSDK.hpp, and
    /// keeps them loaded until Dispose, because component functions and type-6 defaults point into
    /// them.
    /// The code names the exports UI_Info, UI_SetDesignMode and the CBytes New/New2/GetPointer/
    /// Free/CopyFrom functions, the struct MethodAndPropertyInfo3 and the component fields (the
    /// extension's DynamicComponentInfo); it does not name the library-info and component structs,
    /// the library-info fields or the function signatures. For those this file takes the plainest
    /// reading: the names and signatures declared below.
    /// </summary>
    internal sealed class UiLibraryMetadataLoader : IDisposable
    {
        // Component functions. Buffers are CBytes objects made by the component's own library.
        internal delegate IntPtr CreateFunction(IntPtr parent, IntPtr parameters,
            [MarshalAs(UnmanagedType.LPWStr)] string text, int parentTabIndex);
        internal delegate IntPtr SetPropertyFunction(IntPtr handle, int propertyIndex, IntPtr value);
        internal delegate int EditorFunction(IntPtr owner, [MarshalAs(UnmanagedType.LPWStr)] string propertyName,
            [MarshalAs(UnmanagedType.LPWStr)] string displayValue, IntPtr data, IntPtr context, IntPtr result);
        internal delegate int PanelFunction(int order, [MarshalAs(UnmanagedType.LPWStr)] string writableProperties,
            [MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.LPWStr)] string currentValue,
            IntPtr context, IntPtr result);
        private delegate IntPtr UiInfoFunction();
        private delegate IntPtr CBytesNewFunction(byte[] data, int length);
        private delegate IntPtr CBytesGetPointerFunction(IntPtr bytes, out int length);
        private delegate void CBytesFreeFunction(IntPtr bytes);
        private delegate void SetDesignModeFunction(IntPtr window);

        internal sealed class NativeLibrary
        {
            public IntPtr Module;
            private CBytesNewFunction _new;
            private CBytesGetPointerFunction _getPointer;
            private CBytesFreeFunction _free;
            private SetDesignModeFunction _setDesignMode;

            public IntPtr NewBytes(byte[] data)
            {
                if (_new == null) throw new InvalidOperationException("CBytes_New 未导出。");
                data = data ?? new byte[0];
                return _new(data, data.Length);
            }

            public byte[] ReadBytes(IntPtr bytes)
            {
                int length = 0;
                IntPtr pointer = _getPointer == null ? IntPtr.Zero : _getPointer(bytes, out length);
                if (pointer == IntPtr.Zero || length <= 0) return new byte[0];
                var data = new byte[length];
                Marshal.Copy(pointer, data, 0, length);
                return data;
            }

            public void Free(IntPtr bytes)
            {
                if (bytes != IntPtr.Zero && _free != null) _free(bytes);
            }

            public void SetDesignMode(IntPtr window)
            {
                if (_setDesignMode != null) _setDesignMode(window);
            }

            internal void Bind(UiLibraryInfo info)
            {
                info.HasUiInfo = Export("UI_Info") != IntPtr.Zero;
                info.HasCBytesNew2 = Export("CBytes_New2") != IntPtr.Zero;
                info.HasCBytesCopyFrom = Export("CBytes_CopyFrom") != IntPtr.Zero;
                info.HasCBytesNew = (_new = Function<CBytesNewFunction>(Export("CBytes_New"))) != null;
                info.HasCBytesGetPointer = (_getPointer = Function<CBytesGetPointerFunction>(Export("CBytes_GetPointer"))) != null;
                info.HasCBytesFree = (_free = Function<CBytesFreeFunction>(Export("CBytes_Free"))) != null;
                info.HasSetDesignMode = (_setDesignMode = Function<SetDesignModeFunction>(Export("UI_SetDesignMode"))) != null;
            }

            internal IntPtr Export(string name)
            {
                return GetProcAddress(Module, name);
            }
        }

        internal sealed class NativeComponent
        {
            public NativeLibrary Library;
            public CreateFunction Create;
            public SetPropertyFunction SetProperty;
            public EditorFunction Editor;
            public PanelFunction Panel;
        }

        private readonly Action<string> _log;
        private readonly List<IntPtr> _modules = new List<IntPtr>();
        private readonly Dictionary<string, NativeComponent> _components =
            new Dictionary<string, NativeComponent>(StringComparer.Ordinal);

        public UiLibraryMetadataLoader(Action<string> log)
        {
            _log = log ?? new Action<string>(_ => { });
        }

        public HostCatalog Load(string pluginRoot)
        {
            var catalog = new HostCatalog { PointerSize = IntPtr.Size, PluginPath = pluginRoot };
            if (string.IsNullOrEmpty(pluginRoot)) return catalog;
            catalog.HeaderPath = Path.Combine(pluginRoot, "BEModG", "BEWin32UI", "VSDllSDK.hpp");
            string root = Path.Combine(pluginRoot, "BEModG");
            string[] files = Directory.Exists(root)
                ? Directory.GetFiles(root, "*.dll", SearchOption.AllDirectories) : new string[0];
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                UiLibraryInfo library = LoadLibrary(file);
                if (library != null) catalog.Libraries.Add(library);
            }
            catalog.CoreCBytesAvailable = catalog.Libraries.Exists(l =>
                l.HasCBytesNew && l.HasCBytesGetPointer && l.HasCBytesFree && l.HasCBytesCopyFrom);
            catalog.SetDesignModeAvailable = catalog.Libraries.Exists(l => l.HasSetDesignMode);
            _log("UI 支持库：" + catalog.Libraries.Count + "，组件：" + catalog.ComponentCount);
            return catalog;
        }

        /// <summary>
        /// Returns null for a DLL that loads but exports no UI_Info; it is not a UI library and is
        /// freed again. A DLL that fails is listed with its error.
        /// </summary>
        private UiLibraryInfo LoadLibrary(string file)
        {
            var info = new UiLibraryInfo { FileName = Path.GetFileName(file), FullPath = file };
            try
            {
                var library = new NativeLibrary { Module = LoadLibraryW(file) };
                if (library.Module == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                library.Bind(info);
                if (!info.HasUiInfo)
                {
                    FreeLibrary(library.Module);
                    return null;
                }
                _modules.Add(library.Module);
                info.ModuleLoaded = true;
                ReadLibrary(library, info);
                info.MetadataLoaded = true;
            }
            catch (Exception ex)
            {
                info.Error = ex.GetType().Name + ": " + ex.Message;
                _log("加载 UI 支持库失败：" + file + " " + info.Error);
            }
            return info;
        }

        private void ReadLibrary(NativeLibrary library, UiLibraryInfo info)
        {
            IntPtr ui = Function<UiInfoFunction>(library.Export("UI_Info"))();
            if (ui == IntPtr.Zero) throw new InvalidDataException("UI_Info 返回空指针。");
            var uiLayout = Layout("UiInfo");
            var componentLayout = Layout("ComponentInfo");
            var propertyLayout = Layout("MethodAndPropertyInfo3");
            info.SdkMajor = (uint)Int(ui, uiLayout, "主版本");
            info.SdkMinor = (uint)Int(ui, uiLayout, "次版本");
            info.ModuleName = Text(ui, uiLayout, "模块名");
            info.GroupName = Text(ui, uiLayout, "分组名");
            info.Author = Text(ui, uiLayout, "作者");
            info.Date = Text(ui, uiLayout, "日期");
            int count = Int(ui, uiLayout, "组件个数");
            IntPtr table = Pointer(ui, uiLayout, "组件信息");
            for (int i = 0; table != IntPtr.Zero && i < count; i++)
            {
                IntPtr entry = IntPtr.Add(table, i * componentLayout.TotalSize);
                var component = new UiComponentInfo
                {
                    ModuleName = Text(entry, componentLayout, "模块名"),
                    GroupName = Text(entry, componentLayout, "分组名"),
                    Name = Text(entry, componentLayout, "名称"),
                    ComponentType = Int(entry, componentLayout, "组件类型"),
                    PropertyCountDeclared = Int(entry, componentLayout, "属性个数")
                };
                int iconSize = Int(entry, componentLayout, "图标大小");
                IntPtr icon = Pointer(entry, componentLayout, "图标");
                component.IconData = new byte[icon == IntPtr.Zero || iconSize < 0 ? 0 : iconSize];
                if (component.IconData.Length > 0) Marshal.Copy(icon, component.IconData, 0, iconSize);
                var native = new NativeComponent
                {
                    Library = library,
                    Create = Function<CreateFunction>(Pointer(entry, componentLayout, "fn创建")),
                    SetProperty = Function<SetPropertyFunction>(Pointer(entry, componentLayout, "fn置属性")),
                    Editor = Function<EditorFunction>(Pointer(entry, componentLayout, "fn交互")),
                    Panel = Function<PanelFunction>(Pointer(entry, componentLayout, "fn全局属性面板"))
                };
                component.HasCreateFunction = native.Create != null;
                component.HasSetPropertyFunction = native.SetProperty != null;
                component.HasEditorFunction = native.Editor != null;
                component.HasPropertyPanelCallback = native.Panel != null;

                IntPtr properties = Pointer(entry, componentLayout, "属性元信息");
                var defaultField = Field(propertyLayout, "默认值");
                for (int j = 0; properties != IntPtr.Zero && j < component.PropertyCountDeclared; j++)
                {
                    IntPtr meta = IntPtr.Add(properties, j * propertyLayout.TotalSize);
                    string name = Text(meta, propertyLayout, "名称");
                    // Entries without a name are skipped, as the extension's own reader does.
                    if (string.IsNullOrEmpty(name)) continue;
                    var raw = new byte[defaultField.Size];
                    Marshal.Copy(IntPtr.Add(meta, defaultField.Offset), raw, 0, raw.Length);
                    component.Properties.Add(new UiPropertyInfo
                    {
                        Index = Int(meta, propertyLayout, "序号"),
                        Name = name,
                        Type = Int(meta, propertyLayout, "类型"),
                        DefaultValueRaw = raw,
                        EnumValues = Text(meta, propertyLayout, "枚举值"),
                        Description = Text(meta, propertyLayout, "说明"),
                        Nullable = Int(meta, propertyLayout, "可空"),
                        Child = Int(meta, propertyLayout, "子项")
                    });
                }
                info.Components.Add(component);
                // A name found in more than one library resolves to the last one, as the smoke test
                // also picks the last.
                if (!string.IsNullOrEmpty(component.Name)) _components[component.Name] = native;
            }
        }

        internal NativeComponent FindComponent(string componentName)
        {
            NativeComponent component;
            return componentName != null && _components.TryGetValue(componentName, out component) ? component : null;
        }

        /// <summary>
        /// The context goes to the callback as an FB list of (name, value) pairs, and the callback
        /// writes its actions back as an FB list of [type][property][value][enabled]. Only the
        /// action types of HostMessage (1 set enabled, 2 set value) are passed on. Without a
        /// callback the change is allowed.
        /// </summary>
        public PanelCallbackResult InvokePropertyPanel(string componentName, string writableProperties,
            string propertyName, string currentValue, Dictionary<string, string> context, int order)
        {
            var result = new PanelCallbackResult();
            NativeComponent component = FindComponent(componentName);
            if (component == null || component.Panel == null) return result;
            var pairs = new List<byte[]>();
            foreach (KeyValuePair<string, string> pair in context ?? new Dictionary<string, string>())
                pairs.Add(HostFb.Pack(HostFb.String(pair.Key), HostFb.String(pair.Value)));
            NativeLibrary library = component.Library;
            IntPtr input = library.NewBytes(HostFb.List(pairs));
            IntPtr output = library.NewBytes(null);
            try
            {
                result.Allow = component.Panel(order, writableProperties ?? "", propertyName ?? "",
                    currentValue ?? "", input, output) != 0;
                byte[] actions = library.ReadBytes(output);
                for (int i = 0; i < FB.GetCount(actions); i++)
                {
                    byte[] item = FB.GetBytes(actions, i);
                    int type = FB.GetInt(item, 0);
                    if (type == HostMessage.PanelActionSetEnabled || type == HostMessage.PanelActionSetValue)
                        result.Actions.Add(new PanelCallbackAction
                        {
                            ActionType = type,
                            PropertyName = FB.GetString(item, 1),
                            Value = FB.GetString(item, 2),
                            Enabled = FB.GetBool(item, 3)
                        });
                }
            }
            finally
            {
                library.Free(input);
                library.Free(output);
            }
            return result;
        }

        public void Dispose()
        {
            _components.Clear();
            for (int i = _modules.Count - 1; i >= 0; i--)
                FreeLibrary(_modules[i]);
            _modules.Clear();
        }

        private static T Function<T>(IntPtr pointer) where T : class
        {
            return pointer == IntPtr.Zero ? null : (T)(object)Marshal.GetDelegateForFunctionPointer(pointer, typeof(T));
        }

        private static CppStructParser.CppStructLayout Layout(string name)
        {
            return CppStructParser.Instance.GetLayout(name)
                ?? throw new InvalidDataException("VSDllSDK.hpp 缺少结构：" + name);
        }

        private static CppStructParser.CppFieldInfo Field(CppStructParser.CppStructLayout layout, string name)
        {
            return layout.FindField(name) ?? throw new InvalidDataException(layout.Name + " 缺少字段：" + name);
        }

        private static int Int(IntPtr entry, CppStructParser.CppStructLayout layout, string name)
        {
            return CppStructParser.ReadInt32Field(entry, Field(layout, name));
        }

        private static IntPtr Pointer(IntPtr entry, CppStructParser.CppStructLayout layout, string name)
        {
            return CppStructParser.ReadIntPtrField(entry, Field(layout, name));
        }

        private static string Text(IntPtr entry, CppStructParser.CppStructLayout layout, string name)
        {
            return CppStructParser.ReadUtf16StringField(entry, Field(layout, name));
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string fileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);
    }
}
