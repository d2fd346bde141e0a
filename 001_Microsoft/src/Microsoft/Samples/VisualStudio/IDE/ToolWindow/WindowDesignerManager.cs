/*
 * Keeps one shared registry of window designer data: each window's XML tree, loaded from a path
 * built from the project and window name, plus per-window undo and redo stacks, dirty flags and
 * the most recent history events. LoadWindowData writes a default XML file through
 * WriteDefaultWindowXml when none exists, parses the file and caches it under the window name.
 * GetLoadedWindow, ReloadWindowXml and UnloadWindow then work on that cache. RenameControlInState
 * checks the new name, renames the control's custom data namespace, rewrites the name attribute
 * and "SPA/window/control/" prefixed values, patches every history record, and saves.
 * RenameWindowInMaps moves all state keyed by the old window name to the new one; loadedWindows is
 * the lock for the cache, and the dirty set has its own lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// WindowDesigner数据管理器
    /// </summary>
    public partial class WindowDesignerManager
    {
        // 单例实例
        private static WindowDesignerManager SharedInstance;
        /// <summary>
        /// Guards the lazy creation of SharedInstance in Instance so concurrent first calls still
        /// produce a single manager.
        /// </summary>
        private static readonly object instanceLock = new object();
        private static readonly object cacheLock = new object();

        // 已加载的窗口XML数据字典，键为窗口名，值为窗口XML数据
        private readonly Dictionary<string, WindowXmlData> loadedWindows;

        // 当前监听的Window指针列表
        private List<IntPtr> windowHandles;

        private bool isInitialized;

        // 动态组件信息列表
        private List<DynamicComponentInfo> dynamicComponents;

        // 每个窗口的撤销/重做栈。
        private readonly Dictionary<string, Stack<PropertyChange>> undoStacks;
        private readonly Dictionary<string, Stack<PropertyChange>> redoStacks;
        /// <summary>
        /// Id of the history group that is open on this instance; it is swapped by
        /// BeginHistoryGroup and EndHistoryGroup and drawn from the static groupIdCounter, so ids
        /// are unique across the process.
        /// </summary>
        private long currentGroupId;
        private static long groupIdCounter;
        // 脏状态
        private readonly HashSet<string> dirtyWindowNames;
        /// <summary>
        /// Guards dirtyWindowNames separately from loadedWindows; RenameWindowInMaps takes the two
        /// locks one after the other, never nested.
        /// </summary>
        private readonly object dirtyWindowNamesLock;
        /// <summary>
        /// Static backing delegate for DirtyStateChanged, invoked with a window name and a flag;
        /// subscribers are shared by every caller in the process.
        /// </summary>
        private static Action<string, bool> dirtyStateChanged;
        private StructureHistoryChange lastStructureChange;
        private IReadOnlyList<StructureHistoryChange> lastStructureChanges;
        private ControlRectHistoryChange lastControlRectChange;
        private IReadOnlyList<ControlRectHistoryChange> lastControlRectChanges;
        private string lastPropertyObjectName;
        private bool lastWindowSnapshotRecorded;
        private static long lastCloseDialogTick;
        private static bool lastCloseDialogAnswer;
        /// <summary>
        /// Per-window close-dialog state keyed by window name; RenameWindowInMaps moves entries to
        /// the new name.
        /// </summary>
        private static Dictionary<string, long> closeDialogTicks = new Dictionary<string, long>();
        private static Dictionary<string, bool> closeDialogAnswers = new Dictionary<string, bool>();

        /// <summary>
        /// 脏状态变化时触发的事件
        /// </summary>
        public static event Action<string, bool> DirtyStateChanged
        {
            // Lock-free subscribe: it reads the current delegate, builds a combined one, and
            // installs it only if no other thread replaced the field in the meantime, otherwise it
            // retries; delegates are immutable, so a reader never sees a half-built list.
            add
            {
                Action<string, bool> oldHandler;
                Action<string, bool> newHandler;

                do
                {
                    oldHandler = dirtyStateChanged;
                    newHandler = (Action<string, bool>)Delegate.Combine(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref dirtyStateChanged, newHandler, oldHandler) != oldHandler);
            }
            // Mirrors add; Delegate.Remove drops the last occurrence of the handler, and removing
            // a handler that is not subscribed leaves the list as it was.
            remove
            {
                Action<string, bool> oldHandler;
                Action<string, bool> newHandler;

                do
                {
                    oldHandler = dirtyStateChanged;
                    newHandler = (Action<string, bool>)Delegate.Remove(oldHandler, value);
                }
                while (System.Threading.Interlocked.CompareExchange(
                    ref dirtyStateChanged, newHandler, oldHandler) != oldHandler);
            }
        }

        /// <summary>
        /// 最近一次结构化撤销/重做事件。属性变化仍使用 PropertyChange。
        /// </summary>
        public StructureHistoryChange LastStructureHistoryChange
        {
            get { return lastStructureChange; }
            private set { lastStructureChange = value; }
        }

        public IReadOnlyList<StructureHistoryChange> LastStructureHistoryChanges
        {
            get { return lastStructureChanges; }
            private set { lastStructureChanges = value; }
        }

        /// <summary>
        /// 最近一次结构化矩形历史事件。
        /// </summary>
        public ControlRectHistoryChange LastControlRectHistoryChange
        {
            get { return lastControlRectChange; }
            private set { lastControlRectChange = value; }
        }

        public IReadOnlyList<ControlRectHistoryChange> LastControlRectHistoryChanges
        {
            get { return lastControlRectChanges; }
            private set { lastControlRectChanges = value; }
        }

        /// <summary>
        /// 最近一次属性历史事件作用的对象名；用于增量属性面板刷新。
        /// </summary>
        public string LastPropertyHistoryObjectName
        {
            get { return lastPropertyObjectName; }
            private set { lastPropertyObjectName = value; }
        }

        /// <summary>
        /// 最近一次历史事件是否需要完整窗口快照刷新。
        /// </summary>
        public bool LastWindowSnapshotHistory
        {
            get { return lastWindowSnapshotRecorded; }
            private set { lastWindowSnapshotRecorded = value; }
        }

        /// <summary>
        /// Opens a nested history group by assigning a fresh id and returning the outer one; e.g.
        /// with current 0 and counter 4 the current id becomes 5 and 0 is returned, a nested call
        /// then returns 5, and the matching EndHistoryGroup(5) and EndHistoryGroup(0) restore each
        /// level in turn.
        /// </summary>
        public long BeginHistoryGroup()
        {
            long previousGroupId = currentGroupId;
            currentGroupId = System.Threading.Interlocked.Increment(ref groupIdCounter);
            return previousGroupId;
        }

        /// <summary>
        /// Must receive the value returned by the matching BeginHistoryGroup; passing anything else
        /// leaves the wrong group open.
        /// </summary>
        public void EndHistoryGroup(long previousGroupId)
        {
            currentGroupId = previousGroupId;
        }

        /// <summary>
        /// 单例访问
        /// </summary>
        public static WindowDesignerManager Instance
        {
            get
            {
                // Every access takes the lock, not only the first, so creation and reads stay
                // ordered at the cost of a lock per call.
                lock (instanceLock)
                {
                    if (SharedInstance == null)
                    {
                        SharedInstance = new WindowDesignerManager();
                    }
                    return SharedInstance;
                }
            }
        }

        /// <summary>
        /// 私有构造函数
        /// </summary>
        private WindowDesignerManager()
        {
            // The history lists start empty rather than null, so callers can enumerate them before
            // any undo or redo has happened.
            loadedWindows = new Dictionary<string, WindowXmlData>();
            windowHandles = new List<IntPtr>();
            undoStacks = new Dictionary<string, Stack<PropertyChange>>();
            redoStacks = new Dictionary<string, Stack<PropertyChange>>();
            dirtyWindowNames = new HashSet<string>();
            dirtyWindowNamesLock = new object();
            lastStructureChanges = new List<StructureHistoryChange>();
            lastControlRectChanges = new List<ControlRectHistoryChange>();
        }

        /// <summary>
        /// 读取WindowXML
        /// </summary>
        /// <param name="windowName">窗口名称</param>
        /// <param name="projectPath">项目路径</param>
        /// <returns>窗口XML数据</returns>
        public WindowXmlData LoadWindowData(string windowName, string projectPath)
        {
            try
            {
                // Missing names return null before any disk access and leave the cache untouched.
                if (string.IsNullOrEmpty(windowName) || string.IsNullOrEmpty(projectPath))
                {
                    return null;
                }

                // 构建XML文件路径
                string cppPath = Path.Combine(projectPath, "SPA", windowName + ".cpp");
                // For project "P" and window "Main" this gives P/SPA/Main.cpp and
                // P/SPA/xml/Main.wndxml; the cpp path is only recorded, never checked for
                // existence.
                string xmlPath = Path.Combine(projectPath, "SPA", "xml", windowName + ".wndxml");

                // XML 不存在时，写入一个空窗口 XML。
                if (!File.Exists(xmlPath))
                {
                    // WriteDefaultWindowXml rethrows its failures, and the catch below turns them
                    // into a null result.
                    WriteDefaultWindowXml(xmlPath, windowName);
                }

                // 读取XML文件
                XDocument xmlDocument = XDocument.Load(xmlPath);

                // 获取根元素
                XElement rootElement = xmlDocument.Root;
                // A document whose root is not the window component is rejected, and loadedWindows
                // is left unchanged.
                if (rootElement == null || rootElement.Name.LocalName != StringTable.StringTable.Lookup(109760))
                {
                    return null;
                }

                // 创建WindowXML数据对象
                WindowXmlData windowData = new WindowXmlData
                {
                    WindowName = windowName,
                    ProjectPath = projectPath,
                    CppFilePath = cppPath,
                    XmlFilePath = xmlPath,
                    XmlDocument = xmlDocument,
                    RootElement = rootElement
                };

                // 存储到字典
                lock (loadedWindows)
                {
                    // Replaces any earlier entry for the same name, so callers still holding the
                    // previous WindowXmlData keep the old tree while the cache points to the new
                    // one.
                    loadedWindows[windowName] = windowData;
                }

                return windowData;
            }
            catch (Exception)
            {
                // Any IO or parse error collapses to null, so callers cannot tell a malformed file
                // from missing arguments.
                return null;
            }
        }

        /// <summary>
        /// 创建默认窗口XML
        /// </summary>
        /// <param name="xmlPath">XML文件路径</param>
        /// <param name="windowName">窗口名称</param>
        private void WriteDefaultWindowXml(string xmlPath, string windowName)
        {
            try
            {
                // 确保目标目录存在
                string directory = Path.GetDirectoryName(xmlPath);
                // Creates the SPA/xml folder on first use so the writer below does not fail on a
                // new project.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Component metadata must be loaded before the window property list is queried.
                EnsureComponentsLoaded();
                // 获取组件属性元数据
                List<DynamicPropertyMeta> meta = GetComponentProperties(StringTable.StringTable.Lookup(109760));

                // 从元数据中获取基础属性的默认值
                string left = "0";
                // These values are used when the metadata is missing or lacks an entry. With all
                // four, the root gets the rect 0,0,1280,800.
                string top = "0";
                string width = "1280";
                string height = "800";

                // Without metadata the root gets only the rect attribute built from the fallback
                // values.
                if (meta != null)
                {
                    foreach (DynamicPropertyMeta propertyMeta in meta)
                    {
                        // Each of four metadata entries overrides one part of the rect; if a name
                        // appears more than once, the last entry wins.
                        if (propertyMeta.名称 == StringTable.StringTable.Lookup(133870))
                        {
                            left = propertyMeta.GetDefaultValueString();
                        }
                        else if (propertyMeta.名称 == StringTable.StringTable.Lookup(133878))
                        {
                            top = propertyMeta.GetDefaultValueString();
                        }
                        else if (propertyMeta.名称 == StringTable.StringTable.Lookup(133886))
                        {
                            width = propertyMeta.GetDefaultValueString();
                        }
                        else if (propertyMeta.名称 == StringTable.StringTable.Lookup(133894))
                        {
                            height = propertyMeta.GetDefaultValueString();
                        }
                    }
                }

                // 创建XML文档
                XDocument xmlDocument = new XDocument(
                    new XDeclaration("1.0", "utf-8", null),
                    new XElement(StringTable.StringTable.Lookup(109760),
                        new XAttribute(StringTable.StringTable.Lookup(136618), string.Join(StringTable.StringTable.Lookup(99150), left, top, width, height)))
                );

                // 获取根元素
                XElement rootElement = xmlDocument.Root;

                // 添加窗口属性
                if (meta != null)
                {
                    // Second pass copies every property default onto the root except names
                    // StructuredPanelItemsProperty.IsPropertyName accepts; SetAttributeValue
                    // replaces an attribute of the same name, including the rect written above,
                    // and a null value removes the attribute instead.
                    foreach (DynamicPropertyMeta propertyMeta in meta)
                    {
                        if (StructuredPanelItemsProperty.IsPropertyName(propertyMeta.名称))
                        {
                            continue;
                        }

                        string value = propertyMeta.GetDefaultValueString();
                        rootElement.SetAttributeValue(propertyMeta.名称, value);
                    }
                }

                // 保存XML文件
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    Encoding = Encoding.UTF8,
                    OmitXmlDeclaration = false
                };

                // Written indented as UTF-8 with the XML declaration kept.
                using (var writer = FullEndElementXmlWriter.Create(
                    xmlPath,
                    settings))
                {
                    xmlDocument.Save(writer);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 获取已加载的WindowXML数据
        /// </summary>
        /// <param name="windowName">窗口名称</param>
        /// <returns>窗口XML数据</returns>
        public WindowXmlData GetLoadedWindow(string windowName)
        {
            // Reads under the same lock as every cache writer; unknown names give null, while a
            // null name makes Dictionary.TryGetValue throw ArgumentNullException.
            lock (loadedWindows)
            {
                WindowXmlData windowData;
                if (loadedWindows.TryGetValue(windowName, out windowData))
                {
                    return windowData;
                }
            }
            return null;
        }

        /// <summary>
        /// 重新从当前窗口管理器引用的 XML 路径加载窗口数据。
        /// </summary>
        public bool ReloadWindowXml(string windowName, bool acceptAsSavedState = false)
        {
            try
            {
                // Only windows already in the cache can be reloaded, and the path comes from the
                // cached entry, so after RenameWindowInMaps it already follows the new window
                // name.
                var current = GetLoadedWindow(windowName);
                if (current == null || string.IsNullOrEmpty(current.XmlFilePath))
                    return false;

                if (!File.Exists(current.XmlFilePath))
                    return false;

                var document = XDocument.Load(current.XmlFilePath);
                var root = document.Root;
                if (root == null)
                    return false;

                // In saved-state mode the custom data scope, undo and redo stacks and dirty flag
                // are reset, and a new entry with WindowObjectPtr cleared replaces the old one;
                // otherwise the existing object is updated in place.
                if (acceptAsSavedState)
                {
                    // 让内部撤销/脏标基线跟随新 XML，然后替换根树引用。
                    ProjectPaths.CustomDataStore.DiscardScope(current.ProjectPath, current.WindowName);

                    ClearUndoRedoStacks(windowName);
                    ClearDirty(windowName);

                    var refreshed = new WindowXmlData
                    {
                        WindowName = current.WindowName,
                        ProjectPath = current.ProjectPath,
                        CppFilePath = current.CppFilePath,
                        XmlFilePath = current.XmlFilePath,
                        XmlDocument = document,
                        RootElement = root,
                        WindowObjectPtr = IntPtr.Zero
                    };

                    lock (loadedWindows)
                    {
                        loadedWindows[windowName] = refreshed;
                    }
                    return true;
                }

                // In-place mode keeps history, dirty state and WindowObjectPtr, and every holder
                // of this WindowXmlData sees the new tree.
                lock (loadedWindows)
                {
                    current.XmlDocument = document;
                    current.RootElement = root;
                }
                return true;
            }
            catch (Exception)
            {
                // Any load or parse failure reports false.
                return false;
            }
        }

        /// <summary>
        /// 取消加载WindowXML
        /// </summary>
        /// <param name="windowName">窗口名称</param>
        public void UnloadWindow(string windowName)
        {
            lock (loadedWindows)
            {
                loadedWindows.Remove(windowName);
            }
        }

        public bool RenameControlInState(string windowName, string oldName, string newName)
        {
            // Empty names or an unchanged name count as success with nothing changed.
            if (string.IsNullOrEmpty(windowName) || string.IsNullOrEmpty(oldName) ||
                string.IsNullOrEmpty(newName) || string.Equals(oldName, newName, StringComparison.Ordinal))
            {
                return true;
            }

            var data = GetLoadedWindow(windowName);
            if (data?.RootElement == null)
            {
                return false;
            }

            // A control may not take the window's own name.
            if (string.Equals(newName, windowName, StringComparison.Ordinal))
            {
                return false;
            }

            // Searches descendants only, so the root element is never renamed here, and only the
            // first exact, case-sensitive match is taken.
            var oldElement = data.RootElement.Descendants()
                .FirstOrDefault(e => string.Equals(e.Attribute(StringTable.StringTable.Lookup(134806))?.Value, oldName, StringComparison.Ordinal));
            if (oldElement == null)
            {
                return false;
            }

            // Rejects a name already held by any descendant, which keeps control names unique
            // within the window.
            var duplicate = data.RootElement.Descendants()
                .Any(e => string.Equals(e.Attribute(StringTable.StringTable.Lookup(134806))?.Value, newName, StringComparison.Ordinal));
            if (duplicate)
            {
                return false;
            }

            // The custom data namespace is renamed first; if that throws, the method returns false
            // before the XML or history is touched, so the store and the tree do not disagree.
            try
            {
                ProjectPaths.CustomDataStore.RenameNamespace(
                    data.ProjectPath,
                    data.WindowName,
                    oldName,
                    newName);
            }
            catch (Exception)
            {
                return false;
            }

            oldElement.SetAttributeValue(StringTable.StringTable.Lookup(134806), newName);
            // Updates values that embed the control's path, such as "SPA/Main/btn1/...", to match
            // the new name.
            RenameWindowPrefixedValues(data.RootElement, data, oldName, newName);

            // History entries are patched in place so later undo and redo steps address the
            // renamed control instead of a name that no longer exists.
            RenameObjectInHistory(windowName, oldName, newName);
            // The rename is saved to disk at once rather than left pending.
            SaveWindowXml(windowName, false, false);
            return true;
        }

        private static void RenameWindowPrefixedValues(XElement rootElement, WindowXmlData data, string oldName, string newName)
        {
            if (rootElement == null || data == null)
            {
                return;
            }

            // For window "Main" renaming "btn1" to "btn2", "SPA/Main/btn1/a.png" becomes
            // "SPA/Main/btn2/a.png", while "SPA/Main/btn10/a.png" is left alone because the prefix
            // ends with a slash.
            string oldPrefix = "SPA/" + data.WindowName + "/" + oldName + "/";
            string newPrefix = "SPA/" + data.WindowName + "/" + newName + "/";
            foreach (var attr in rootElement.DescendantsAndSelf().Attributes())
            {
                string value = attr.Value ?? string.Empty;
                if (value.StartsWith(oldPrefix, StringComparison.Ordinal))
                {
                    attr.Value = newPrefix + value.Substring(oldPrefix.Length);
                }
            }
        }

        private void RenameObjectInHistory(string windowName, string oldName, string newName)
        {
            // Enumerating a Stack does not pop it, so entries are rewritten in place and their
            // order is kept.
            Action<Stack<PropertyChange>> rename = stack =>
            {
                if (stack == null)
                {
                    return;
                }

                foreach (var change in stack)
                {
                    RenamePropertyChangeTargets(change, oldName, newName, windowName);
                }
            };

            Stack<PropertyChange> undos;
            if (undoStacks.TryGetValue(windowName, out undos))
            {
                rename(undos);
            }

            Stack<PropertyChange> redos;
            if (redoStacks.TryGetValue(windowName, out redos))
            {
                rename(redos);
            }

            // The "last history" fields are patched too, so an incremental refresh after the
            // rename looks up the new name.
            if (LastPropertyHistoryObjectName == oldName)
            {
                LastPropertyHistoryObjectName = newName;
            }

            if (LastControlRectHistoryChange?.ControlName == oldName)
            {
                LastControlRectHistoryChange.ControlName = newName;
            }

            // The null fallback lets the loop run even if the list was set to null.
            foreach (var change in LastControlRectHistoryChanges ?? new List<ControlRectHistoryChange>())
            {
                if (change.ControlName == oldName)
                {
                    change.ControlName = newName;
                }
            }

            if (LastStructureHistoryChange != null)
            {
                RenameStructureChangeTargets(LastStructureHistoryChange, oldName, newName, windowName);
            }

            foreach (var change in LastStructureHistoryChanges ?? new List<StructureHistoryChange>())
            {
                RenameStructureChangeTargets(change, oldName, newName, windowName);
            }
        }

        private static void RenamePropertyChangeTargets(PropertyChange change, string oldName, string newName, string windowName)
        {
            if (change == null)
            {
                return;
            }

            // Object, control and parent names are checked independently, since one change can
            // refer to the control in more than one role.
            if (change.ObjectName == oldName)
            {
                change.ObjectName = newName;
            }

            if (change.ControlName == oldName)
            {
                change.ControlName = newName;
            }

            if (change.ParentControlName == oldName)
            {
                change.ParentControlName = newName;
            }

            RenameXmlTargets(change.ControlXml, oldName, newName, windowName);
            // Both before and after snapshots are rewritten so undo and redo restore trees that
            // use the new name.
            RenameSnapshotTargets(change.OldWindowSnapshot, oldName, newName, windowName);
            RenameSnapshotTargets(change.NewWindowSnapshot, oldName, newName, windowName);
        }

        private static void RenameStructureChangeTargets(StructureHistoryChange change, string oldName, string newName, string windowName)
        {
            if (change == null)
            {
                return;
            }

            if (change.ControlName == oldName)
            {
                change.ControlName = newName;
            }

            if (change.ParentControlName == oldName)
            {
                change.ParentControlName = newName;
            }

            RenameXmlTargets(change.ControlXml, oldName, newName, windowName);
        }

        private static void RenameSnapshotTargets(WindowStateSnapshot snapshot, string oldName, string newName, string windowName)
        {
            if (snapshot == null)
            {
                return;
            }

            RenameXmlTargets(snapshot.RootXml, oldName, newName, windowName);
            // Custom data keys are rewritten only when a window name is given.
            if (snapshot.CustomData == null || string.IsNullOrEmpty(windowName))
            {
                return;
            }

            // Snapshot keys use "SPA/control/" without the window name, e.g. "SPA/btn1/color"
            // becomes "SPA/btn2/color".
            string oldPrefix = "SPA/" + oldName + "/";
            string newPrefix = "SPA/" + newName + "/";
            // Keys are copied to a list first because the dictionary is modified inside the loop;
            // a key already present under the new prefix is overwritten.
            foreach (var key in snapshot.CustomData.Keys.ToList())
            {
                if (key.StartsWith(oldPrefix, StringComparison.Ordinal))
                {
                    var value = snapshot.CustomData[key];
                    snapshot.CustomData.Remove(key);
                    snapshot.CustomData[newPrefix + key.Substring(oldPrefix.Length)] = value;
                }
            }
        }

        private static void RenameXmlTargets(XElement root, string oldName, string newName, string windowName)
        {
            if (root == null)
            {
                return;
            }

            // Includes the root itself and renames every element whose name matches, unlike
            // RenameControlInState, which renames only the first match in the live tree.
            foreach (var element in root.DescendantsAndSelf())
            {
                var nameAttr = element.Attribute(StringTable.StringTable.Lookup(134806));
                if (nameAttr != null && nameAttr.Value == oldName)
                {
                    nameAttr.Value = newName;
                }

                // Prefixed values are rewritten the same way as in RenameWindowPrefixedValues, but
                // only when the window name is known.
                if (!string.IsNullOrEmpty(windowName))
                {
                    string oldPrefix = "SPA/" + windowName + "/" + oldName + "/";
                    string newPrefix = "SPA/" + windowName + "/" + newName + "/";
                    foreach (var attr in element.Attributes())
                    {
                        if (attr.Value.StartsWith(oldPrefix, StringComparison.Ordinal))
                        {
                            attr.Value = newPrefix + attr.Value.Substring(oldPrefix.Length);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 重命名窗口state键，保持两级字典一致
        /// </summary>
        /// <param name="oldName">旧窗口名</param>
        /// <param name="newName">新窗口名</param>
        public void RenameWindowInMaps(string oldName, string newName)
        {
            // Empty or identical names are a no-op, and no event is raised.
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || oldName == newName)
            {
                return;
            }

            bool dirtyChanged;
            // The cache entry and both history stacks move under the cache lock so readers never
            // see them split between two names; files on disk are not renamed here.
            lock (loadedWindows)
            {
                WindowXmlData data;
                if (loadedWindows.TryGetValue(oldName, out data))
                {
                    loadedWindows.Remove(oldName);
                    data.WindowName = newName;
                    // With no project path, the stored file paths keep the old window name.
                    if (!string.IsNullOrEmpty(data.ProjectPath))
                    {
                        data.CppFilePath = System.IO.Path.Combine(data.ProjectPath, "SPA", newName + ".cpp");
                        data.XmlFilePath = System.IO.Path.Combine(
                            data.ProjectPath, "SPA", "xml", newName + ".wndxml");
                    }
                    loadedWindows[newName] = data;
                }

                // An existing stack under the new name is overwritten by the one being moved.
                if (undoStacks.TryGetValue(oldName, out Stack<PropertyChange> oldUndo))
                {
                    undoStacks.Remove(oldName);
                    undoStacks[newName] = oldUndo;
                }

                if (redoStacks.TryGetValue(oldName, out Stack<PropertyChange> oldRedo))
                {
                    redoStacks.Remove(oldName);
                    redoStacks[newName] = oldRedo;
                }
            }

            // The dirty flag moves only if the old name was dirty, and dirtyChanged records
            // whether it did.
            lock (dirtyWindowNamesLock)
            {
                dirtyChanged = dirtyWindowNames.Remove(oldName);
                if (dirtyChanged)
                {
                    dirtyWindowNames.Add(newName);
                }
            }

            // 迁移按窗口记录的状态
            try
            {
                // The static close-dialog maps are moved without a lock, and any error is ignored
                // so the rename still finishes.
                long closeDialogTick;
                if (closeDialogTicks.TryGetValue(oldName, out closeDialogTick))
                {
                    closeDialogTicks.Remove(oldName);
                    closeDialogTicks[newName] = closeDialogTick;
                }
                
                bool closeDialogAnswer;
                if (closeDialogAnswers.TryGetValue(oldName, out closeDialogAnswer))
                {
                    closeDialogAnswers.Remove(oldName);
                    closeDialogAnswers[newName] = closeDialogAnswer;
                }
            }
            catch (Exception)
            {
            }

            // 刷新界面
            try
            {
                // Raised on every rename with the new name and true only when a dirty flag was
                // carried over; the field is read once, and handler exceptions are swallowed.
                dirtyStateChanged?.Invoke(newName, dirtyChanged);
            }
            catch (Exception)
            {
            }
        }
    }

}
