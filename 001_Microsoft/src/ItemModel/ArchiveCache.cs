/*
 * Looks up a named blob of bytes inside an archive file on disk. A member path is split into
 * parts: the first part picks the archive file under the given directory, and the remaining parts,
 * reordered, form a symbol name. LoadArchive walks the archive's member headers, and for members
 * whose name has a given suffix, ReadObjectMembers parses an object-file layout and yields each
 * qualifying symbol with its section bytes. ReadCachedMember keeps parsed archives in a shared
 * dictionary locked on itself, while ReadMember parses the file again on every call. ItemStatus is
 * an unrelated enabled/label holder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
namespace ItemModel
{
    internal sealed class ItemStatus
    {
        private bool enabled;
        private string label;
        public bool GetEnabled()
        {
            return enabled;
        }
        public void SetEnabled(bool value)
        {
            enabled = value;
        }
        public string GetLabel()
        {
            return label;
        }
        public void SetLabel(string value)
        {
            label = value;
        }
    }
}
namespace LibraryArchive
{
    internal static class ArchiveCache
    {
        /// <summary>
        /// Outer keys are archive paths compared case-insensitively; inner dictionaries map symbol
        /// names, compared ordinally, to byte arrays that stay shared across calls until ClearCache
        /// or ResetCache empties the cache.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, byte[]>> Cache = new Dictionary<string, Dictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);
        public static void ClearCache()
        {
            lock (Cache)
            {
                Cache.Clear();
            }
        }
        public static byte[] ReadCachedMember(string directory, string memberPath)
        {
            if (string.IsNullOrWhiteSpace(memberPath))
            {
                return new byte[0];
            }
            // Empty entries are dropped, so doubled separators add no empty parts; fewer than two
            // parts yields an empty array rather than an exception.
            var parts = memberPath.Split(new[] { StringTable.StringTable.Lookup(0x134) }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return new byte[0];
            }
            var archivePath = Path.Combine(directory ?? string.Empty, StringTable.StringTable.Lookup(0x26c), parts[0] + StringTable.StringTable.Lookup(0x1f18e));
            // The last part comes first, then the earlier parts in reverse order, all joined by
            // one separator. For parts a, b, c this builds prefix + c + sep + b + sep + a +
            // suffix.
            var symbolName = StringTable.StringTable.Lookup(0x208) + parts[parts.Length - 1] + StringTable.StringTable.Lookup(0x20e) + string.Join(StringTable.StringTable.Lookup(0x20e), parts.Take(parts.Length - 1).Reverse()) + StringTable.StringTable.Lookup(0x162);
            if (!File.Exists(archivePath))
            {
                return new byte[0];
            }
            lock (Cache)
            {
                Dictionary<string, byte[]> members;
                // An archive is parsed only on its first request; later calls reuse that result,
                // even if the file has changed on disk, until the cache is cleared.
                if (!Cache.TryGetValue(archivePath, out members))
                {
                    members = LoadArchive(archivePath);
                    Cache[archivePath] = members;
                }
                byte[] data;
                // Cloning keeps callers from changing the cached bytes that other lookups return.
                return members.TryGetValue(symbolName, out data) ? (byte[]) data.Clone() : new byte[0];
            }
        }
        public static byte[] ReadMember(string directory, string memberPath)
        {
            if (string.IsNullOrWhiteSpace(memberPath))
            {
                return new byte[0];
            }
            var parts = memberPath.Split(new[] { StringTable.StringTable.Lookup(0x134) }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return new byte[0];
            }
            var archivePath = Path.Combine(directory ?? string.Empty, StringTable.StringTable.Lookup(0x26c), parts[0] + StringTable.StringTable.Lookup(0x1f18e));
            var symbolName = StringTable.StringTable.Lookup(0x208) + parts[parts.Length - 1] + StringTable.StringTable.Lookup(0x20e) + string.Join(StringTable.StringTable.Lookup(0x20e), parts.Take(parts.Length - 1).Reverse()) + StringTable.StringTable.Lookup(0x162);
            if (!File.Exists(archivePath))
            {
                return new byte[0];
            }
            // The parsed dictionary is discarded after this lookup, so its array is returned
            // without a copy.
            return LoadArchive(archivePath).TryGetValue(symbolName, out var data) ? data : new byte[0];
        }
        public static void ResetCache()
        {
            lock (Cache)
            {
                Cache.Clear();
            }
        }
        private static Dictionary<string, byte[]> LoadArchive(string path)
        {
            var bytes = File.ReadAllBytes(path);
            var members = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            // A file shorter than 8 bytes or with the wrong 8-byte ASCII signature gives an empty
            // dictionary, so every lookup returns an empty array.
            if (bytes.Length < 0x8 || Encoding.ASCII.GetString(bytes, 0, 0x8) != StringTable.StringTable.Lookup(0x4ee))
            {
                return members;
            }
            var offset = 0x8;
            // Each member has a 60-byte header: a 16-byte name with trailing slashes trimmed, and
            // a decimal size in 10 bytes at offset 48. A bad size or a body past the end of the
            // file stops the walk, but members found so far are kept.
            while (offset + 0x3c <= bytes.Length)
            {
                var name = ReadAsciiField(bytes, offset, 0x10).TrimEnd('/');
                if (!int.TryParse(ReadAsciiField(bytes, offset + 0x30, 0xa), out var size) || size < 0 || offset + 0x3c + size > bytes.Length)
                {
                    break;
                }
                if (name.EndsWith(StringTable.StringTable.Lookup(0x486), StringComparison.OrdinalIgnoreCase))
                {
                    var objectData = new byte[size];
                    Buffer.BlockCopy(bytes, offset + 0x3c, objectData, 0x0, size);
                    foreach (var member in ReadObjectMembers(objectData))
                    {
                        // A symbol name seen again in a later member overwrites the earlier data.
                        members[member.Name] = member.Data;
                    }
                }
                offset += 0x3c + size;
                // Members start on even offsets. For example, a header at 8 with size 5 ends at
                // 73, so the next header starts at 74.
                if ((offset & (0x2 - 0x1)) != 0x0)
                {
                    offset++;
                }
            }
            return members;
        }
        private static IEnumerable<ArchiveMember> ReadObjectMembers(byte[] objectData)
        {
            if (objectData.Length < 0x14)
            {
                yield break;
            }
            // A 20-byte header holds the section count at offset 2, the symbol table offset at 8
            // and the symbol count at 12. The 40-byte section headers follow; each tuple keeps the
            // 8-byte name, the size at +16 and the data offset at +20.
            var sectionCount = BitConverter.ToUInt16(objectData, 0x2);
            var symbolTableOffset = BitConverter.ToUInt32(objectData, 0x8);
            var symbolCount = BitConverter.ToUInt32(objectData, 0xc);
            var sections = new List<Tuple<string, uint, uint>>();
            for (var index = 0x0; index < sectionCount; index++)
            {
                var headerOffset = 0x14 + index * 0x28;
                if (headerOffset + 0x28 > objectData.Length)
                {
                    yield break;
                }
                sections.Add(Tuple.Create(ReadAsciiField(objectData, headerOffset, 0x8), BitConverter.ToUInt32(objectData, headerOffset + 0x10), BitConverter.ToUInt32(objectData, headerOffset + 0x14)));
            }
            // The string table directly follows the 18-byte symbols and is computed in long so the
            // sum cannot wrap. For example, an offset of 100 with 3 symbols gives 154.
            var stringTableOffsetLong = symbolTableOffset + symbolCount * 0x12L;
            if (stringTableOffsetLong > 0x7fffffff)
            {
                yield break;
            }
            var stringTableOffset = (int) stringTableOffsetLong;
            if (stringTableOffset + 0x4 > objectData.Length)
            {
                yield break;
            }
            var stringTableSize = BitConverter.ToUInt32(objectData, stringTableOffset);
            // The table's first 4 bytes hold its size, which counts those bytes too, so a size
            // below 4 or one running past the data ends parsing.
            if (stringTableSize < 0x4 || stringTableSize > objectData.Length - stringTableOffset)
            {
                yield break;
            }
            var stringTable = new byte[stringTableSize];
            Buffer.BlockCopy(objectData, stringTableOffset, stringTable, 0x0, (int) stringTableSize);
            for (var symbolIndex = 0x0U; symbolIndex < symbolCount; symbolIndex++)
            {
                // An offset beyond int range throws OverflowException out of the enumeration
                // instead of wrapping.
                var entryOffset = checked((int)(symbolTableOffset + symbolIndex * 0x12));
                if (entryOffset + 0x12 > objectData.Length)
                {
                    yield break;
                }
                var zeroes = BitConverter.ToUInt32(objectData, entryOffset);
                var nameOffset = BitConverter.ToUInt32(objectData, entryOffset + 0x4);
                // Zero in the first 4 bytes means the name lives in the string table at the offset
                // held in the next 4 bytes; otherwise the name is the 8 bytes inline.
                var name = zeroes == 0x0 ? ReadStringTableEntry(stringTable, nameOffset) : ReadAsciiField(objectData, entryOffset, 0x8);
                var value = BitConverter.ToUInt32(objectData, entryOffset + 0x8);
                var sectionNumber = BitConverter.ToInt16(objectData, entryOffset + 0xc);
                // Only symbols are kept whose section number is in range, whose storage byte at
                // +16 is 2, whose section has the expected name, and whose value lies inside that
                // section's size.
                if (sectionNumber <= 0x0 || sectionNumber > sections.Count || objectData[entryOffset + 0x10] != 0x2 || sections[sectionNumber - 0x1].Item1 != StringTable.StringTable.Lookup(0x492) || value >= sections[sectionNumber - 0x1].Item2)
                {
                    continue;
                }
                // The data runs from the symbol's value to the section end. For example, a section
                // offset of 0x200, a size of 0x40 and a value of 0x10 give an offset of 0x210 and
                // a length of 0x30.
                var dataOffset = checked((int)((sectionNumber - 0x1 < sections.Count ? sections[sectionNumber - 0x1].Item3 : 0x0) + value));
                var dataLength = checked((int)((sectionNumber - 0x1 < sections.Count ? sections[sectionNumber - 0x1].Item2 : 0x0) - value));
                if (dataOffset < 0x0 || dataLength < 0x0 || dataOffset + dataLength > objectData.Length)
                {
                    continue;
                }
                var data = new byte[dataLength];
                Buffer.BlockCopy(objectData, dataOffset, data, 0x0, dataLength);
                yield return new ArchiveMember
                {
                    Name = name,
                    Data = data
                };
            }
        }
        private static string ReadStringTableEntry(byte[] table, uint offset)
        {
            // An offset outside the table gives an empty name, and that symbol can still be
            // stored.
            if (offset >= table.Length)
            {
                return string.Empty;
            }
            var start = (int) offset;
            var end = start;
            // Scans to the terminating zero byte or, lacking one, to the end of the table.
            for (; end < table.Length && table[end] != 0x0; end++)
            {
            }
            return Encoding.UTF8.GetString(table, start, end - start);
        }
        private static string ReadAsciiField(byte[] buffer, int offset, int length)
        {
            var end = offset;
            // Stops at a zero byte, at the field length or at the buffer end, whichever comes
            // first; surrounding whitespace is then trimmed.
            for (; end < offset + length && end < buffer.Length && buffer[end] != 0x0; end++)
            {
            }
            return Encoding.ASCII.GetString(buffer, offset, end - offset).Trim();
        }
        /// <summary>
        /// Pairs a symbol name with its copied section bytes while an object member is being read.
        /// </summary>
        private sealed class ArchiveMember
        {
            public string Name;
            public byte[] Data;
        }
    }
}
