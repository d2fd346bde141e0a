/*
 * Turns a window's XML element into one binary parameter blob. BuildWindowCreationParameters works
 * out the component name, fetches that component's property list and resolves a string value for
 * each property. AddObject or AddObjectWithNullable then turns each value into a typed entry,
 * keeping property order. PackMergedBlob writes all entries behind an offset table. The two
 * collections are shared by index: entry i is either numericBuffer[i] or, for nullable properties,
 * the pre-packed bytes in binaryStorage[i].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Stateless helper; all work happens in static methods that pass the two entry collections
    /// between them.
    /// </summary>
    public class WindowParameterBuilder
    {
        /// <summary>
        /// Returns the packed blob, or null if any step throws, since the whole body sits in a
        /// catch-all. Each property in the metadata list adds exactly one entry, so the blob's
        /// entry count equals the property count.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static byte[] BuildWindowCreationParameters(XElement windowElement, string projectPath = null, string ownerWindowName = null)
        {
            try
            {
                // An unnamed root, or one called "xml" or "root", falls back to a fixed name from
                // the string table instead of being looked up as a component.
                string componentName = string.IsNullOrEmpty(windowElement.Name.LocalName)
                    ? StringTable.StringTable.Lookup(109760)
                    : windowElement.Name.LocalName;

                if (componentName == "xml" || componentName == "root")
                {
                    componentName = StringTable.StringTable.Lookup(109760);
                }

                // 从 XML 中获取Owner 窗口名称
                string ownerName = windowElement.Attribute("窗口Owner窗口名称")?.Value ??
                                  windowElement.Attribute("在创建所有窗口后Owner窗口名称")?.Value ?? ownerWindowName;

                // Metadata is matched by exact ordinal name. When no entry matches, componentInfo
                // stays null, the property list comes from GetComponentProperties, and the
                // table-column memo below cannot apply.
                var allComponents = WindowDesignerManager.Instance.GetAllComponentsMetadata();
                var componentInfo = allComponents.FirstOrDefault(item => string.Equals(item.名称, componentName, System.StringComparison.Ordinal));
                var properties = componentInfo?.属性列表 ?? WindowDesignerManager.Instance.GetComponentProperties(componentName);

                var numericBuffer = new List<object>();
                var binaryStorage = new Dictionary<int, byte[]>();
                // Parts are split on commas and any part that fails to parse becomes 0. For
                // example "10,20,300,200" yields m_L "10", m_T "20", m_R "300", m_B "200"; missing
                // trailing parts fall back to the literal defaults.
                var clientSize = (windowElement.Attribute("客户区大小")?.Value ?? "0.0.0.0").Split(',').Select(s => float.TryParse(s.Trim(), out float val) ? val : 0f).ToArray();
                var numericAliases = new Dictionary<string, string>
                {
                    ["m_L"] = clientSize.Length > 0 ? clientSize[0].ToString("G17") : "0.0",
                    ["m_T"] = clientSize.Length > 1 ? clientSize[1].ToString("G17") : "0.0",
                    ["m_R"] = clientSize.Length > 2 ? clientSize[2].ToString("G17") : "0",
                    ["m_B"] = clientSize.Length > 3 ? clientSize[3].ToString("G17") : "0"
                };

                // Position and size are stored together in the rect attribute, not as attributes of
                // their own.
                var rect = windowElement.Attribute(StringTable.StringTable.Lookup(136618))?.Value
                    ?.Split(new[] { StringTable.StringTable.Lookup(99150) }, StringSplitOptions.None);

                // Each value is resolved in a fixed priority: client-size alias, then the rect
                // field, then the element's own attribute, then the property default, then an
                // empty string.
                foreach (var prop in properties)
                {
                    string name = prop.名称;
                    string val;
                    if (numericAliases.TryGetValue(name, out string alias))
                    {
                        val = alias;
                    }
                    else if (rect != null && rect.Length == 4 && StructuredPanelItemsProperty.RectFieldIndex(name) >= 0)
                    {
                        val = rect[StructuredPanelItemsProperty.RectFieldIndex(name)];
                    }
                    else
                    {
                        val = windowElement.Attribute(name)?.Value ?? prop.GetDefaultValueString() ?? string.Empty;
                    }
                    bool isNullable = prop.可空 == 1;
                    byte[] memo = null;

                    // For a component of type 2 with child column elements, the type-10 property
                    // with this name gets its bytes from the column heads rather than from a
                    // stored file.
                    if (componentInfo != null && componentInfo.组件类型 == 2 && prop.类型 == 10 &&
                        string.Equals(name, "表格组件_数据记录集备注", StringComparison.Ordinal) &&
                        windowElement.Elements("列").Any())
                    {
                        using (var ms = new MemoryStream())
                        {
                            foreach (var col in windowElement.Elements("列"))
                            {
                                // Each head is written as UTF-16 followed by two zero bytes, so
                                // heads "A" and "B" produce 2+2+2+2 = 8 bytes.
                                byte[] header = Encoding.Unicode.GetBytes(col.Attribute("head")?.Value ?? string.Empty);
                                ms.Write(header, 0, header.Length);
                                ms.WriteByte(0); ms.WriteByte(0);
                            }
                            memo = ms.ToArray();
                        }
                    }

                    // The nullable flag only picks the encoding; both paths append exactly one
                    // entry at the next index.
                    if (isNullable)
                    {
                        AddObjectWithNullable(numericBuffer, binaryStorage, prop.类型, val, name, projectPath, ownerWindowName, ownerName, memo);
                    }
                    else
                    {
                        AddObject(numericBuffer, binaryStorage, prop.类型, val, name, projectPath, ownerWindowName, ownerName, memo);
                    }
                }

                return PackMergedBlob(numericBuffer, binaryStorage);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Layout, in little-endian Int32 values: the entry count, then one start offset per entry,
        /// then the end offset, then the entry bytes. Offsets count from the start of the blob, and
        /// strings carry no terminator, so an entry's length is the next offset minus its own.
        /// </summary>
        private static byte[] PackMergedBlob(List<object> numericBuffer, Dictionary<int, byte[]> binaryStorage)
        {
            int count = numericBuffer.Count;
            var offsets = new List<int> { count };
            // The header holds count + 2 ints: the count, the per-entry offsets and the end
            // offset. For two entries, int 5 and string "ab", the header is 16 bytes and the
            // offsets are 16, 20 and 24.
            int currentOffset = (count + 2) * 4;

            for (int i = 0; i < count; i++)
            {
                offsets.Add(currentOffset);
                // Pre-packed nullable entries take precedence over whatever sits in numericBuffer
                // at that index, which for them is a null placeholder.
                if (binaryStorage.ContainsKey(i))
                {
                    byte[] bin = binaryStorage[i];
                    currentOffset += bin.Length;
                }
                else
                {
                    object item = numericBuffer[i];
                    // Each size here must equal the byte count the write loop below emits for the
                    // same type. Null, int, long and other values all count as 4 bytes, and
                    // strings count their UTF-16 length.
                    switch (item)
                    {
                        case string _:
                            int sLen = Encoding.Unicode.GetByteCount((string)item);
                            currentOffset += sLen;
                            break;
                        case double _:
                            currentOffset += 8;
                            break;
                        case float _:
                            currentOffset += 4;
                            break;
                        case byte[] bArr:
                            currentOffset += bArr.Length;
                            break;
                        case bool _:
                            currentOffset += 1;
                            break;
                        default:
                            currentOffset += 4;
                            break;
                    }
                }
            }

            offsets.Add(currentOffset);

            using (var finalStream = new MemoryStream())
            {
                // The writer leaves the stream open so ToArray can still read it after the writer
                // is disposed; its encoding is never used because strings are written as raw
                // bytes.
                using (var writer = new BinaryWriter(finalStream, Encoding.UTF8, true))
                {
                    foreach (int offset in offsets)
                    {
                        writer.Write(offset);
                    }

                    for (int i = 0; i < count; i++)
                    {
                        if (binaryStorage.ContainsKey(i))
                        {
                            writer.Write(binaryStorage[i]);
                        }
                        else
                        {
                            object item = numericBuffer[i];
                            switch (item)
                            {
                                case string s:
                                    byte[] data = Encoding.Unicode.GetBytes(s);
                                    writer.Write(data);
                                    break;
                                case double d:
                                    writer.Write(d);
                                    break;
                                case float f:
                                    writer.Write(f);
                                    break;
                                case byte[] bytes:
                                    writer.Write(bytes);
                                    break;
                                case bool b:
                                    writer.Write(b ? (byte)1 : (byte)0);
                                    break;
                                case int i32:
                                    writer.Write(i32);
                                    break;
                                case long i64:
                                    // Longs are narrowed to 4 bytes to match the 4 reserved for
                                    // them in the sizing pass.
                                    writer.Write((int)i64);
                                    break;
                                default:
                                    // A null entry, such as a type-10 value with no stored data,
                                    // is written as a 4-byte zero, which matches its default size
                                    // above.
                                    if (item != null)
                                        writer.Write(Convert.ToInt32(item));
                                    else
                                        writer.Write(0);
                                    break;
                            }
                        }
                    }
                }

                return finalStream.ToArray();
            }
        }

        /// <summary>
        /// Appends one plain entry to numericBuffer for a non-nullable property and does not touch
        /// binaryStorage.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddObject(List<object> numericBuffer, Dictionary<int, byte[]> binaryStorage, int type, string val, string propName, string projectPath, string ownerWindowName, string ownerName, byte[] memo)
        {
            switch (type)
            {
                case 0:
                case 2:
                case 3:
                    int intValue = 0;
                    // Integer text is cut at the first dot after position 0, so "12.7" gives 12.
                    // ".5" keeps its dot and fails to parse, giving 0, as does any other
                    // unparsable text.
                    if (!string.IsNullOrEmpty(val))
                    {
                        string intStr = val;
                        int dotIndex = val.IndexOf('.');
                        if (dotIndex > 0)
                        {
                            intStr = val.Substring(0, dotIndex);
                        }
                        int.TryParse(intStr, out intValue);
                    }
                    numericBuffer.Add(intValue);
                    break;
                case 1:
                    bool boolValue = false;
                    if (!string.IsNullOrEmpty(val))
                    {
                        // "TRUE" or "True" count as true, as do "1" and "真"; any other text is
                        // false.
                        boolValue = val.ToLower() == "true" || val == "1" || val == "真";
                    }
                    numericBuffer.Add(boolValue);
                    break;
                case 4:
                    // The four client-size properties are stored as 4-byte floats; every other
                    // type-4 property is stored as an 8-byte double.
                    if (propName == "m_L" || propName == "m_T" || propName == "m_R" || propName == "m_B")
                    {
                        float floatVal = 0.0f;
                        if (!string.IsNullOrEmpty(val)) float.TryParse(val, out floatVal);
                        numericBuffer.Add(floatVal);
                    }
                    else
                    {
                        double doubleVal = 0.0;
                        if (!string.IsNullOrEmpty(val)) double.TryParse(val, out doubleVal);
                        numericBuffer.Add(doubleVal);
                    }
                    break;
                case 6:
                    numericBuffer.Add(val ?? "");
                    break;
                case 5:
                    numericBuffer.Add(LibraryArchive.ArchiveCache.ReadCachedMember(projectPath, val));
                    break;
                case 10: // Binary / Memo
                    {
                        // Column-head bytes, when built, take precedence. Otherwise data is read
                        // per owner window and property when both owner names are non-empty, or by
                        // the value as a key when either is empty.
                        byte[] image = memo;
                        if (image == null)
                        {
                            image = !string.IsNullOrEmpty(ownerWindowName) && !string.IsNullOrEmpty(ownerName)
                                ? ProjectPaths.CustomDataStore.ReadEntry(projectPath, ownerWindowName, ownerName, propName)
                                : ProjectPaths.CustomDataStore.Read(projectPath, val);
                        }
                        numericBuffer.Add(image);
                    }
                    break;
                // Types 7 and any unlisted type both become a 4-byte zero, so the entry count
                // still matches the property count.
                case 7:
                    numericBuffer.Add(0);
                    break;
                default:
                    numericBuffer.Add(0);
                    break;
            }
        }

        /// <summary>
        /// Handles nullable properties by packing each value together with a has-value flag into
        /// binaryStorage, then reserving the index with a null placeholder.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void AddObjectWithNullable(List<object> numericBuffer, Dictionary<int, byte[]> binaryStorage, int type, string val, string propName, string projectPath, string ownerWindowName, string ownerName, byte[] memo)
        {
            // Column-head memo bytes count as a value even when the text is empty; memo is only
            // built for type-10 properties, so the text-parsing branches always see a non-empty
            // val when hasValue is true.
            bool hasValue = !string.IsNullOrEmpty(val) || memo != null;
            // The index is captured before the placeholder is added at the end, so the
            // binaryStorage key lines up with the entry's position in numericBuffer.
            int currentIdx = numericBuffer.Count;

            switch (type)
            {
                case 0:
                case 2:
                case 3:
                    int intValue = 0;
                    if (hasValue)
                    {
                        string intStr = val;
                        // The same dot truncation as in AddObject, so "12.7" is stored as 12 with
                        // the flag true.
                        int dotIndex = val.IndexOf('.');
                        if (dotIndex > 0)
                        {
                            intStr = val.Substring(0, dotIndex);
                        }
                        int.TryParse(intStr, out intValue);
                    }
                    binaryStorage[currentIdx] = FB.Pack(new object[] { intValue, hasValue });
                    break;
                case 1:
                    bool boolValue = false;
                    if (hasValue)
                    {
                        boolValue = val.ToLower() == "true" || val == "1" || val == "真";
                    }
                    binaryStorage[currentIdx] = FB.Pack(new object[] { boolValue, hasValue });
                    break;
                case 4:
                    if (propName == "m_L" || propName == "m_T" || propName == "m_R" || propName == "m_B")
                    {
                        float floatVal = 0.0f;
                        if (hasValue) float.TryParse(val, out floatVal);
                        binaryStorage[currentIdx] = FB.Pack(new object[] { floatVal, hasValue });
                    }
                    else
                    {
                        double doubleVal = 0.0;
                        if (hasValue) double.TryParse(val, out doubleVal);
                        binaryStorage[currentIdx] = FB.Pack(new object[] { doubleVal, hasValue });
                    }
                    break;
                case 6:
                    // Strings are converted to UTF-16 bytes here, while the non-nullable path
                    // leaves the conversion to PackMergedBlob.
                    binaryStorage[currentIdx] = FB.Pack(new object[] { Encoding.Unicode.GetBytes(val ?? ""), hasValue });
                    break;
                case 5:
                    binaryStorage[currentIdx] = FB.Pack(new object[] { LibraryArchive.ArchiveCache.ReadCachedMember(projectPath, val), hasValue });
                    break;
                case 10: // Binary / Memo
                    {
                        byte[] image = memo;
                        if (image == null)
                        {
                            image = !string.IsNullOrEmpty(ownerWindowName) && !string.IsNullOrEmpty(ownerName)
                                ? ProjectPaths.CustomDataStore.ReadEntry(projectPath, ownerWindowName, ownerName, propName)
                                : ProjectPaths.CustomDataStore.Read(projectPath, val);
                        }
                        binaryStorage[currentIdx] = FB.Pack(new object[] { image, hasValue });
                    }
                    break;
                case 7:
                    binaryStorage[currentIdx] = FB.Pack(new object[] { 0, hasValue });
                    break;
                default:
                    // Unknown types are stored as 0 with the flag forced to false, whatever the
                    // value text was.
                    binaryStorage[currentIdx] = FB.Pack(new object[] { 0, false });
                    break;
            }
            // The null placeholder keeps index positions aligned; PackMergedBlob never reads it
            // because binaryStorage holds this index.
            numericBuffer.Add(null);
        }
    }
}
