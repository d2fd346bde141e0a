/*
 * Reads, compares and writes designer property values for components held in loaded window XML,
 * using component metadata for defaults and types. Lookups pick the owning window from
 * loadedWindows under its lock, then resolve the object to the root element or to a descendant
 * whose GetNameOrIndex matches. SetPropertyValue sends a change to the host through
 * Designer.HostPipeClient first, and only when that succeeds does it write the XML, record the
 * change and mark the window dirty; a few root-window properties take their own paths.
 * RemoveDefaultAttributes works on a copy of a document and drops attributes whose text equals the
 * metadata default under ValuesEqualForType's per-type rules. The lookup and set entry points
 * catch exceptions and return an empty string, null, an empty list or false.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32.SafeHandles;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerManager
    {

        /// <summary>
        /// Returns the stored text of propertyName on objectName, or "" when no loaded window holds
        /// the object or any step throws. With ownerWindowName the search is limited to that
        /// window; without it, the first window enumerated whose key matches or which has a
        /// matching descendant is used.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCurrentPropertyTextValue(string objectName, string propertyName, string ownerWindowName = null)
        {
            try
            {
                WindowXmlData windowData = null;

                // The window is chosen under the lock on loadedWindows; the element search that
                // follows runs on the chosen window's XML outside the lock.
                lock (loadedWindows)
                {
                    if (!string.IsNullOrEmpty(ownerWindowName))
                    {
                        if (!loadedWindows.TryGetValue(ownerWindowName, out windowData))
                            return "";

                        var root = windowData.RootElement;
                        // A window matches when the object is the window itself or any
                        // descendant's GetNameOrIndex equals objectName; a window with no
                        // RootElement never matches.
                        if (root == null || (windowData.WindowName != objectName &&
                            !root.Descendants().Any(d => d.GetNameOrIndex() == objectName)))
                            return "";
                    }
                    else
                    {
                        foreach (var kvp in loadedWindows)
                        {
                            var root = kvp.Value.RootElement;
                            if (root == null) continue;

                            // Here the dictionary key, not WindowName, is compared with
                            // objectName.
                            if (kvp.Key == objectName ||
                                root.Descendants().Any(d => d.GetNameOrIndex() == objectName))
                            {
                                windowData = kvp.Value;
                                break;
                            }
                        }
                    }
                }

                if (windowData == null)
                    return "";

                // The window's own name maps to the root element; any other name maps to the first
                // descendant whose GetNameOrIndex matches.
                var objElement = objectName == windowData.WindowName
                    ? windowData.RootElement
                    : windowData.RootElement.Descendants()
                        .FirstOrDefault(d => d.GetNameOrIndex() == objectName);

                return ReadXmlPropertyValue(windowData, propertyName, objElement);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the component catalog if needed, then finds the metadata for propertyName on
        /// componentType; the result is null when the component or property is unknown or a step
        /// throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DynamicPropertyMeta GetPropertyMetadata(string componentType, string propertyName)
        {
            try
            {
                EnsureComponentsLoaded();
                var info = FindComponentInfo(componentType);
                if (info == null) return null;
                return FindPropertyMeta(info, propertyName);
            }
            catch { return null; }
        }

        /// <summary>
        /// Resolves a value in three steps: an attribute on the element wins even when its text is
        /// empty, then the metadata default for the element's component type, then fallback. A null
        /// element or empty propertyName goes straight to fallback, and a null fallback becomes "".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetEffectivePropertyValue(XElement element, string propertyName, string fallback = "")
        {
            if (element == null || string.IsNullOrEmpty(propertyName))
                return fallback ?? "";

            var attr = element.Attribute(propertyName);
            if (attr != null)
                return attr.Value;

            var componentTypeName = element.Name.LocalName;
            // Elements named BEVButtonEx, in any case, take their metadata from the component type
            // given by the string table lookup, the same mapping RemoveDefaultAttributes uses.
            if (string.Equals(componentTypeName, "BEVButtonEx", StringComparison.OrdinalIgnoreCase))
                componentTypeName = StringTable.StringTable.Lookup(109760);

            var meta = GetPropertyMetadata(componentTypeName, propertyName);
            return meta?.GetDefaultValueString() ?? fallback ?? "";
        }

        /// <summary>
        /// Parses the integer part of text, cutting at the first dot and truncating rather than
        /// rounding: " 12.7 " gives 12 and "-3.9" gives -3. A leading dot is kept, so ".5" fails,
        /// and values beyond the Int32 range fail; parsed is 0 on any failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryParseIntegerPrefix(string text, out int parsed)
        {
            parsed = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var normalized = text.Trim();
            var dot = normalized.IndexOf('.');
            if (dot > 0)
                normalized = normalized.Substring(0, dot);
            return int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
        }

        /// <summary>
        /// Maps text to a boolean for comparison with a default; parsed stays false when the text
        /// is not recognised, so callers must check the return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool TryParseBooleanText(string text, out bool parsed)
        {
            parsed = false;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var normalized = text.Trim();
            // Only the true text/1/True and the false text/0/False are accepted (True and False in any case). Any other
            // text, such as "2", fails, so ValuesEqualForType keeps the attribute.
            if (normalized == StringTable.StringTable.Lookup(50456) || normalized == "1" ||
                normalized.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                parsed = true;
                return true;
            }
            if (normalized == StringTable.StringTable.Lookup(50442) || normalized == "0" ||
                normalized.Equals("False", StringComparison.OrdinalIgnoreCase))
            {
                parsed = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether the attribute text lhs equals the metadata default, comparing according
        /// to the metadata's 类型. A parse failure on either side counts as unequal. With null
        /// metadata the default is "" and the type is -1, so only an empty lhs matches, through the
        /// ordinal default case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool ValuesEqualForType(DynamicPropertyMeta meta, string lhs)
        {
            string rhs = meta?.GetDefaultValueString() ?? "";
            int dataType = meta?.类型 ?? -1;

            switch (dataType)
            {
                // Types 0, 2 and 3 compare integer prefixes, so "12.0" equals "12" and so does
                // "12.9".
                case 0:
                case 2:
                case 3:
                    {
                        int lhsNum,
                            rhsNum;
                        return TryParseIntegerPrefix(lhs, out lhsNum) && TryParseIntegerPrefix(rhs, out rhsNum) &&
                               lhsNum == rhsNum;
                    }
                case 1:
                    {
                        bool lhsBool,
                            rhsBool;
                        return TryParseBooleanText(lhs, out lhsBool) &&
                               TryParseBooleanText(rhs, out rhsBool) &&
                               lhsBool == rhsBool;
                    }
                // Type 4 compares doubles parsed in the invariant culture, so "1.50" equals "1.5",
                // while "1,5" fails to parse and counts as unequal.
                case 4:
                    {
                        double lhsNum,
                            rhsNum;
                        return double.TryParse(lhs, NumberStyles.Float, CultureInfo.InvariantCulture, out lhsNum) &&
                               double.TryParse(rhs, NumberStyles.Float, CultureInfo.InvariantCulture, out rhsNum) &&
                               lhsNum.Equals(rhsNum);
                    }
                case 6:
                    return string.Equals(lhs, rhs, StringComparison.Ordinal);
                // Type 7 trims each comma-separated part before comparing, so "a, b" equals "a,b";
                // blank text on either side becomes "".
                case 7:
                    {
                        var lhsNormalized = string.IsNullOrWhiteSpace(lhs)
                            ? ""
                            : string.Join(",", lhs.Split(',').Select(part => part.Trim()));
                        var rhsNormalized = string.IsNullOrWhiteSpace(rhs)
                            ? ""
                            : string.Join(",", rhs.Split(',').Select(part => part.Trim()));
                        return string.Equals(lhsNormalized, rhsNormalized, StringComparison.Ordinal);
                    }
                default:
                    return string.Equals(lhs, rhs, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Returns a copy of doc, made with the XDocument copy constructor so the input is left as
        /// it is, with every attribute that equals its component's metadata default removed.
        /// Elements of unknown component types keep all their attributes, because
        /// GetComponentProperties returns an empty list for them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private XDocument RemoveDefaultAttributes(XDocument doc)
        {
            var snapshot = new XDocument(doc);
            if (snapshot.Root == null)
                return snapshot;

            foreach (var element in snapshot.Root.DescendantsAndSelf())
            {
                var componentType = element.Name.LocalName;
                if (string.Equals(componentType, "BEVButtonEx", StringComparison.OrdinalIgnoreCase))
                    componentType = StringTable.StringTable.Lookup(109760);

                foreach (var meta in GetComponentProperties(componentType))
                {
                    if (meta == null || string.IsNullOrEmpty(meta.名称))
                        continue;
                    // Types 5 and 10 are skipped; SetPropertyValue fills their packed values from
                    // the library archive and the custom data store rather than from the attribute
                    // text.
                    if (meta.类型 == 5 || meta.类型 == 10)
                        continue;
                    // Panel-items properties and the one name from the string table are always
                    // kept, whatever their value.
                    if (StructuredPanelItemsProperty.IsPropertyName(meta.名称) ||
                        string.Equals(meta.名称, StringTable.StringTable.Lookup(134806)))
                        continue;

                    var attr = element.Attribute(meta.名称);
                    // Removing an attribute leaves the element tree unchanged, so the
                    // DescendantsAndSelf walk continues unaffected.
                    if (attr != null && ValuesEqualForType(meta, attr.Value))
                        attr.Remove();
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Returns a new list holding the component's metadata entries, so callers may add or
        /// remove entries without changing 属性列表; an unknown type, a null 属性列表 or an exception gives
        /// an empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<DynamicPropertyMeta> GetComponentProperties(string componentType)
        {
            try
            {
                EnsureComponentsLoaded();
                var info = FindComponentInfo(componentType);
                return info?.属性列表 != null ? new List<DynamicPropertyMeta>(info.属性列表) : new List<DynamicPropertyMeta>();
            }
            catch { return new List<DynamicPropertyMeta>(); }
        }

        /// <summary>
        /// Builds metadata by reading 属性个数 native entries starting at 属性元信息, taking offsets and
        /// stride from the MethodAndPropertyInfo3 layout of CppStructParser. Integer and string
        /// fields missing from the layout are left at 0 or null; a missing component, zero pointer,
        /// zero count, missing layout or exception gives an empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Obsolete("Metadata is copied from the x86 host catalog.")]
        private List<DynamicPropertyMeta> LoadNativeComponentProperties(string componentType)
        {
            try
            {
                EnsureComponentsLoaded();

                var info = FindComponentInfo(componentType);
                if (info == null || info.属性元信息 == IntPtr.Zero || info.属性个数 == 0)
                    return new List<DynamicPropertyMeta>();

                var layout = CppStructParser.Instance.GetLayout("MethodAndPropertyInfo3");
                if (layout == null) return new List<DynamicPropertyMeta>();

                int stride = layout.TotalSize;
                var indexField    = layout.FindField("序号");
                var nameField     = layout.FindField("名称");
                var typeField     = layout.FindField("类型");
                var enumField     = layout.FindField("枚举值");
                var descField     = layout.FindField("说明");
                var allowNullField = layout.FindField("可空");
                var subCountField  = layout.FindField("子项");
                var defaultField   = layout.FindField("默认值");

                var results = new List<DynamicPropertyMeta>();
                for (int i = 0; i < info.属性个数; i++)
                {
                    // Entries are laid out back to back with a stride of TotalSize, e.g. i=2 and
                    // stride=40 gives base+80. Entries with no name are skipped, so list positions
                    // can differ from 序号.
                    IntPtr entryBase = IntPtr.Add(info.属性元信息, i * stride);

                    string name = nameField != null ? CppStructParser.ReadUtf16StringField(entryBase, nameField) : null;
                    if (string.IsNullOrEmpty(name)) continue;

                    results.Add(new DynamicPropertyMeta
                    {
                        序号 = indexField != null ? CppStructParser.ReadInt32Field(entryBase, indexField) : 0,
                        名称 = name,
                        类型 = typeField != null ? CppStructParser.ReadInt32Field(entryBase, typeField) : 0,
                        枚举值 = enumField != null ? CppStructParser.ReadUtf16StringField(entryBase, enumField) : null,
                        说明 = descField != null ? CppStructParser.ReadUtf16StringField(entryBase, descField) : null,
                        可空 = allowNullField != null ? CppStructParser.ReadInt32Field(entryBase, allowNullField) : 0,
                        子项 = subCountField != null ? CppStructParser.ReadInt32Field(entryBase, subCountField) : 0,
                        默认值原始 = ReadFieldBytes(entryBase, defaultField),
                    });
                }
                return results;
            }
            catch { return new List<DynamicPropertyMeta>(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CallSetDesignMode(IntPtr windowObjectPtr) { }

        /// <summary>
        /// Applies one property change to a designed window or control and returns whether it took
        /// effect. propertyIndex is passed to the host and recorded, while propertyName selects the
        /// metadata and the XML attribute. Any exception returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SetPropertyValue(string componentType, string objectName, int propertyIndex,
            byte[] packedParams, string propertyName, string propertyTextValue, string ownerWindowName = null)
        {
            try
            {
                EnsureComponentsLoaded();

                var info = FindComponentInfo(componentType);
                // The component's fn置属性 pointer and the window's WindowObjectPtr must both be
                // non-zero, or nothing is changed.
                if (info == null || info.fn置属性 == IntPtr.Zero) return false;

                var windowData = FindWindowForObject(objectName, ownerWindowName);
                if (windowData == null || windowData.WindowObjectPtr == IntPtr.Zero) return false;

                // Only an exact ordinal match with WindowName treats the object as the window
                // itself.
                bool isWindowObject = string.Equals(objectName, windowData.WindowName, StringComparison.Ordinal);
                var objElement = isWindowObject
                    ? windowData.RootElement
                    : windowData.RootElement.Descendants().FirstOrDefault(d => d.GetNameOrIndex() == objectName);

                if (objElement == null) return false;

                var meta = GetPropertyMetadata(componentType, propertyName);
                int dataType = meta?.类型 ?? -1;
                // The old text is read before any change so that RecordPropertyChange can store
                // both values.
                string beforeValue = ReadXmlPropertyValue(windowData, propertyName, objElement);

                // For types 5 and 10 the caller's packedParams are replaced: type 5 reads the
                // archive member named by the text from the project, and type 10 reads the custom
                // data entry for this window, object and property.
                if (dataType == 5)
                    packedParams = FB.Pack(new object[] { LibraryArchive.ArchiveCache.ReadMember(windowData.ProjectPath, propertyTextValue) });
                else if (dataType == 10)
                {
                    var customData = ProjectPaths.CustomDataStore.ReadEntry(windowData.ProjectPath, windowData.WindowName, objectName, propertyName);
                    packedParams = FB.Pack(new object[] { customData });
                }

                // This branch handles the panel-items properties of the component from the string
                // table lookup with no native set call: it resizes the host window, writes the XML
                // at window level, refreshes the embedded layout, records the change and returns
                // true.
                if (componentType == StringTable.StringTable.Lookup(109760))
                {
                    if (StructuredPanelItemsProperty.IsPropertyName(propertyName))
                    {
                        // The rect is read as "x,y,w,h". A missing or unparseable width or height
                        // falls back to 380 or 250.
                        var windowSize = (windowData.RootElement.Attribute(StringTable.StringTable.Lookup(136618))?.Value ?? "")
                            .Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);
                        float nWinW, nWinH;
                        nWinW = windowSize.Length > 2 && float.TryParse(windowSize[2], out nWinW) ? nWinW : 380;
                        nWinH = windowSize.Length > 3 && float.TryParse(windowSize[3], out nWinH) ? nWinH : 250;

                        float nVal;
                        // The text is parsed in the current culture; text that fails leaves nVal
                        // at 0, which then replaces the width or height when the name matches.
                        float.TryParse(propertyTextValue, out nVal);
                        if (propertyName == StringTable.StringTable.Lookup(133886)) nWinW = nVal;
                        if (propertyName == StringTable.StringTable.Lookup(133894)) nWinH = nVal;

                        float fDpiScale = 1.0f;
                        // The scale comes from the screen's horizontal DPI and is applied to both
                        // axes.
                        using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) // Get DPI scale
                        {
                            fDpiScale = g.DpiX / 96f;
                        }
                        // The host window always sits at a fixed 10,10 offset scaled by DPI; x
                        // and y change only the XML. Example: 144 DPI gives scale 1.5, so the
                        // offset is 15,15 and a width of 380 becomes 570.
                        Designer.HostPipeClient.Instance().SetBounds(
                            windowData.WindowName,
                            (int)Math.Round(10 * fDpiScale), (int)Math.Round(10 * fDpiScale),
                            (int)Math.Round(nWinW * fDpiScale), (int)Math.Round(nWinH * fDpiScale));

                        WriteXmlPropertyValue(windowData, propertyName, propertyTextValue, null);

                        var designer = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName);
                        designer?.RefreshEmbeddedLayout();

                        RecordPropertyChange(windowData.WindowName, propertyName, beforeValue, propertyTextValue, propertyIndex, dataType, 0, null);
                        MarkDirty(windowData.WindowName);
                        return true;
                    }
                }

                // This property is written to the XML and recorded before the designer recreates
                // the embedded window, so the result is false, with the change still recorded,
                // when no designer is found or recreation fails.
                if (componentType == StringTable.StringTable.Lookup(109760) && propertyName == StringTable.StringTable.Lookup(138770))
                {
                    WriteXmlPropertyValue(windowData, propertyName, propertyTextValue, null);
                    RecordPropertyChange(windowData.WindowName, propertyName, beforeValue, propertyTextValue, propertyIndex, dataType, 0, null);
                    MarkDirty(windowData.WindowName);
                    var designer = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName);
                    return designer?.RecreateEmbeddedWindowForBorderChange(true) == true;
                }

                if (componentType == StringTable.StringTable.Lookup(109760))
                {
                    // These three properties are written to the XML and recorded before the
                    // designer's ApplyRootCaptionButtonStylesFromXml call, whose result is
                    // returned; without a designer the result is false although the change is
                    // kept.
                    if (propertyName == StringTable.StringTable.Lookup(138784) || propertyName == StringTable.StringTable.Lookup(138796) ||
                        propertyName == StringTable.StringTable.Lookup(138810))
                    {
                        WriteXmlPropertyValue(windowData, propertyName, propertyTextValue, null);
                        RecordPropertyChange(windowData.WindowName, propertyName, beforeValue, propertyTextValue, propertyIndex, dataType, 0, null);
                        MarkDirty(windowData.WindowName);
                        var designer = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName);
                        return designer != null && designer.ApplyRootCaptionButtonStylesFromXml();
                    }
                }

                // Unchanged text returns true with no host call or record. Types 5 and 10 are
                // exempt because their packed value comes from the archive or data store, so the
                // same text is sent again.
                if (beforeValue == propertyTextValue && dataType != 5 && dataType != 10)
                    return true;

                // Type 7 is sent as text through SetNativeTextPropertyValue; every other type,
                // including unknown metadata (-1), sends the packed bytes.
                bool setResult = dataType == 7
                    ? SetNativeTextPropertyValue(windowData, isWindowObject, objectName, componentType, propertyIndex, propertyTextValue)
                    : SetNativePropertyValue(windowData, isWindowObject, objectName, componentType, propertyIndex, packedParams);
                // A failed host set returns before the XML is written, so the XML never takes a
                // value the host rejected.
                if (!setResult) return false;

                // Setting the design background on a window also sends it to the host.
                ApplyIndexedPropertyChange(windowData, componentType, propertyName, propertyTextValue);

                WriteXmlPropertyValue(windowData, propertyName, propertyTextValue, objElement);
                // The two size properties also refresh the designer's embedded layout after the
                // XML write.
                if (propertyName == StringTable.StringTable.Lookup(133886) || propertyName == StringTable.StringTable.Lookup(133894))
                    DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName)?.RefreshEmbeddedLayout();
                // The object name is recorded as null when the change applies to the window
                // itself.
                RecordPropertyChange(windowData.WindowName, propertyName, beforeValue, propertyTextValue, propertyIndex, dataType, 0, isWindowObject ? null : objectName);
                MarkDirty(windowData.WindowName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends packed bytes to the host, treating null as an empty array. The window object uses
        /// SetProperty and its boolean result; a control uses SetControlProperty, where a zero
        /// handle means failure and any other handle is stored in the window's designer for that
        /// control.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SetNativePropertyValue(WindowDesignerManager.WindowXmlData windowData,
            bool isWindowObject,
            string objectName,
            string componentType,
            int propertyIndex,
            byte[] packedParams)
        {
            if (windowData == null) return false;

            if (isWindowObject)
                return Designer.HostPipeClient.Instance().SetProperty(windowData.WindowName, componentType, propertyIndex,
                    packedParams ?? new byte[0]);

            var newHandle = Designer.HostPipeClient.Instance().SetControlProperty(windowData.WindowName, objectName, componentType, propertyIndex,
                    packedParams ?? new byte[0]);
            if (newHandle == IntPtr.Zero) return false;

            var designer = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName);
            designer?.UpdateControlHandle(objectName, newHandle);
            return true;
        }

        /// <summary>
        /// Sends the text through SetFontProperty and names the window object by an empty object
        /// name. A zero handle fails in both cases; only for a control is the returned handle
        /// passed to the designer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SetNativeTextPropertyValue(WindowDesignerManager.WindowXmlData windowData,
            bool isWindowObject, string objectName, string componentType, int propertyIndex, string propertyTextValue)
        {
            if (windowData == null) return false;

            var newHandle = Designer.HostPipeClient.Instance().SetFontProperty(windowData.WindowName, isWindowObject ? "" : objectName, componentType, propertyIndex,
                    propertyTextValue);
            if (newHandle == IntPtr.Zero) return false;

            if (!isWindowObject)
            {
                var designer = DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowData.WindowName);
                designer?.UpdateControlHandle(objectName, newHandle);
            }

            return true;
        }

        /// <summary>
        /// Runs after a successful native set; only the component type from the string table
        /// lookup, compared ordinally, together with the single property name below leads to a host
        /// call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyIndexedPropertyChange(WindowDesignerManager.WindowXmlData windowData,
            string componentType, string propertyName, string propertyTextValue)
        {
            if (windowData == null) return;
            if (!string.Equals(componentType, StringTable.StringTable.Lookup(109760), StringComparison.Ordinal))
                return;

            if (string.Equals(propertyName, StringTable.StringTable.Lookup(138708), StringComparison.Ordinal))
            {
                // Text that is not an integer leaves the host's design background unchanged.
                if (int.TryParse(propertyTextValue, out var designBackground))
                    Designer.HostPipeClient.Instance().SetDesignBackground(windowData.WindowName, designBackground);
            }
        }

        /// <summary>
        /// Returns the loaded window that contains objectName, chosen under the lock on
        /// loadedWindows. With ownerWindowName only that window is checked and a miss gives null;
        /// otherwise the first window enumerated whose key matches, or which has a descendant with
        /// that GetNameOrIndex, wins, so a name used in two windows resolves to whichever is
        /// reached first.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private WindowXmlData FindWindowForObject(string objectName, string ownerWindowName = null)
        {
            lock (loadedWindows)
            {
                if (!string.IsNullOrEmpty(ownerWindowName))
                {
                    if (!loadedWindows.TryGetValue(ownerWindowName, out var windowData) || windowData.RootElement == null)
                        return null;
                    if (windowData.WindowName == objectName ||
                        windowData.RootElement.Descendants().Any(d => d.GetNameOrIndex() == objectName))
                        return windowData;
                    return null;
                }

                foreach (var kvp in loadedWindows)
                {
                    var root = kvp.Value.RootElement;
                    if (root == null) continue;
                    if (kvp.Key == objectName || root.Descendants().Any(d => d.GetNameOrIndex() == objectName))
                        return kvp.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns True and False, in any case, into "1" and "0", and null into ""; other text such
        /// as "yes" is returned unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string NormalizeBooleanLiteral(string text)
        {
            if (text == null) return "";
            if (text.Equals("True", StringComparison.OrdinalIgnoreCase)) return "1";
            if (text.Equals("False", StringComparison.OrdinalIgnoreCase)) return "0";
            return text;
        }

        /// <summary>
        /// Expands a bare enum key to its full entry from the metadata's 枚举值, split on '|'.
        /// Example: with 枚举值 "0.Left|1.Right" and text "true", normalisation gives "1", which
        /// matches the prefix of "1.Right", so "1.Right" is returned. Text that already contains a
        /// dot, empty text, metadata of a type other than 0, or no match returns the normalised
        /// text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ResolveEnumValue(string component, string prop, string text)
        {
            text = NormalizeBooleanLiteral(text);
            if (string.IsNullOrEmpty(text) || text.Contains('.')) return text;
            var meta = GetPropertyMetadata(component, prop);
            if (meta == null || meta.类型 != 0 || string.IsNullOrEmpty(meta.枚举值))
                return text;
            foreach (var part in meta.枚举值.Split('|'))
            {
                int dotIndex = part.IndexOf('.');
                // Both sides are trimmed for the comparison and the returned part is trimmed as
                // well; parts without a dot are never matched.
                if (dotIndex >= 0 && part.Substring(0, dotIndex).Trim() == text.Trim()) return part.Trim();
            }
            return text;
        }
    }
}
