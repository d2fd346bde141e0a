/*
 * Describes the components and property metadata that a native DLL reports, and applies designer
 * edits to windows that are held as XML. GetDefaultValueString turns a property's raw default
 * bytes into display text, chosen by the property's type code. ApplyPropertyChange loads the
 * components and finds the component and the window that owns the object. It adjusts the value for
 * types 5 and 10, then either takes a dedicated route for certain window properties or calls a
 * native setter, and only after that writes the XML and marks the window dirty.
 * UpdateChildControlRect and DeleteChildControl edit the loaded XML directly, push their changes
 * onto the per-window undo stacks and clear redo. Cleanup clears the loaded-window state and
 * disposes the host pipe client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// 窗口设计器管理器
    /// </summary>
    public partial class WindowDesignerManager
    {
        #region 数据结构

        /// <summary>
        /// 动态组件信息 - 对应 DLL 返回的数据结构
        /// </summary>
        public class DynamicComponentInfo
        {
            /// <summary>
            /// 原始指针
            /// </summary>
            public IntPtr RawPtr { get; set; }

            /// <summary>
            /// 模块名
            /// </summary>
            public string 模块名 { get; set; }

            /// <summary>
            /// 分组名
            /// </summary>
            public string 分组名 { get; set; }

            /// <summary>
            /// 组件名称
            /// </summary>
            public string 名称 { get; set; }

            /// <summary>
            /// 组件类型
            /// </summary>
            public int 组件类型 { get; set; }

            /// <summary>
            /// 图标大小
            /// </summary>
            public int 图标大小 { get; set; }

            /// <summary>
            /// 图标句柄
            /// </summary>
            public IntPtr 图标 { get; set; }

            /// <summary>
            /// 图标数据
            /// </summary>
            public byte[] 图标数据 { get; set; }

            /// <summary>
            /// 属性数量
            /// </summary>
            public int 属性个数 { get; set; }

            /// <summary>
            /// 属性元信息指针
            /// </summary>
            public IntPtr 属性元信息 { get; set; }

            /// <summary>
            /// 创建控件接口函数
            /// </summary>
            public IntPtr fn创建 { get; set; }

            /// <summary>
            /// 设置属性接口函数
            /// </summary>
            public IntPtr fn置属性 { get; set; }

            /// <summary>
            /// 组件交互接口函数
            /// </summary>
            public IntPtr fn交互 { get; set; }

            /// <summary>
            /// 全局属性面板控制接口函数
            /// </summary>
            public IntPtr fn全局属性面板 { get; set; }

            /// <summary>
            /// 属性元信息列表
            /// </summary>
            public List<DynamicPropertyMeta> 属性列表 { get; set; }

            /// <summary>
            /// Starting 属性列表 as an empty list lets callers add to it or enumerate it without a null
            /// check; the pointer fields stay IntPtr.Zero until filled, and ApplyPropertyChange
            /// rejects a component whose fn置属性 is zero.
            /// </summary>
            public DynamicComponentInfo()
            {
                属性列表 = new List<WindowDesignerManager.DynamicPropertyMeta>();
            }
        }

        /// <summary>
        /// 动态属性元信息
        /// </summary>
        public class DynamicPropertyMeta
        {
            /// <summary>
            /// 序号
            /// </summary>
            public int 序号 { get; set; }

            /// <summary>
            /// 属性名
            /// </summary>
            public string 名称 { get; set; }

            /// <summary>
            /// 类型 (0=数值, 1=逻辑, 4=小数, 6=文本 等)
            /// </summary>
            public int 类型 { get; set; }

            /// <summary>
            /// 默认值原始数据 (根据类型解释)
            /// </summary>
            public byte[] 默认值原始 { get; set; }

            /// <summary>
            /// 默认值文本
            /// </summary>
            public string 默认值文本 { get; set; }

            /// <summary>
            /// 枚举值
            /// </summary>
            public string 枚举值 { get; set; }

            /// <summary>
            /// 说明
            /// </summary>
            public string 说明 { get; set; }

            /// <summary>
            /// 可空 (0=否, 1=是)
            /// </summary>
            public int 可空 { get; set; }

            /// <summary>
            /// 子项
            /// </summary>
            public int 子项 { get; set; }

            /// <summary>
            /// Type 10 values live in the project's custom-data store rather than in the XML.
            /// </summary>
            public bool IsCustomProperty => 类型 == 10;

            /// <summary>
            /// 获取默认值的字符串表示
            /// </summary>
            public string GetDefaultValueString()
            {
                // An explicit text default wins over the raw bytes, even when the bytes would
                // decode to something else.
                if (默认值文本 != null)
                    return 默认值文本;

                // Every decoded type reads at least four bytes, so missing or shorter data yields
                // an empty string instead of an exception from BitConverter.
                if (默认值原始 == null || 默认值原始.Length < 4)
                    return "";

                // 可空字段: 全零视为 null,显示为空字符串
                if (可空 == 1)
                {
                    // Only the first pointer-sized bytes are tested (8 in a 64-bit process, 4 in a
                    // 32-bit one, fewer if the array is shorter); for example a nullable type 0
                    // default of eight zero bytes shows as "" instead of "0".
                    bool allZero = true;
                    for (int i = 0; i < Math.Min(默认值原始.Length, IntPtr.Size); i++)
                    {
                        if (默认值原始[i] != 0) { allZero = false; break; }
                    }
                    if (allZero) return "";
                }

                // Type codes not handled below, such as 5, 7 and 10, fall to the default case and
                // show as an empty string.
                switch (类型)
                {
                    case 0:
                    case 2:
                    case 3:
                        {
                            // Types 0, 2 and 3 all decode as a 32-bit integer from the first four
                            // bytes: on a little-endian machine the bytes 2A 00 00 00 give "42".
                            int value = BitConverter.ToInt32(默认值原始, 0);
                            return value.ToString();
                        }
                    case 1:
                        // Only the first byte decides the boolean, and any nonzero value selects
                        // the first looked-up string.
                        return 默认值原始[0] != 0
                            ? StringTable.StringTable.Lookup(50456)
                            : StringTable.StringTable.Lookup(50442);
                    case 4:
                        {
                            // The double is formatted with the current culture, so 1.5 can appear
                            // as "1,5" under a culture that uses a comma separator.
                            double value = BitConverter.ToDouble(默认值原始, 0);
                            return value.ToString();
                        }
                    case 6:
                        {
                            IntPtr textPtr;
                            // The raw bytes hold a pointer to a UTF-16 string, read at the width
                            // of the running process so the same metadata decodes in 32-bit and
                            // 64-bit hosts.
                            if (IntPtr.Size == 8)
                                textPtr = new IntPtr(BitConverter.ToInt64(默认值原始, 0));
                            else
                                textPtr = new IntPtr(BitConverter.ToInt32(默认值原始, 0));

                            if (textPtr == IntPtr.Zero)
                                return "";

                            // PtrToStringUni reads up to the first null character; any exception
                            // while reading the native memory becomes an empty string.
                            try { return Marshal.PtrToStringUni(textPtr) ?? ""; }
                            catch { return ""; }
                        }
                    default:
                        return "";
                }
            }
        }

        #endregion

        #region DLL 调用方法

        /// <summary>
        /// 设置属性值
        /// 通过 DLL 更新控件属性，并更新内部 XML
        /// </summary>
        /// <param name="xmlName">组件的xml名称</param>
        /// <param name="objectName">组件名称</param>
        /// <param name="propertyIndex">属性序号</param>
        /// <param name="valueData">属性值数据</param>
        /// <param name="propertyName">属性名称</param>
        /// <param name="valueText">属性值文本</param>
        /// <param name="saveToFile">保存到文件</param>
        /// <param name="structureId">结构ID（窗口名）</param>
        /// <returns>成功=true，失败=false</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ApplyPropertyChange(string xmlName, string objectName, int propertyIndex, byte[] valueData,
            string propertyName, string valueText, bool saveToFile, string structureId)
        {
            // Any exception in the steps below is turned into a false result, so callers only see
            // success or failure.
            try
            {
                // Components must be loaded before FindComponentInfo can resolve xmlName.
                EnsureComponentsLoaded();

                var component = FindComponentInfo(xmlName);
                var windowInfo = FindWindowForObject(objectName, structureId);

                // Every path, including the branches below that never call the native setter,
                // requires a resolved component with a non-zero fn置属性 and a window with a non-zero
                // WindowObjectPtr.
                if (component == null || component.fn置属性 == IntPtr.Zero
                    || windowInfo == null || windowInfo.WindowObjectPtr == IntPtr.Zero)
                    return false;

                // When objectName equals the window's own name the root element is edited;
                // otherwise the first descendant whose lookup-keyed attribute equals objectName
                // (ordinal, case-sensitive) is used, and no match returns false before anything
                // changes.
                bool isWindowXmlNode = string.Equals(objectName, windowInfo.WindowName, StringComparison.Ordinal);
                XElement controlXml = isWindowXmlNode
                    ? windowInfo.RootElement
                    : windowInfo.RootElement.Descendants().FirstOrDefault(e => string.Equals(e.Attribute(StringTable.StringTable.Lookup(134806))?.Value, objectName, StringComparison.Ordinal));
                if (controlXml == null)
                    return false;

                // A property absent from the metadata gets type -1, which matches none of the
                // type-specific branches.
                int propertyType = GetPropertyMetadata(xmlName, propertyName)?.类型 ?? -1;

                // ===== 类型5：按工程路径读取值后打包传给DLL =====
                if (propertyType == 5)
                {
                    // For type 5, valueText is used as the member to read from the project's
                    // archive, and the caller's valueData is replaced by the packed result.
                    var memberValue = LibraryArchive.ArchiveCache.ReadMember(windowInfo.ProjectPath, valueText);
                    valueData = FB.Pack(new object[] { memberValue });
                }
                // ===== 类型10：取得图片绝对路径后打包传给DLL =====
                else if (propertyType == 10)
                {
                    // For type 10 the value comes from the custom-data store keyed by project
                    // path, window, object and property rather than from valueText, and the packed
                    // entry replaces valueData.
                    var customData = ProjectPaths.CustomDataStore.ReadEntry(windowInfo.ProjectPath, windowInfo.WindowName, objectName, propertyName);
                    valueData = FB.Pack(new object[] { customData });
                }

                // ===== 标题栏按键图片：写入 XML + 重建嵌入窗口 =====
                if (xmlName == StringTable.StringTable.Lookup(109760) && propertyName == StringTable.StringTable.Lookup(138770))
                {
                    // This branch and the next one return at once with the designer's refresh
                    // result, skipping ApplyIndexedPropertyChange, the control-level XML write and
                    // MarkDirty below; if no designer is registered the result is false, although
                    // the XML has already been written.
                    WriteXmlPropertyValue(windowInfo, propertyName, valueText, null);
                    WindowDesignerControl closeBtnRefreshDesigner = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowInfo.WindowName);
                    return closeBtnRefreshDesigner != null && closeBtnRefreshDesigner.RecreateEmbeddedWindowForBorderChange(true);
                }

                // ===== 窗口标题栏按键样式：写入 XML + 直刷标题栏视图 =====
                if (xmlName == StringTable.StringTable.Lookup(109760)
                    && (propertyName == StringTable.StringTable.Lookup(138784)
                        || propertyName == StringTable.StringTable.Lookup(138796)
                        || propertyName == StringTable.StringTable.Lookup(138810)))
                {
                    // Same early-return pattern as the branch above, but for these three window
                    // properties the caption buttons are restyled from the XML instead of the
                    // embedded window being recreated.
                    WriteXmlPropertyValue(windowInfo, propertyName, valueText, null);
                    WindowDesignerControl rootCaptionRefreshDesigner = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowInfo.WindowName);
                    return rootCaptionRefreshDesigner != null && rootCaptionRefreshDesigner.ApplyRootCaptionButtonStylesFromXml();
                }

                // ===== 窗口 X/Y/Width/Height：保存时同步嵌入宿主大小 =====
                if (xmlName == StringTable.StringTable.Lookup(109760)
                    && (propertyName == StringTable.StringTable.Lookup(133870)
                        || propertyName == StringTable.StringTable.Lookup(133878)
                        || propertyName == StringTable.StringTable.Lookup(133886)
                        || propertyName == StringTable.StringTable.Lookup(133894)))
                {
                    // The stored rectangle supplies whichever size is not being changed: width is
                    // field 2 and height is field 3 of the separated list, and 380 and 250 are
                    // used when a field is missing or does not parse.
                    string rectAttr = windowInfo.RootElement.Attribute(StringTable.StringTable.Lookup(136618))?.Value
                        ?? StringTable.StringTable.Lookup(138740);
                    string[] parts = rectAttr.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                    float windowWidth = parts.Length > 2 && float.TryParse(parts[2], out float storedWidth) ? storedWidth : 380f;
                    float windowHeight = parts.Length > 3 && float.TryParse(parts[3], out float storedHeight) ? storedHeight : 250f;
                    // If valueText does not parse, newSize is 0; a change to the X or Y property
                    // leaves both sizes as stored.
                    float.TryParse(valueText, out float newSize);
                    if (propertyName == StringTable.StringTable.Lookup(133886)) windowWidth = newSize;
                    if (propertyName == StringTable.StringTable.Lookup(133894)) windowHeight = newSize;

                    // Host bounds are pushed only when saving; this branch never calls the native
                    // setter, so without saveToFile only the XML below is updated.
                    if (saveToFile)
                    {
                        // Sizes are scaled from 96-DPI units by the screen's horizontal DPI: at
                        // 144 DPI the scale is 1.5, so 380×250 becomes 570×375 and the origin 10
                        // becomes 15.
                        float winScale = 1f;
                        using (var wg = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                            winScale = wg.DpiX / 96f;
                        // Math.Round here uses banker's rounding, so at 120 DPI 10×1.25=12.5
                        // rounds to 12, not 13; the origin is always the scaled 10,10, whatever X
                        // or Y value was set.
                        int initX = (int)Math.Round(10 * winScale);
                        int initY = (int)Math.Round(10 * winScale);
                        int winW = (int)Math.Round(windowWidth * winScale);
                        int winH = (int)Math.Round(windowHeight * winScale);
                        Designer.HostPipeClient.Instance().SetBounds(windowInfo.WindowName, initX, initY, winW, winH);

                        // If a designer is registered for the window, it lays out its embedded
                        // window again after the host bounds change.
                        WindowDesignerControl designer = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowInfo.WindowName);
                        if (designer != null)
                        {
                            designer.RefreshEmbeddedLayout();
                        }
                    }
                }
                else
                {
                    // 根据属性类型调用对应的 DLL 设置函数
                    bool success;
                    // Type 7 sends valueText instead of bytes; every other type, including 5 and
                    // 10 with their replaced valueData, goes through SetNativePropertyValue.
                    if (GetPropertyMetadata(xmlName, propertyName)?.类型 == 7)
                    {
                        // 类型7 使用文本值回写
                        success = SetNativeTextPropertyValue(
                            windowInfo,
                            isWindowXmlNode,
                            objectName,
                            xmlName,
                            propertyIndex,
                            valueText);
                    }
                    else
                    {
                        success = SetNativePropertyValue(
                            windowInfo,
                            isWindowXmlNode,
                            objectName,
                            xmlName,
                            propertyIndex,
                            valueData);
                    }
                    // A native failure returns before the XML is touched, so the XML only records
                    // values the native setter accepted.
                    if (!success) return false;
                }

                // These two updates run after native success or after the position/size branch,
                // and both store valueText as the text.
                ApplyIndexedPropertyChange(windowInfo, xmlName, propertyName, valueText);
                WriteXmlPropertyValue(windowInfo, propertyName, valueText, controlXml);

                // 保存到文件
                if (saveToFile)
                {
                    // With saveToFile false the XML is still changed, but the window is not marked
                    // dirty.
                    MarkDirty(windowInfo.WindowName);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 更新子控件的位置和大小（保存在窗口 XML 中）
        /// </summary>
        /// <param name="windowName">窗口名称</param>
        /// <param name="controlName">控件名称</param>
        /// <param name="left">左边界</param>
        /// <param name="top">上边界</param>
        /// <param name="width">宽度</param>
        /// <param name="height">高度</param>
        /// <returns>成功=true，失败=false</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateChildControlRect(string windowName, string controlName,
            float left, float top, float width, float height)
        {
            try
            {
                // 从已加载的窗口 XML 中查找控件
                var windowInfo = GetLoadedWindow(windowName);
                // Descendants excludes the root element, so passing the window's own name finds no
                // control; an unloaded window also ends here with false.
                XElement control = windowInfo?.RootElement
                    ?.Descendants()
                    .FirstOrDefault(e => string.Equals(e.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal));
                if (control == null)
                    return false;

                // A control without the rectangle attribute records a looked-up default text as
                // its old value in the undo entry.
                string oldRect = control.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(140982);

                // 坐标四舍五入后写入 XML
                int logicalLeft = Math.Max(0, (int)Math.Round(left, MidpointRounding.AwayFromZero));
                int logicalTop = Math.Max(0, (int)Math.Round(top, MidpointRounding.AwayFromZero));
                int logicalWidth = Math.Max(1, (int)Math.Round(width, MidpointRounding.AwayFromZero));
                int logicalHeight = Math.Max(1, (int)Math.Round(height, MidpointRounding.AwayFromZero));

                // 格式：Left,Top,Width,Height
                string newRect = string.Join(StringTable.StringTable.Lookup(99150), logicalLeft, logicalTop, logicalWidth, logicalHeight);
                // The attribute is written even when the new text equals the old one.
                control.SetAttributeValue(StringTable.StringTable.Lookup(136618), newRect);

                // Undo is recorded only when the rectangle text actually changes; the entry
                // carries currentGroupId, and any redo history for the window is cleared once a
                // new entry is pushed.
                if (!string.Equals(oldRect, newRect, StringComparison.Ordinal))
                {
                    if (!undoStacks.ContainsKey(windowName))
                        undoStacks[windowName] = new Stack<WindowDesignerManager.PropertyChange>();

                    undoStacks[windowName].Push(new WindowDesignerManager.PropertyChange
                    {
                        Kind = WindowDesignerManager.PropertyChange.ChangeKind.ControlRect,
                        ControlName = controlName,
                        OldValue = oldRect,
                        NewValue = newRect,
                        GroupId = currentGroupId,
                    });

                    if (redoStacks.ContainsKey(windowName))
                        redoStacks[windowName].Clear();
                }

                // MarkDirty runs even when the rectangle text did not change.
                MarkDirty(windowName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 删除子控件（从窗口 XML 树中移除整个控件树）
        /// </summary>
        /// <param name="windowName">窗口名称</param>
        /// <param name="controlName">要删除的控件名称</param>
        /// <returns>成功=true，失败=false</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeleteChildControl(string windowName, string controlName)
        {
            try
            {
                var windowInfo = GetLoadedWindow(windowName);
                XElement control = windowInfo?.RootElement
                    ?.Descendants()
                    .FirstOrDefault(e => string.Equals(e.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal));
                if (control == null)
                    return false;

                XElement parent = control.Parent;
                if (parent == null)
                    return false;

                // childIndex counts the element siblings before the control, so the third child
                // element gives 2; it is stored in the deletion entry together with the parent's
                // name.
                int childIndex = parent.Elements().TakeWhile(e => !ReferenceEquals(e, control)).Count();
                int parentTabIndex = -1;

                // 子控件删除支持两种父路径：
                // 1. 父元素就是控件节点本身 -> 直接使用父控件名称
                // 2. 父元素位于 tab 中 -> 记录 tab 序号，供撤销恢复时重新挂回 tab
                string parentControlName;
                // A parent element with this looked-up local name is not the owning control
                // itself: the owner is its parent, and parentTabIndex is the parent's position
                // among same-named siblings there, or -1 if there is no grandparent.
                if (string.Equals(parent.Name.LocalName, StringTable.StringTable.Lookup(138638), StringComparison.Ordinal))
                {
                    XElement tabContainer = parent.Parent;
                    parentControlName = tabContainer?.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                    parentTabIndex = tabContainer?.Elements(StringTable.StringTable.Lookup(138638)).TakeWhile(e => !ReferenceEquals(e, parent)).Count() ?? -1;
                }
                else
                {
                    // A parent that is the root element is recorded under windowName; any other
                    // parent is recorded by its lookup-keyed attribute.
                    parentControlName = ReferenceEquals(parent, windowInfo.RootElement)
                        ? windowName
                        : parent.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                }

                // Without a parent name the method returns false before removing anything or
                // recording undo.
                if (string.IsNullOrEmpty(parentControlName))
                    return false;

                // 记录删除信息 (用于撤销)
                WindowDesignerManager.PropertyChange deletionChange = new WindowDesignerManager.PropertyChange
                {
                    Kind = WindowDesignerManager.PropertyChange.ChangeKind.ControlDeletion,
                    ControlXml = new XElement(control), // 克隆整个控件树
                    ParentControlName = parentControlName,
                    ParentTabIndex = parentTabIndex,
                    ChildIndex = childIndex,
                    GroupId = currentGroupId,
                    StructureCustomData = CollectDynamicPropertyValues(windowInfo, control),
                };

                // 从 XML 中移除整个控件树
                control.Remove();
                // The deletion entry holds a deep copy of the control and the dynamic property
                // values collected while the control was still in the tree; after the removal,
                // those same values are passed to ApplyStructureCustomData with false.
                ApplyStructureCustomData(windowInfo, deletionChange.StructureCustomData, false);

                // The undo stack is created the first time a window needs one, and pushing the
                // deletion clears redo, as in UpdateChildControlRect.
                if (!undoStacks.ContainsKey(windowName))
                    undoStacks[windowName] = new Stack<WindowDesignerManager.PropertyChange>();
                undoStacks[windowName].Push(deletionChange);
                if (redoStacks.ContainsKey(windowName))
                    redoStacks[windowName].Clear();

                MarkDirty(windowName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 清理资源
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cleanup()
        {
            // If any step throws, the remaining steps are skipped silently; for example, an
            // exception while clearing windowHandles leaves the pipe client undisposed.
            try
            {
                // Only loadedWindows is cleared under its own lock; the remaining fields are reset
                // without it.
                lock (loadedWindows)
                {
                    loadedWindows.Clear();
                }
                windowHandles.Clear();
                // Resetting isInitialized and dropping dynamicComponents return the manager to its
                // uninitialized state before the pipe client is disposed.
                isInitialized = false;
                dynamicComponents = null;
                Designer.HostPipeClient.Instance().Dispose();
            }
            catch (Exception)
            {
                // 忽略清理时的错误
            }
        }

        #endregion

    }
}
