/*
 * Builds a list of DynamicComponentInfo objects from a byte-array component list, throwing
 * InvalidDataException when the list is null, FB.GetCount on it is not 10, or its values at
 * indices 0 and 1 are not 1 and 4. It walks the groups and skips any group whose bool at index 3
 * is false. For each component in the remaining groups it copies the icon bytes and property
 * metadata. Pointer fields stay IntPtr.Zero, and the four fn fields only flag presence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using DynamicComponentInfo = Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerManager.DynamicComponentInfo;
using DynamicPropertyMeta = Microsoft.Samples.VisualStudio.IDE.ToolWindow.WindowDesignerManager.DynamicPropertyMeta;

namespace ComponentRegistry
{
    /// <summary>
    /// 支持库支持
    /// </summary>
    internal static class ComponentInfoParser
    {
        /// <summary>
        /// NoInlining keeps this parser as its own stack frame rather than being folded into
        /// callers.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.NoInlining)]
        public static List<DynamicComponentInfo> ParseComponents(byte[] component_list)
        {
            // This check runs before any indexed read, so the reads below only see a list that
            // passed the count test.
            if (component_list == null || FB.GetCount(component_list) != 10)
                throw new InvalidDataException("支持库组件列表结构损坏");
            // A list whose values at indices 0 and 1 are 1 and 3, for example, is rejected here.
            if (FB.GetInt(component_list, 0) != 1 || FB.GetInt(component_list, 1) != 4)
                throw new InvalidDataException("支持库结构版本不匹配，请重新生成 IDE 与支持库再安装");
            
            List<DynamicComponentInfo> list = new List<DynamicComponentInfo>();
            byte[] groups = FB.GetBytes(component_list, 9);
            int groupCount = FB.GetCount(groups);
            for (int g = 0; g < groupCount; g++)
            {
                byte[] group = FB.GetBytes(groups, g);
                // When no group passes this flag, the method returns an empty list rather than
                // failing.
                bool shouldInclude = FB.GetBool(group, 3);
                if (shouldInclude)
                {
                    byte[] components = FB.GetBytes(group, 19);
                    int componentCount = FB.GetCount(components);
                    for (int i = 0; i < componentCount; i++)
                    {
                        byte[] component = FB.GetBytes(components, i);
                        // The icon is kept as managed bytes in 图标数据, and 图标大小 is its length, so 图标
                        // stays IntPtr.Zero.
                        byte[] icon = FB.GetBytes(component, 4);
                        // Each fn field is new IntPtr(1) when its bool at indices 6 to 9 is true
                        // and zero otherwise, so it marks presence, not an address.
                        var info = new DynamicComponentInfo
                        {
                            RawPtr = IntPtr.Zero,
                            模块名 = FB.GetString(component, 0),
                            分组名 = FB.GetString(component, 1),
                            名称 = FB.GetString(component, 2),
                            组件类型 = FB.GetInt(component, 3),
                            图标大小 = icon.Length,
                            图标 = IntPtr.Zero,
                            图标数据 = icon,
                            属性个数 = FB.GetInt(component, 10),
                            属性元信息 = IntPtr.Zero,
                            fn创建 = FB.GetBool(component, 6) ? new IntPtr(1) : IntPtr.Zero,
                            fn置属性 = FB.GetBool(component, 7) ? new IntPtr(1) : IntPtr.Zero,
                            fn交互 = FB.GetBool(component, 8) ? new IntPtr(1) : IntPtr.Zero,
                            fn全局属性面板 = FB.GetBool(component, 9) ? new IntPtr(1) : IntPtr.Zero
                        };
                        byte[] metas = FB.GetBytes(component, 11);
                        int metaCount = FB.GetCount(metas);
                        for (int j = 0; j < metaCount; j++)
                        {
                            byte[] meta = FB.GetBytes(metas, j);
                            info.属性列表.Add(new DynamicPropertyMeta()
                            {
                                序号 = FB.GetInt(meta, 0),
                                名称 = FB.GetString(meta, 1),
                                类型 = FB.GetInt(meta, 2),
                                默认值原始 = FB.GetBytes(meta, 3),
                                默认值文本 = FB.GetString(meta, 4),
                                枚举值 = FB.GetString(meta, 5),
                                说明 = FB.GetString(meta, 6),
                                可空 = FB.GetInt(meta, 7),
                                子项 = FB.GetInt(meta, 8),
                            });
                        }
                        
                        // The value read from index 10 is overwritten, so 属性个数 follows the
                        // metadata actually parsed here.
                        info.属性个数 = info.属性列表.Count;
                        list.Add(info);
                    }
                }
            }
            // Entries keep group order first, then component order within each group.
            return list;
        }
    }
}
