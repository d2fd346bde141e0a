/*
 * Keeps a cached list of component metadata and uses it to create designer windows and controls
 * through the host pipe, keeping each window's XML tree and undo history in step. The catalog is
 * fetched and parsed once under a lock, then written out as JSON grouped by module. Each creation
 * path loads the metadata, builds parameter bytes from an XML element, and asks the host for a
 * handle. The element is added to the tree, or kept there, only when a handle or created control
 * comes back. Paste and clipboard capture carry per-control custom data across, keyed by object
 * and property name.
 */
namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Xml.Linq;
    using System.Globalization;
    using ComponentRegistry;
    using Designer;
    using LibraryArchive;
    using ProjectPaths;

    public partial class WindowDesignerManager
    {
        /// <summary>
        /// 获取窗口组件元数据
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DynamicComponentInfo GetWindowComponentMetadata()
        {
            // Loading may throw when the catalog cannot be fetched or parsed; this method does not
            // catch it.
            EnsureComponentsLoaded();
            // The first parsed entry is returned, so the catalog's order decides which component
            // counts as the window; an empty list gives null.
            return dynamicComponents != null && dynamicComponents.Count > 0 ? dynamicComponents[0] : null;
        }

        /// <summary>
        /// 获取所有组件元数据
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<DynamicComponentInfo> GetAllComponentsMetadata()
        {
            EnsureComponentsLoaded();
            // Returns the cached list itself, not a copy, so a caller that changes it changes what
            // every later lookup sees.
            return dynamicComponents;
        }

        /// <summary>
        /// 确保组件元数据已加载
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void EnsureComponentsLoaded()
        {
            // cacheLock makes the fetch happen once even when several threads ask at the same
            // moment; the second caller waits and then takes the early return.
            lock (cacheLock)
            {
                if (isInitialized && dynamicComponents != null)
                    return;

                try
                {
                    // The catalog comes from the host process, so this call fails if the pipe to
                    // the host is not available.
                    dynamicComponents = ComponentInfoParser.ParseComponents(HostPipeClient.Instance().GetCatalog());

                    // 只有成功获取到元数据后,才标记为已加载
                    isInitialized = true;

                    // 自动导出组件JSON到插件数据目录
                    ExportComponentsJson();
                }
                catch (Exception ex)
                {
                    // An empty list replaces whatever was cached, and with the flag reset the next
                    // call fetches again. The exception is still rethrown, so callers learn of the
                    // failure.
                    dynamicComponents = new List<DynamicComponentInfo>();
                    isInitialized = false; // 加载失败时保持false，允许重试
                    throw;
                }
            }
        }

        /// <summary>
        /// 主动加载组件元数据并导出JSON
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnsureUILibraryLoadedAndExportJson()
        {
            // Nothing more than a load: the JSON export happens as part of the first successful
            // load and is not repeated on later calls.
            EnsureComponentsLoaded();
        }

        /// <summary>
        /// Groups component names under their module name and writes them to
        /// data/DynamicPageClass.json under the plugin path. Any failure, such as a read-only
        /// folder, is discarded so callers are never interrupted by the export.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExportComponentsJson()
        {
            try
            {
                // With nothing loaded there is nothing to write, and an existing file is left as
                // it was.
                if (dynamicComponents == null || dynamicComponents.Count == 0)
                    return;

                string pluginPath = GlobalConfig.PluginPath;
                // Without a plugin path there is no place to write to, so the export is skipped.
                if (string.IsNullOrEmpty(pluginPath))
                {
                    return;
                }

                string dataDir = Path.Combine(pluginPath, "data");
                if (!Directory.Exists(dataDir))
                    Directory.CreateDirectory(dataDir);

                string jsonFilePath = Path.Combine(dataDir, "DynamicPageClass.json");

                // Entries missing a module or a name are skipped, and a name is kept once per
                // module. For example, entries (A, x), (A, x), (A, y), (B, x) give A: [x, y] and
                // B: [x].
                Dictionary<string, List<string>> moduleGroups = new Dictionary<string, List<string>>();
                foreach (var comp in dynamicComponents)
                {
                    if (string.IsNullOrEmpty(comp.模块名) || string.IsNullOrEmpty(comp.名称))
                        continue;
                    if (!moduleGroups.ContainsKey(comp.模块名))
                        moduleGroups[comp.模块名] = new List<string>();
                    if (!moduleGroups[comp.模块名].Contains(comp.名称))
                        moduleGroups[comp.模块名].Add(comp.名称);
                }

                // The JSON is built by hand. Each module becomes an object holding its class_name
                // and a methods array. A comma goes before every module but the first. When no
                // entry has both a module and a name, the result is just the two braces with empty
                // lines between them.
                StringBuilder jsonBuilder = new StringBuilder();
                jsonBuilder.Append("{\n");
                int moduleIndex = 0;
                foreach (var kvp in moduleGroups)
                {
                    if (moduleIndex > 0)
                        jsonBuilder.Append(",\n");
                    jsonBuilder.Append("  \"" + EscapeJsonString(kvp.Key) + "\": {\n");
                    jsonBuilder.Append("    \"class_name\": \"" + EscapeJsonString(kvp.Key) + "\",\n");
                    jsonBuilder.Append("    \"methods\": [\n");
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        jsonBuilder.Append("      \"" + EscapeJsonString(kvp.Value[i]) + "\"");
                        if (i < kvp.Value.Count - 1)
                            jsonBuilder.Append(",\n");
                        else
                            jsonBuilder.Append("\n");
                    }
                    jsonBuilder.Append("    ]\n");
                    jsonBuilder.Append("  }");
                    moduleIndex++;
                }
                jsonBuilder.Append("\n}");

                string jsonContent = jsonBuilder.ToString();
                // The file is overwritten on each export, so it always reflects the last
                // successful load.
                File.WriteAllText(jsonFilePath, jsonContent, Encoding.UTF8);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Escapes backslash, quote, newline, carriage return and tab so a value can sit inside a
        /// JSON string literal. Null or empty input gives an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string EscapeJsonString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            // Backslashes are doubled first, so the backslashes added by the later replacements
            // are not doubled again. For example, a"b becomes a\"b and a\b becomes a\\b.
            return s.Replace("\\", "\\\\")
                     .Replace("\"", "\\\"")
                     .Replace("\n", "\\n")
                     .Replace("\r", "\\r")
                     .Replace("\t", "\\t");
        }

        /// <summary>
        /// 从XML数据创建窗口实例（供UI线程调用）
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IntPtr CreateWindowFromXml(XElement windowElement, string windowName)
        {
            // Any exception, including a failed metadata load, ends in IntPtr.Zero, so callers
            // only need to check the handle.
            try
            {
                EnsureComponentsLoaded();
                // Both caches are cleared before the parameters are built, so the new window reads
                // fresh archive and custom data. The catch block resets them if anything fails.
                ArchiveCache.ClearCache();
                CustomDataStore.ClearSnapshot();

                DynamicComponentInfo windowMetadata = FindComponentInfo(StringTable.StringTable.Lookup(109760));
                // Without metadata for this type, or without a create function pointer, the host
                // cannot build the window, so nothing is sent.
                if (windowMetadata == null || windowMetadata.fn创建 == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }

                // Works on a copy, so setting 自身方法 and the name never alters the caller's element.
                XElement windowCopy = new XElement(windowElement);
                windowCopy.SetAttributeValue("自身方法", "1");
                if (!string.IsNullOrEmpty(windowName))
                {
                    windowCopy.SetAttributeValue(StringTable.StringTable.Lookup(134806), windowName);
                }

                // 获取当前窗口的 ProjectPath
                var windowData = GetLoadedWindow(windowName);
                // If the window is not among the loaded windows, the project path is null and the
                // parameters are built without it.
                string projectPath = windowData?.ProjectPath;

                byte[] windowParamBytes = WindowParameterBuilder.BuildWindowCreationParameters(windowCopy, projectPath, windowName);
                if (windowParamBytes == null || windowParamBytes.Length == 0)
                {
                    return IntPtr.Zero;
                }

                // The primary value is read from the caller's element, not the copy, so it does
                // not see the attributes set above.
                string primaryValue = GetPrimaryPropertyValue(windowMetadata, windowElement);

                IntPtr windowHandle = HostPipeClient.Instance().CreateWindow(
                    windowName,
                    StringTable.StringTable.Lookup(109760),
                    windowParamBytes,
                    primaryValue
                );

                // On success the handle is stored on the loaded window entry, which is looked up
                // again here. A window that is not loaded is still created but has nothing
                // recorded.
                if (windowHandle != IntPtr.Zero)
                {
                    // 标记窗口已成功创建（PtrCreated）
                    var windowDataAfter = GetLoadedWindow(windowName);
                    if (windowDataAfter != null)
                    {
                        // 非空的窗口句柄同时标记已创建状态
                        windowDataAfter.WindowObjectPtr = windowHandle;
                    }
                }

                return windowHandle;
            }
            catch (Exception ex)
            {
                // The caches are reset, not just cleared, so nothing half-built from the failed
                // attempt stays behind.
                ArchiveCache.ResetCache();
                CustomDataStore.ResetSnapshot();
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// 创建子控件
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CreatedDesignerControl CreateChildControl(string windowName, string componentType, 
            float left, float top, float? requestedWidth = null, float? requestedHeight = null,
            string parentControlName = null, int parentTabIndex = -1, 
            bool recordHistory = true)
        {
            // Returns null on every failure, and on any exception. The XML tree is only changed
            // once the host has returned a control handle.
            try
            {
                EnsureComponentsLoaded();
                var windowData = GetLoadedWindow(windowName);
                var metadata = FindComponentInfo(componentType);

                // The window's own type is refused, so a window cannot be created inside another
                // window through this path.
                if (windowData?.RootElement == null || metadata == null || metadata.fn创建 == IntPtr.Zero || componentType == StringTable.StringTable.Lookup(109760))
                {
                    return null;
                }

                // The new name is made unique across the whole window tree, not only among the
                // parent's children.
                string generatedName = GetUniqueNameInTree(windowData.RootElement, componentType);
                XElement childElement = CreateComponentElement(metadata, generatedName, left, top, requestedWidth, requestedHeight);
                // The custom data for the new element's dynamic properties is applied before the
                // host builds the control, so the control can read it when it is created.
                ApplyStructureCustomData(windowData, CollectDynamicPropertyValues(windowData, childElement), false);
                
                // With no parent name the control goes straight onto the window. Otherwise the
                // parent element is found, or made for that tab index, by GetOrCreateChildElement.
                string parentName = string.IsNullOrEmpty(parentControlName) ? windowName : parentControlName;
                XElement parentElement = GetOrCreateChildElement(windowData, parentName, parentTabIndex);
                if (parentElement == null)
                {
                    return null;
                }

                byte[] paramBytes = WindowParameterBuilder.BuildWindowCreationParameters(childElement, windowData.ProjectPath, windowData.WindowName);
                if (paramBytes == null || paramBytes.Length == 0)
                {
                    return null;
                }

                string primaryValue = GetPrimaryPropertyValue(metadata, childElement);

                IntPtr controlHandle = HostPipeClient.Instance().CreateControl(windowName, generatedName, componentType, parentName, paramBytes, primaryValue, parentTabIndex);
                if (controlHandle == IntPtr.Zero)
                {
                    return null;
                }

                // The index is taken before the add, so it is the new child's position. For
                // example, a parent with three children gives index 3.
                int childIndex = parentElement.Elements().Count();
                parentElement.Add(childElement);
                // Callers that record history themselves pass false to avoid a second undo entry.
                if (recordHistory)
                {
                    PushControlCreationHistory(windowName, childElement, parentName, parentTabIndex, childIndex, null, null);
                }

                // The host is told to reorder the new control right after it is created and added
                // to the tree.
                HostPipeClient.Instance().ReorderControl(windowName, generatedName, true);
                MarkDirty(windowName);

                return new CreatedDesignerControl
                {
                    Name = generatedName,
                    ComponentType = componentType,
                    WindowHandle = controlHandle,
                    ParentName = parentName,
                    ParentTabIndex = parentTabIndex
                };
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Pushes one control-creation entry onto the window's undo stack and clears its redo
        /// stack, as any new edit does. Nothing happens without a window name or an element.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PushControlCreationHistory(string windowName, XElement childElement, string parentControlName, int parentTabIndex, int childIndex, WindowStateSnapshot oldSnapshot, WindowStateSnapshot newSnapshot)
        {
            if (string.IsNullOrEmpty(windowName) || childElement == null)
            {
                return;
            }

            if (!undoStacks.ContainsKey(windowName))
            {
                // The stack for a window is created on first use.
                undoStacks[windowName] = new Stack<PropertyChange>();
            }

            // The element is stored as a copy, so later edits to the live tree do not change what
            // undo restores. currentGroupId lets several entries be undone together.
            undoStacks[windowName].Push(new PropertyChange
            {
                Kind = PropertyChange.ChangeKind.ControlCreation,
                ControlXml = new XElement(childElement),
                ParentControlName = parentControlName,
                ParentTabIndex = parentTabIndex,
                ChildIndex = childIndex,
                GroupId = currentGroupId,
                OldWindowSnapshot = oldSnapshot,
                NewWindowSnapshot = newSnapshot,
                StructureCustomData = CollectDynamicPropertyValues(GetLoadedWindow(windowName), childElement)
            });

            if (redoStacks.ContainsKey(windowName))
            {
                redoStacks[windowName].Clear();
            }

            // Pushing an entry marks the window dirty even when the caller has already done so.
            MarkDirty(windowName);
        }

        /// <summary>
        /// Records the creation of a control that is already in the tree, for example one created
        /// by another path, together with the window state before and after.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool RecordControlCreationHistory(string windowName, string controlName, string parentControlName, int parentTabIndex, WindowStateSnapshot oldSnapshot, WindowStateSnapshot newSnapshot)
        {
            var windowData = GetLoadedWindow(windowName);
            // Matches the first descendant whose name equals the name exactly (ordinal). No match
            // returns false.
            XElement childElement = windowData?.RootElement?.Descendants().FirstOrDefault(element => string.Equals(element.Attribute(StringTable.StringTable.Lookup(134806))?.Value, controlName, StringComparison.Ordinal));
            // The match must have a parent element, so a name that only matches the root itself
            // returns false.
            if (childElement == null || childElement.Parent == null)
            {
                return false;
            }

            // Counts the siblings before the element, comparing by reference so that equal-looking
            // siblings are not confused. For example, the third child gives index 2.
            int childIndex = childElement.Parent.Elements().TakeWhile(element => !ReferenceEquals(element, childElement)).Count();
            PushControlCreationHistory(windowName, childElement, parentControlName, parentTabIndex, childIndex, oldSnapshot, newSnapshot);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<CreatedDesignerControl> CreateExistingChildControls(string windowName)
        {
            // An empty list is returned when the window is not loaded or has no tree.
            List<CreatedDesignerControl> createdControls = new List<CreatedDesignerControl>();
            var windowData = GetLoadedWindow(windowName);
            if (windowData?.RootElement == null)
            {
                return createdControls;
            }

            // The loop walks a copy of the child list, so it is not affected if the tree changes
            // while controls are created. Each top-level child gets the window name as parent and
            // tab index -1.
            foreach (XElement childElement in windowData.RootElement.Elements().ToList())
            {
                CreateControlsRecursive(windowData, childElement, windowName, createdControls, -1);
            }

            return createdControls;
        }

        /// <summary>
        /// Creates host controls for an element and its descendants under the given parent, or
        /// under the window when no parent is given. The element is not added to the tree here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<CreatedDesignerControl> CreateControlSubtree(string windowName, XElement element, string parentControlName, int parentTabIndex = -1)
        {
            List<CreatedDesignerControl> createdControls = new List<CreatedDesignerControl>();
            var windowData = GetLoadedWindow(windowName);
            if (windowData == null || element == null)
            {
                return createdControls;
            }

            CreateControlsRecursive(windowData, element, string.IsNullOrEmpty(parentControlName) ? windowName : parentControlName, createdControls, parentTabIndex);
            return createdControls;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<CreatedDesignerControl> PasteControlElements(
            string windowName,
            IEnumerable<XElement> sourceElements,
            string parentControlName = null,
            int parentTabIndex = -1,
            IEnumerable<DesignerClipboardCustomData> customData = null)
        {
            // Every check that fails returns the list as it stands, so an empty list means nothing
            // was pasted.
            List<CreatedDesignerControl> createdControls = new List<CreatedDesignerControl>();
            var windowData = GetLoadedWindow(windowName);
            if (windowData?.RootElement == null || sourceElements == null)
            {
                return createdControls;
            }

            // Unlike CreateChildControl, a parent name made only of white space also falls back to
            // the window.
            string targetParentName = string.IsNullOrWhiteSpace(parentControlName) ? windowName : parentControlName;
            XElement targetParentElement = GetOrCreateChildElement(windowData, targetParentName, parentTabIndex);
            if (targetParentElement == null)
            {
                return createdControls;
            }

            List<XElement> sourceList = sourceElements.Where(element => element != null).ToList();
            // Custom-data items without an object name or property name cannot be mapped to a
            // pasted control, so they are dropped here.
            List<DesignerClipboardCustomData> customList = customData?.Where(item => item != null && !string.IsNullOrEmpty(item.ObjectName) && !string.IsNullOrEmpty(item.PropertyName)).ToList() ?? new List<DesignerClipboardCustomData>();
            // Names already used anywhere in the window. Pasted names are checked against these.
            HashSet<string> existingNames = new HashSet<string>(
                windowData.RootElement.Descendants()
                    .Select(element => element.Attribute(StringTable.StringTable.Lookup(134806))?.Value)
                    .Where(name => !string.IsNullOrWhiteSpace(name)),
                StringComparer.Ordinal);
            // Collects names from every pasted node, nested ones included, so clashes inside
            // the clipboard are found as well as clashes with the window.
            List<string> oldNames = sourceList
                .SelectMany(element => element.DescendantsAndSelf())
                .Select(element => element.Attribute(StringTable.StringTable.Lookup(134806))?.Value)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            // Names that appear more than once in the clipboard itself. For example, two pasted
            // Label1 entries put Label1 here.
            HashSet<string> duplicateSourceNames = new HashSet<string>(
                oldNames
                    .GroupBy(name => name, StringComparer.Ordinal)
                    .Where(group => group.Count() > 1)
                    .Select(group => group.Key),
                StringComparer.Ordinal);
            // Clipboard names that appear once and are not in the window. For example, with
            // Button1 in the window and Button1, Edit1 pasted, this set holds only Edit1.
            HashSet<string> generatedNames = new HashSet<string>(
                oldNames.Where(name => !existingNames.Contains(name) && !duplicateSourceNames.Contains(name)),
                StringComparer.Ordinal);
            // The reserved set holds both the window's names and the clipboard names that do not
            // clash, and RenameToUnique is given it together with those clipboard names.
            HashSet<string> reservedNames = new HashSet<string>(existingNames, StringComparer.Ordinal);
            reservedNames.UnionWith(generatedNames);

            // The reference point is the smallest left and the smallest top among the top-level
            // sources whose rect has four parts and parses. These may come from different controls,
            // so the pasted group keeps its relative layout.
            float referenceLeft = float.MaxValue;
            float referenceTop = float.MaxValue;
            foreach (XElement element in sourceList)
            {
                string[] coords = (element.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(140982)).Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                float parsedLeft;
                float parsedTop;
                if (coords.Length == 4 &&
                    float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedLeft) &&
                    float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedTop))
                {
                    referenceLeft = Math.Min(referenceLeft, parsedLeft);
                    referenceTop = Math.Min(referenceTop, parsedTop);
                }
            }

            // When no source rect parses, the reference falls back to 0, so stored coordinates are
            // shifted by 8 only.
            if (referenceLeft == float.MaxValue)
            {
                referenceLeft = 0;
            }
            if (referenceTop == float.MaxValue)
            {
                referenceTop = 0;
            }

            foreach (XElement sourceElement in sourceList)
            {
                // Each source is pasted as a copy, so the caller's elements are not changed.
                XElement pasteElement = new XElement(sourceElement);
                // Maps each old name in this source to its new name. Custom data is moved only for
                // names found in the map, so items that belong to other sources are skipped.
                Dictionary<string, string> nameMap = new Dictionary<string, string>(StringComparer.Ordinal);
                // These attributes are removed from the top-level copy only; descendants keep any
                // they carry.
                pasteElement.Attribute("控件指针")?.Remove();
                pasteElement.Attribute("PtrCreated")?.Remove();
                pasteElement.Attribute("子控件索引")?.Remove();
                pasteElement.Attribute("父控件")?.Remove();

                foreach (XElement element in pasteElement.DescendantsAndSelf())
                {
                    XAttribute nameAttribute = element.Attribute(StringTable.StringTable.Lookup(134806));
                    if (nameAttribute == null)
                    {
                        continue;
                    }

                    string oldName = nameAttribute.Value;
                    // Renaming covers the element and all its descendants, so nested controls get
                    // names that do not clash too.
                    nameAttribute.Value = RenameToUnique(reservedNames, generatedNames, nameAttribute.Value, element.Name.LocalName);
                    nameMap[oldName] = nameAttribute.Value;
                }

                // Dynamic property values of the renamed tree are applied before the custom-data
                // bytes are written under the new object names.
                ApplyStructureCustomData(windowData, CollectDynamicPropertyValues(windowData, pasteElement), false);
                foreach (DesignerClipboardCustomData customItem in customList)
                {
                    string newObjectName;
                    if (!nameMap.TryGetValue(customItem.ObjectName, out newObjectName))
                    {
                        continue;
                    }

                    string pasteCustomDataKey = CustomDataStore.BuildId(windowData.WindowName, newObjectName, customItem.PropertyName);
                    // A null data array is written as an empty array.
                    CustomDataStore.Write(windowData.ProjectPath, pasteCustomDataKey, customItem.Data ?? Array.Empty<byte>());
                }

                string[] pasteCoords = (pasteElement.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? StringTable.StringTable.Lookup(140982)).Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                // Only a rect with exactly four parts is moved. Other rects are left as stored.
                if (pasteCoords.Length == 4)
                {
                    float parsedLeft;
                    if (!float.TryParse(pasteCoords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedLeft))
                    {
                        parsedLeft = referenceLeft;
                    }
                    float parsedTop;
                    if (!float.TryParse(pasteCoords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedTop))
                    {
                        parsedTop = referenceTop;
                    }

                    // Moves the group so that its reference corner lands at 8,8. "F0" rounds to
                    // whole numbers. For example, sources at 100,50 and 130,90 become 8,8 and
                    // 38,48. Only the top-level rect is rewritten; nested controls keep their stored
                    // positions. A part that does not parse falls back to the reference and
                    // becomes 8.
                    pasteCoords[0] = (8 + parsedLeft - referenceLeft).ToString("F0", CultureInfo.InvariantCulture);
                    pasteCoords[1] = (8 + parsedTop - referenceTop).ToString("F0", CultureInfo.InvariantCulture);
                    pasteElement.SetAttributeValue(StringTable.StringTable.Lookup(136618), string.Join(StringTable.StringTable.Lookup(99150), pasteCoords));
                }

                // The index is read before the add, so the undo entry records where the pasted
                // element sits among the parent's children.
                int pasteIndex = targetParentElement.Elements().Count();
                targetParentElement.Add(pasteElement);

                int createdBeforeCount = createdControls.Count;
                CreateControlsRecursive(windowData, pasteElement, targetParentName, createdControls, parentTabIndex);

                // One undo entry is pushed per pasted source that created at least one control. A
                // source that created nothing is taken out of the tree again, so the XML does not
                // keep an element with no control behind it.
                if (createdControls.Count > createdBeforeCount)
                {
                    if (!undoStacks.ContainsKey(windowName))
                    {
                        undoStacks[windowName] = new Stack<PropertyChange>();
                    }

                    undoStacks[windowName].Push(new PropertyChange
                    {
                        Kind = PropertyChange.ChangeKind.ControlCreation,
                        ControlXml = new XElement(pasteElement),
                        ParentControlName = targetParentName,
                        ParentTabIndex = parentTabIndex,
                        ChildIndex = pasteIndex,
                        GroupId = currentGroupId,
                        StructureCustomData = CollectDynamicPropertyValues(windowData, pasteElement)
                    });
                }
                else
                {
                    pasteElement.Remove();
                }
            }

            // The redo stack is cleared and the window marked dirty only when something was
            // pasted.
            if (createdControls.Count > 0)
            {
                if (redoStacks.ContainsKey(windowName))
                {
                    redoStacks[windowName].Clear();
                }
                MarkDirty(windowName);
            }

            return createdControls;
        }

        /// <summary>
        /// Collects the stored custom data for each named, known control in the given elements and
        /// their descendants, in the form PasteControlElements expects.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<DesignerClipboardCustomData> CaptureCustomDataForClipboard(string windowName, IEnumerable<XElement> sourceElements)
        {
            List<DesignerClipboardCustomData> items = new List<DesignerClipboardCustomData>();
            var windowData = GetLoadedWindow(windowName);
            if (windowData == null || sourceElements == null)
            {
                return items;
            }

            // All entries for the window are read once, then looked up by normalised key, rather
            // than reading the store once per property.
            Dictionary<string, byte[]> allCustomData = CustomDataStore.GetScopeEntries(windowData.ProjectPath, windowData.WindowName);
            HashSet<string> captured = new HashSet<string>(StringComparer.Ordinal);

            foreach (XElement element in sourceElements.Where(root => root != null))
            {
                foreach (XElement node in element.DescendantsAndSelf())
                {
                    string objectName = node.Attribute(StringTable.StringTable.Lookup(134806))?.Value;
                    if (string.IsNullOrEmpty(objectName))
                    {
                        continue;
                    }

                    DynamicComponentInfo metadata = FindComponentInfo(node.Name.LocalName);
                    if (metadata == null)
                    {
                        // Nodes whose type has no metadata are skipped, since their custom
                        // properties cannot be known.
                        continue;
                    }

                    // Only custom-data properties are checked. The object::property key
                    // keeps each pair to one item even if a node is listed twice.
                    foreach (DynamicPropertyMeta propertyMeta in metadata.属性列表.Where(meta => meta.IsCustomProperty))
                    {
                        string uniqueKey = objectName + "::" + propertyMeta.名称;
                        string key;
                        byte[] data;
                        // A pair is skipped when it was already taken, when its id does not
                        // normalise, or when the store has no entry for it.
                        if (!captured.Add(uniqueKey) ||
                            !CustomDataStore.TryNormalizeId(CustomDataStore.BuildId(windowData.WindowName, objectName, propertyMeta.名称), out key) ||
                            !allCustomData.TryGetValue(key, out data))
                        {
                            continue;
                        }

                        // The bytes are cloned, so later changes to the store do not alter what
                        // was captured. Null data becomes an empty array.
                        items.Add(new DesignerClipboardCustomData
                        {
                            ObjectName = objectName,
                            PropertyName = propertyMeta.名称,
                            Data = data == null ? Array.Empty<byte>() : (byte[])data.Clone()
                        });
                    }
                }
            }

            // The list is empty when the window is not loaded, when there are no elements, or when
            // no custom data is stored for them.
            return items;
        }
    }
}
