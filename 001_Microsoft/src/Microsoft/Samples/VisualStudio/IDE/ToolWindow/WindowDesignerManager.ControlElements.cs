/*
 * Keeps a loaded designer window's XML tree in step with the host process and the property panel.
 * Controls are found by comparing a string-table attribute, the control-name attribute, ordinally
 * against a name. Multi-page controls keep their pages as child elements with a string-table
 * element name. Page labels travel as NUL-separated UTF-16 byte data. CreateControlsRecursive
 * walks a tree and asks HostPipeClient to create the controls it recognises. The property-panel
 * methods gather current values, call the host's property-panel entry, and apply the actions it
 * returns back through the panel and SetPropertyValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Designer;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerManager
    {
        /// <summary>
        /// Changes z-order by moving the control's element within its parent's children, so sibling
        /// order stands for stacking. Returns false when the window isn't loaded, no element
        /// carries the name, or the match has no parent. Only the first match in document order is
        /// moved.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool ReorderControl(string windowName, string controlName, bool front)
        {
            // 查找对应的窗口数据及元素
            var windowData = GetLoadedWindow(windowName);
            // Descendants skips the root, so the window element itself is never the target. The
            // name comparison is ordinal and case-sensitive.
            var targetElement = windowData?.RootElement?.Descendants().FirstOrDefault(e => {
                var attr = e.Attribute(StringTable.StringTable.Lookup(134806));
                return attr != null && string.Equals(attr.Value, controlName, StringComparison.Ordinal);
            });

            var parent = targetElement?.Parent;
            if (targetElement == null || parent == null)
                return false;

            // 从树中移除该节点
            targetElement.Remove();

            // 根据 Z 轴参数重新插入
            if (front)
            {
                // Appending as the last child places it in front of every sibling.
                parent.Add(targetElement);
            }
            else
            {
                // Inserting as the first child places it behind every sibling.
                parent.AddFirst(targetElement);
            }

            // Flags the window as modified after the tree change.
            MarkDirty(windowName);
            return true;
        }

        /// <summary>
        /// Creates host controls depth-first from an XML subtree. Page elements are not controls;
        /// their children go to the same parent, with the page's position as the tab index. Any
        /// other element needs a name and a component with a non-zero fn创建. If the host returns a
        /// handle, the control is recorded in created and becomes the parent of its own children.
        /// Children are still visited when creation is skipped or fails; they attach to the nearest
        /// created ancestor.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void CreateControlsRecursive(WindowXmlData xmlData, XElement element, string parentControlName, List<CreatedDesignerControl> created, int parentTabIndex = -1)
        {
            if (string.Equals(element.Name.LocalName, StringTable.StringTable.Lookup(138638), StringComparison.Ordinal))
            {
                // 查找当前节点在父节点的同名子节点中的序号
                var parent = element.Parent;
                // Counts the page siblings that come before this page. With pages A, B and C under
                // one parent, C gets 2. A page with no parent gets 0.
                int tabIndex = parent == null ? 0 : parent.Elements(StringTable.StringTable.Lookup(138638))
                    .TakeWhile(e => e != element)
                    .Count();

                // ToList takes a snapshot of the children before recursing into them.
                foreach (var childElement in element.Elements().ToList())
                    CreateControlsRecursive(xmlData, childElement, parentControlName, created, tabIndex);
                return;
            }
            var typeName = element.Name.LocalName;

            // 无论子树能否创建为 WPF 控件，都继续递归，避免业务子树丢失。
            {
                var controlName = element.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                var componentInfo = FindComponentInfo(typeName);
                // Elements without a name, with an unknown type, or whose component has no fn创建
                // are not created, but their subtree is still walked below.
                if (!string.IsNullOrEmpty(controlName) && componentInfo != null && componentInfo.fn创建 != IntPtr.Zero)
                {
                    var creationParameters = WindowParameterBuilder.BuildWindowCreationParameters(element, xmlData.ProjectPath, xmlData.WindowName);
                    var primaryValue = GetPrimaryPropertyValue(componentInfo, element);
                    // parentTabIndex tells the host which page of the parent receives the control;
                    // -1 means no page.
                    var windowHandle = HostPipeClient.Instance().CreateControl(xmlData.WindowName, controlName, typeName, parentControlName, creationParameters, primaryValue, parentTabIndex);
                    if (windowHandle != IntPtr.Zero)
                    {
                        created.Add(new CreatedDesignerControl
                        {
                            Name = controlName,
                            ComponentType = typeName,
                            WindowHandle = windowHandle,
                            ParentName = parentControlName,
                            ParentTabIndex = parentTabIndex
                        });
                        // The new control becomes the parent for its children, and the tab index
                        // is reset because they sit directly inside it rather than in a page.
                        parentControlName = controlName;
                        parentTabIndex = -1;
                    }
                }
            }

            // Non-page children always get -1, because a tab index only applies to elements
            // directly inside a page element.
            foreach (var childElement in element.Elements().ToList())
                CreateControlsRecursive(xmlData, childElement, parentControlName, created, -1);
        }

        /// <summary>
        /// 在 XML 树中定位属性面板选中的容器节点，并返回目标页节点或窗口节点。
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static XElement GetOrCreateChildElement(WindowXmlData xmlData, string parentControlName, int parentTabIndex)
        {
            // An empty parent name, or the window's own name, resolves to the root. Otherwise the
            // first descendant with that control name is used, or null if none exists. A negative
            // tab index returns that container itself.
            if (xmlData?.RootElement == null) return null;

            if (string.IsNullOrEmpty(parentControlName) ||
                string.Equals(parentControlName, xmlData.WindowName, StringComparison.Ordinal))
            {
                return xmlData.RootElement;
            }

            var parent = xmlData.RootElement.Descendants().FirstOrDefault(e =>
            {
                var tag = e.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                return string.Equals(tag, parentControlName, StringComparison.Ordinal);
            });
            if (parent == null) return null;
            if (parentTabIndex < 0) return parent;

            var tabs = parent.Elements(StringTable.StringTable.Lookup(138638)).ToList();
            // A container with no page elements yet is seeded from the custom data stored for this
            // project, window and control. The data uses the same NUL-separated UTF-16 format as
            // GetMultiTabPageCount.
            if (tabs.Count == 0)
            {
                var data = ProjectPaths.CustomDataStore.ReadEntry(
                    xmlData.ProjectPath,
                    xmlData.WindowName,
                    parentControlName,
                    StringTable.StringTable.Lookup(141012));
                // Fewer than 2 bytes cannot hold one UTF-16 character, so such data adds no pages.
                if (data.Length >= 2)
                {
                    var parts = Encoding.Unicode.GetString(data).Split('\0');
                    var pageCount = parts.Length;
                    // A trailing NUL leaves an empty last part. Dropping it makes "A\0B\0" give 2
                    // pages, not 3. Empty names in the middle are kept as pages.
                    if (pageCount > 0 && parts[pageCount - 1].Length == 0) pageCount--;
                    for (var i = 0; i < pageCount; i++)
                    {
                        var page = new XElement(StringTable.StringTable.Lookup(138638), new XAttribute(StringTable.StringTable.Lookup(141024), parts[i]));
                        parent.Add(page);
                        tabs.Add(page);
                    }
                }
            }

            // Pads with unnamed pages until the index exists. With 2 pages and parentTabIndex 4,
            // three empty pages are appended and the fifth one is returned.
            while (tabs.Count <= parentTabIndex)
            {
                var page = new XElement(StringTable.StringTable.Lookup(138638), new XAttribute(StringTable.StringTable.Lookup(141024), string.Empty));
                parent.Add(page);
                tabs.Add(page);
            }

            return tabs[parentTabIndex];
        }

        /// <summary>
        /// 从 XML 元素中读取组件主属性的值
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetPrimaryPropertyValue(DynamicComponentInfo componentInfo, XElement element)
        {
            // A value comes back only when 属性列表 declares the fixed string-table property name and
            // the element has that attribute. Otherwise the result is an empty string, never null.
            var primaryMeta = componentInfo?.属性列表?.FirstOrDefault(m => m.名称 == StringTable.StringTable.Lookup(141056));
            return primaryMeta != null ? element?.Attribute(primaryMeta.名称)?.Value ?? string.Empty : string.Empty;
        }

        /// <summary>
        /// Builds a new control element without attaching it to any tree. Position is rounded half
        /// away from zero and clamped to at least 0. Size starts from defaults chosen by 组件类型 and
        /// 名称; explicit width or height override them and are clamped to at least 1.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private XElement CreateComponentElement(DynamicComponentInfo componentInfo, string controlName, float offsetX, float offsetY, float? width = null, float? height = null)
        {
            // For example, 12.5 becomes 13, and -3.4 rounds to -3 and is clamped to 0.
            offsetX = Math.Max(0, (float)Math.Round(offsetX, MidpointRounding.AwayFromZero));
            offsetY = Math.Max(0, (float)Math.Round(offsetY, MidpointRounding.AwayFromZero));
            // The default is 100×28 when 组件类型 is 0 and 160×100 otherwise. 组件类型 3 then forces
            // 26×26.
            float finalWidth = componentInfo.组件类型 == 0 ? 100 : 160; 
            float finalHeight = componentInfo.组件类型 == 0 ? 28 : 100; 

            if (componentInfo.组件类型 == 3)    
            {
                finalWidth = 26;
                finalHeight = 26;
            }
            else
            {
                // These name-based overrides apply only when 组件类型 isn't 3. An exact name match
                // gives 120×24. A name containing either of two string-table fragments gives
                // 180×120.
                if (componentInfo.名称 == StringTable.StringTable.Lookup(141032)) { finalWidth = 120; finalHeight = 24; }
                else if (componentInfo.名称.Contains(StringTable.StringTable.Lookup(141042)) || componentInfo.名称.Contains(StringTable.StringTable.Lookup(141050))) { finalWidth = 180; finalHeight = 120; }
            }

            // A width of 0.4 rounds to 0 and is clamped to 1.
            if (width.HasValue) finalWidth = Math.Max(1, (float)Math.Round(width.Value, MidpointRounding.AwayFromZero));
            if (height.HasValue) finalHeight = Math.Max(1, (float)Math.Round(height.Value, MidpointRounding.AwayFromZero));

            var element = new XElement(componentInfo.名称);
            element.SetAttributeValue(StringTable.StringTable.Lookup(134806), controlName); 
            // Each declared property is written with its default value text, or empty if it has
            // none. Four names are skipped entirely, and two names get fixed string-table values
            // instead of their defaults.
            foreach (var meta in componentInfo.属性列表)
            {
                var val = meta.GetDefaultValueString() ?? "";
                if (meta.名称 == StringTable.StringTable.Lookup(133870) || meta.名称 == StringTable.StringTable.Lookup(133878) || meta.名称 == StringTable.StringTable.Lookup(133886) || meta.名称 == StringTable.StringTable.Lookup(133894)) continue; 
                if (meta.名称 == StringTable.StringTable.Lookup(140968)) val = StringTable.StringTable.Lookup(50456);
                else if (meta.名称 == StringTable.StringTable.Lookup(141056)) val = StringTable.StringTable.Lookup(50442);
                element.SetAttributeValue(meta.名称, val);
            }

            // Writes a single attribute holding offsetX, offsetY, width and height in that order.
            // Each is formatted with the same string-table format and joined by a string-table
            // separator.
            element.SetAttributeValue(StringTable.StringTable.Lookup(136618), string.Join(StringTable.StringTable.Lookup(99150), offsetX.ToString(StringTable.StringTable.Lookup(1184)), offsetY.ToString(StringTable.StringTable.Lookup(1184)), Math.Round(finalWidth, MidpointRounding.AwayFromZero).ToString(StringTable.StringTable.Lookup(1184)), Math.Round(finalHeight, MidpointRounding.AwayFromZero).ToString(StringTable.StringTable.Lookup(1184))));
            // 组件类型 2 is the kind IsMultiTabComponent treats as multi-page, so the new element
            // starts with one unnamed page.
            if (componentInfo.组件类型 == 2)
            {
                element.Add(new XElement(StringTable.StringTable.Lookup(138638), new XAttribute(StringTable.StringTable.Lookup(141024), string.Empty)));
            }
            return element;
        }

        /// <summary>
        /// 统计多页面控件数据中的页数量
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int GetMultiTabPageCount(byte[] data)
        {
            // Null data or fewer than 2 bytes gives 0. Otherwise the UTF-16 text is split on NUL
            // and an empty trailing part is not counted. "A\0B\0" and "A\0B" both give 2, and a
            // lone "\0" gives 1.
            if (data == null || data.Length < 2) return 0;
            var parts = Encoding.Unicode.GetString(data).Split('\0');
            var count = parts.Length;
            if (count > 0 && parts[count - 1].Length == 0) count--;
            return Math.Max(0, count);
        }

        /// <summary>
        /// 将多页面属性编辑器保存的结果回写到对应控件的 XML 树中
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SyncMultiTabPages(string windowName, string controlName, byte[] data)
        {
            // Does nothing unless the window is loaded, the named element exists, and its
            // component has 组件类型 2. Null or short data means zero names, which ends up removing
            // every page element.
            var targetElement = GetLoadedWindow(windowName)?.RootElement?.Descendants().FirstOrDefault(e => {
                var attr = e.Attribute(StringTable.StringTable.Lookup(134806));
                return attr != null && string.Equals(attr.Value, controlName, StringComparison.Ordinal);
            });
            if (targetElement == null) return;

            var componentInfo = FindComponentInfo(targetElement.Name.LocalName);
            if (componentInfo == null || componentInfo.组件类型 != 2) return;

            var names = new List<string>();
            if (data != null && data.Length >= 2)
            {
                var text = Encoding.Unicode.GetString(data);
                names.AddRange(text.Split('\0'));
                if (names.Count > 0 && names[names.Count - 1].Length == 0) names.RemoveAt(names.Count - 1);
            }

            var pages = targetElement.Elements(StringTable.StringTable.Lookup(138638)).ToList();
            var oldNames = pages.Select(e => e.Attribute(StringTable.StringTable.Lookup(141024))?.Value ?? string.Empty).ToList();

            // When the counts match, pages are renamed in place by position, so each page keeps
            // the controls inside it.
            if (pages.Count == names.Count)
            {
                for (var i = 0; i < names.Count; i++)
                    pages[i].SetAttributeValue(StringTable.StringTable.Lookup(141024), names[i]);
                return;
            }

            // When the counts differ, a one-step lookahead merge keeps the page elements whose
            // names survive, along with their contents. This stops a single inserted or deleted
            // page from shifting contents onto the wrong page.
            var newPages = new List<XElement>();
            var pageIndex = 0;
            var nameIndex = 0;
            while (pageIndex < pages.Count || nameIndex < names.Count)
            {
                if (pageIndex < pages.Count && nameIndex < names.Count &&
                    string.Equals(oldNames[pageIndex], names[nameIndex], StringComparison.Ordinal))
                {
                    pages[pageIndex].SetAttributeValue(StringTable.StringTable.Lookup(141024), names[nameIndex]);
                    newPages.Add(pages[pageIndex]);
                    pageIndex++;
                    nameIndex++;
                    continue;
                }

                // If the current old page matches the next new name, the current name is an
                // insertion. Old [A,B,C] and new [A,X,B,C] give A, a new X, B, C. If the next old
                // page matches the current name, the current old page was deleted. Old [A,B,C] and
                // new [A,C] drop B.
                var nextPageMatchesName = pageIndex < pages.Count && nameIndex + 1 < names.Count &&
                    string.Equals(oldNames[pageIndex], names[nameIndex + 1], StringComparison.Ordinal);
                var nextNameMatchesPage = pageIndex + 1 < pages.Count && nameIndex < names.Count &&
                    string.Equals(oldNames[pageIndex + 1], names[nameIndex], StringComparison.Ordinal);

                if (nextPageMatchesName)
                {
                    newPages.Add(new XElement(StringTable.StringTable.Lookup(138638), new XAttribute(StringTable.StringTable.Lookup(141024), names[nameIndex])));
                    nameIndex++;
                    continue;
                }

                if (nextNameMatchesPage)
                {
                    pageIndex++;
                    continue;
                }

                // With no match either way, the old page is reused under the new name. Leftover
                // names become new empty pages, and leftover old pages are dropped.
                if (pageIndex < pages.Count && nameIndex < names.Count)
                {
                    pages[pageIndex].SetAttributeValue(StringTable.StringTable.Lookup(141024), names[nameIndex]);
                    newPages.Add(pages[pageIndex]);
                    pageIndex++;
                    nameIndex++;
                }
                else if (nameIndex < names.Count)
                {
                    newPages.Add(new XElement(StringTable.StringTable.Lookup(138638), new XAttribute(StringTable.StringTable.Lookup(141024), names[nameIndex])));
                    nameIndex++;
                }
                else
                {
                    pageIndex++;
                }
            }

            // All old pages are detached first, so reused elements are re-added as moves rather
            // than clones. Non-page children stay in place, ahead of the rebuilt pages.
            foreach (var page in pages) page.Remove();
            foreach (var page in newPages) targetElement.Add(page);
        }

        /// <summary>
        /// 以树中已有的控件名称为准，生成一个带数字后缀的唯一名称
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string GetUniqueNameInTree(XElement root, string baseName)
        {
            // Gathers every non-empty control name below root; the root's own attribute is
            // excluded because Descendants skips it. Matching is ordinal, so names that differ
            // only in case count as distinct.
            var usedNames = new HashSet<string>(
                root.Descendants()
                    .Select(e => e.Attribute(StringTable.StringTable.Lookup(134806))?.Value)
                    .Where(n => !string.IsNullOrEmpty(n)),
                StringComparer.Ordinal);
            return AppendNumberUntilUnique(usedNames, baseName);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string AppendNumberUntilUnique(HashSet<string> usedNames, string baseName)
        {
            // A number is always appended, starting at 1, even when baseName itself is free. With
            // Button1 and Button2 taken, "Button" yields Button3. The result is added to
            // usedNames, so repeated calls with one set never collide.
            for (var suffix = 1; ; suffix++)
            {
                var candidate = baseName + suffix;
                if (usedNames.Contains(candidate)) continue;
                usedNames.Add(candidate);
                return candidate;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string RenameToUnique(HashSet<string> usedNames, HashSet<string> reservedNames, string originalName, string baseName)
        {
            // An empty original falls back to baseName numbering. A name still in reservedNames is
            // returned unchanged and removed from that set, so a second request for the same name
            // gets renumbered.
            if (string.IsNullOrEmpty(originalName))
                return AppendNumberUntilUnique(usedNames, baseName);

            // 名称仍被保留时直接沿用
            if (reservedNames.Remove(originalName))
                return originalName;

            // 拆出末尾的数字部分，从下一个编号开始查找
            var prefix = originalName;
            // Splits off trailing digits. "Label12" gives prefix "Label" and starts the search at
            // 13. "Label" starts at 1. "42" gives an empty prefix and yields "43" if that is free.
            var number = 0;
            var digitStart = originalName.Length;
            while (digitStart > 0 && char.IsDigit(originalName[digitStart - 1]))
                digitStart--;
            if (digitStart < originalName.Length)
            {
                prefix = originalName.Substring(0, digitStart);
                // A digit run too long for int makes TryParse leave number at 0, so the search
                // starts at 1.
                int.TryParse(originalName.Substring(digitStart), out number);
            }

            // The chosen candidate is added to usedNames before it is returned, so later calls
            // sharing the set skip it.
            for (var suffix = Math.Max(1, number + 1); ; suffix++)
            {
                var candidate = prefix + suffix;
                if (usedNames.Contains(candidate)) continue;
                usedNames.Add(candidate);
                return candidate;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DynamicComponentInfo FindComponentInfo(string typeName)
        {
            // Linear search on exact, case-sensitive 名称; the first match wins. Returns null when
            // the list isn't loaded. Unlike GetPropertyEnumDefinition, it doesn't call
            // EnsureComponentsLoaded.
            if (dynamicComponents == null) return null;
            foreach (var comp in dynamicComponents) if (comp.名称 == typeName) return comp;
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static byte[] ReadFieldBytes(IntPtr basePtr, CppStructParser.CppFieldInfo field)
        {
            // Copies field.Size raw bytes starting at basePtr plus field.Offset. A missing field,
            // or any exception during allocation or copy, yields null.
            if (field == null) return null;
            try
            {
                var buffer = new byte[field.Size];
                Marshal.Copy(IntPtr.Add(basePtr, field.Offset), buffer, 0, buffer.Length);
                return buffer;
            }
            catch { return null; }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private DynamicPropertyMeta FindPropertyMeta(DynamicComponentInfo componentInfo, string propertyName)
        {
            // Returns the first entry in 属性列表 whose name equals propertyName. It returns null if
            // the component, the list or a match is missing.
            if (componentInfo?.属性列表 == null)
                return null;

            return componentInfo.属性列表.FirstOrDefault(p => p.名称 == propertyName);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsMultiTabComponent(string componentType)
        {
            // Unknown component types also return false.
            var comp = FindComponentInfo(componentType);
            return comp != null && comp.组件类型 == 2; // 2 = MultiTab
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        [Obsolete("Metadata is copied from the x86 host catalog.")]
        private DynamicPropertyMeta ReadPropertyMetaFromNative(DynamicComponentInfo componentInfo, string propertyName)
        {
            // Walks 属性个数 native records laid out by a CppStructParser layout and returns the first
            // whose UTF-16 name equals propertyName. It returns null for a zero pointer, a zero
            // count, an unknown layout, or no match.
            if (componentInfo == null || componentInfo.属性元信息 == IntPtr.Zero || componentInfo.属性个数 == 0)
                return null;

            var layout = CppStructParser.Instance.GetLayout(StringTable.StringTable.Lookup(141064));
            if (layout == null)
                return null;

            int stride = layout.TotalSize;
            // Fields missing from the layout are tolerated: numbers then read as 0 and strings as
            // null. Without the name field, no record can match a non-null propertyName.
            var fSeq = layout.FindField(StringTable.StringTable.Lookup(141082));
            var fName = layout.FindField(StringTable.StringTable.Lookup(136692));
            var fType = layout.FindField(StringTable.StringTable.Lookup(16598));
            var fEnum = layout.FindField(StringTable.StringTable.Lookup(17230));
            var fDesc = layout.FindField(StringTable.StringTable.Lookup(141090));
            var fNullable = layout.FindField(StringTable.StringTable.Lookup(141098));
            var fSubVal = layout.FindField(StringTable.StringTable.Lookup(141106));
            var fDefColl = layout.FindField(StringTable.StringTable.Lookup(141114));

            for (int i = 0; i < componentInfo.属性个数; i++)
            {
                // Record i starts i × TotalSize bytes past the base; with TotalSize 40, record 3
                // starts at byte 120.
                var ptr = IntPtr.Add(componentInfo.属性元信息, i * stride);
                var name = fName != null ? CppStructParser.ReadUtf16StringField(ptr, fName) : null;

                if (name == propertyName)
                {
                    return new DynamicPropertyMeta
                    {
                        序号 = fSeq != null ? CppStructParser.ReadInt32Field(ptr, fSeq) : 0,
                        名称 = name,
                        类型 = fType != null ? CppStructParser.ReadInt32Field(ptr, fType) : 0,
                        枚举值 = fEnum != null ? CppStructParser.ReadUtf16StringField(ptr, fEnum) : null,
                        说明 = fDesc != null ? CppStructParser.ReadUtf16StringField(ptr, fDesc) : null,
                        可空 = fNullable != null ? CppStructParser.ReadInt32Field(ptr, fNullable) : 0,
                        子项 = fSubVal != null ? CppStructParser.ReadInt32Field(ptr, fSubVal) : 0,
                        默认值原始 = ReadFieldBytes(ptr, fDefColl)
                    };
                }
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetPropertyEnumDefinition(string componentType, string propertyName)
        {
            // Loads the components first, then returns the property's 枚举值 text. Any missing piece
            // or exception yields an empty string, never null.
            try
            {
                EnsureComponentsLoaded();

                if (dynamicComponents == null || dynamicComponents.Count == 0)
                    return "";

                var comp = FindComponentInfo(componentType);

                if (comp == null)
                    return "";

                var meta = FindPropertyMeta(comp, propertyName);
                if (meta != null && !string.IsNullOrEmpty(meta.枚举值))
                    return meta.枚举值;

                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool InvokePropertyPanelCallback(string componentType, string propName, string currentValue, string newValue, PropertyPanelControl panel)
        {
            // Sends the panel object's current property values to the host with code 0. The old
            // and new values are first passed through ResolveEnumValue. Any returned actions are
            // applied, and response.Succeeded decides whether the edit goes ahead.
            try
            {
                var comp = FindComponentInfo(componentType);
                if (comp == null || comp.fn全局属性面板 == IntPtr.Zero)
                    return true; // 没有注册回调则默认允许修改

                // A null panel gives an empty object name and a null window name.
                var objectName = panel?.GetCurrentObjectName() ?? string.Empty;
                var propertyValues = CollectPropertyValues(componentType, objectName, panel?.GetCurrentWindowName());
                var response = HostPipeClient.Instance().InvokePropertyPanel(
                    componentType,
                    propName,
                    ResolveEnumValue(componentType, propName, currentValue),
                    ResolveEnumValue(componentType, propName, newValue),
                    propertyValues,
                    0);
                // Actions are applied even when the host reports failure.
                ApplyPropertyActions(componentType, objectName, panel?.GetCurrentWindowName(), panel, response.Items);
                return response.Succeeded;
            }
            catch (Exception)
            {
                return true; // 调用异常时默认允许修改
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void InvokePropertyPanelResponseCallback(string componentType, PropertyPanelControl panel)
        {
            // Makes the same host call with code 11 and no property name or values. A missing
            // panel, component or callback makes it a no-op. Exceptions are swallowed, so actions
            // applied before a failure stay applied.
            try
            {
                var comp = FindComponentInfo(componentType);
                if (comp == null || comp.fn全局属性面板 == IntPtr.Zero || panel == null)
                    return;

                var objectName = panel.GetCurrentObjectName() ?? string.Empty;
                var windowName = panel.GetCurrentWindowName();
                var propertyValues = CollectPropertyValues(componentType, objectName, windowName);
                var response = HostPipeClient.Instance().InvokePropertyPanel(componentType, null, null, null, propertyValues, 11);
                ApplyPropertyActions(componentType, objectName, windowName, panel, response.Items);
            }
            catch (Exception)
            {
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private Dictionary<string, string> CollectPropertyValues(string componentType, string objectName, string windowName)
        {
            // Ordinal-keyed snapshot of every property of the type, read through
            // GetCurrentPropertyTextValue; a repeated name keeps the later value.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var prop in GetComponentProperties(componentType))
                values[prop.名称] = GetCurrentPropertyTextValue(objectName, prop.名称, windowName);
            return values;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ApplyPropertyActions(string componentType, string objectName, string windowName, PropertyPanelControl panel, IEnumerable<HostPipeClient.RemoteItem> actions)
        {
            // Applies host actions in order. Id 1 enables or disables a panel row, Id 2 sets a
            // property value, and any other Id is ignored.
            if (actions == null)
                return;

            foreach (var action in actions)
            {
                if (action.Id == 1)
                {
                    panel?.SetRowEnabled(action.Name, action.IsEnabled);
                    continue;
                }
                if (action.Id != 2) continue;
                // An Id 2 action naming an unknown property is skipped.
                var member = GetPropertyMetadata(componentType, action.Name);
                if (member == null) continue;
                // The text is converted by the property's 类型 before it is stored under its 序号. The
                // panel row then shows the unconverted text.
                var data = ConvertPropertyValue(member.类型, action.Value);
                SetPropertyValue(componentType, objectName, member.序号, data, action.Name, action.Value, windowName);
                panel?.UpdatePropertyValue(action.Name, action.Value);
            }
        }
    }
}
