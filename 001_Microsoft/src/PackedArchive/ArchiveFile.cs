using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace PackedArchive
{
    // The store file of CustomDataStore: a zip archive with one entry per key.
    internal static class ArchiveFile
    {
        public static Dictionary<string, byte[]> ReadArchive(string path)
        {
            var entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (ZipArchive archive = ZipFile.OpenRead(path))
                foreach (ZipArchiveEntry entry in archive.Entries)
                    using (Stream input = entry.Open())
                    using (var data = new MemoryStream())
                    {
                        input.CopyTo(data);
                        entries[entry.FullName] = data.ToArray();
                    }
            return entries;
        }

        public static void SaveArchive(string path, Dictionary<string, byte[]> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream file = File.Create(path))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
                foreach (KeyValuePair<string, byte[]> pair in entries)
                    using (Stream output = archive.CreateEntry(pair.Key).Open())
                        output.Write(pair.Value, 0, pair.Value.Length);
        }
    }
}
