/*
 * Packs a list of values into one byte buffer with an index header, and reads single values back
 * from such a buffer by position. The layout is an int32 item count, then count + 1 int32 offsets
 * giving each item's start plus the end of the last item, then the raw item bytes back to back.
 * Pack writes strings as UTF-8 and PackW as UTF-16 with a two-byte zero terminator; all other
 * types are handled the same in both. The Get methods read the offsets in slots index + 1 and
 * index + 2, so an item's size is the difference of two neighbouring offsets, and they return a
 * zero or empty value rather than throwing on short or inconsistent data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public static class FB
    {
        /// <summary>
        /// Example: Pack(5, true) has count 2 and a 16-byte header, offsets [2, 16, 20, 21], then
        /// the int 5 and the byte 1, giving 21 bytes in all; BinaryWriter writes the numbers
        /// little-endian.
        /// </summary>
        public static byte[] Pack(params object[] args)
        {
            int count = args.Length;
            List<int> offsets = new List<int> { count };
            // Header size is the count slot, count start offsets and one end offset: (count + 2) *
            // 4 bytes.
            int offset = (count + 2) * 4;

            foreach (object arg in args)
            {
                offsets.Add(offset);
                // Sizes counted here must match what the write loop below emits for the same type;
                // any type not listed is counted as 4 bytes and written through Convert.ToInt32.
                if (arg is string s)
                    offset += Encoding.UTF8.GetByteCount(s);
                else if (arg is byte[] b)
                    offset += b.Length;
                else if (arg is double)
                    offset += 8;
                else if (arg is float)
                    offset += 4;
                else if (arg is bool)
                    offset += 1;
                else
                    offset += 4;
            }
            // The final offset marks the end of the last item and equals the total buffer length.
            offsets.Add(offset);

            MemoryStream ms = new MemoryStream();
            // leaveOpen true keeps ms usable for ToArray after the writer is disposed, which also
            // flushes it.
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                foreach (int o in offsets)
                    w.Write(o);

                foreach (object arg in args)
                {
                    if (arg is string s)
                    {
                        w.Write(Encoding.UTF8.GetBytes(s));
                    }
                    else if (arg is byte[] b)
                    {
                        w.Write(b);
                    }
                    else if (arg is double d)
                    {
                        w.Write(d);
                    }
                    else if (arg is float f)
                    {
                        w.Write(f);
                    }
                    else if (arg is bool bl)
                    {
                        w.Write((byte)(bl ? 1 : 0));
                    }
                    else if (arg is int i)
                    {
                        w.Write(i);
                    }
                    else if (arg is long l)
                    {
                        // A long is stored in 4 bytes and keeps only its low 32 bits, matching the
                        // 4 counted for it above.
                        w.Write((int)l);
                    }
                    else
                    {
                        // Remaining values, such as short, byte or enum values, are converted to a
                        // 4-byte int; a value Convert.ToInt32 cannot handle throws here.
                        w.Write(Convert.ToInt32(arg));
                    }
                }
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Same layout as Pack except for strings: "ab" takes 4 UTF-16 bytes plus 2 zero bytes, so
        /// 6 bytes are counted and written.
        /// </summary>
        public static byte[] PackW(params object[] args)
        {
            int count = args.Length;
            List<int> offsets = new List<int> { count };
            int offset = (count + 2) * 4;

            foreach (object arg in args)
            {
                offsets.Add(offset);
                if (arg is string s)
                    offset += Encoding.Unicode.GetByteCount(s) + 2;
                else if (arg is byte[] b)
                    offset += b.Length;
                else if (arg is double)
                    offset += 8;
                else if (arg is float)
                    offset += 4;
                else if (arg is bool)
                    offset += 1;
                else
                    offset += 4;
            }
            offsets.Add(offset);

            MemoryStream ms = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
            {
                foreach (int o in offsets)
                    w.Write(o);

                foreach (object arg in args)
                {
                    if (arg is string s)
                    {
                        w.Write(Encoding.Unicode.GetBytes(s));
                        w.Write((byte)0);
                        w.Write((byte)0);
                    }
                    else if (arg is byte[] b)
                    {
                        w.Write(b);
                    }
                    else if (arg is double d)
                    {
                        w.Write(d);
                    }
                    else if (arg is float f)
                    {
                        w.Write(f);
                    }
                    else if (arg is bool bl)
                    {
                        w.Write((byte)(bl ? 1 : 0));
                    }
                    else if (arg is int i)
                    {
                        w.Write(i);
                    }
                    else if (arg is long l)
                    {
                        w.Write((int)l);
                    }
                    else
                    {
                        w.Write(Convert.ToInt32(arg));
                    }
                }
            }

            return ms.ToArray();
        }

        /// <summary>
        /// Reads the leading count slot; null or data under 4 bytes yields 0.
        /// </summary>
        public static int GetCount(byte[] data)
        {
            if (data == null || data.Length < 4)
                return 0;
            return BitConverter.ToInt32(data, 0);
        }

        /// <summary>
        /// Index 0 takes its bounds from bytes 4..7 and 8..11, index 1 from 8..11 and 12..15, and
        /// so on; any slot or offset out of range gives an empty array.
        /// </summary>
        public static byte[] GetBytes(byte[] data, int index)
        {
            if (data == null || data.Length < 8)
                return new byte[0];
            int startSlot = 4 * (index + 1);
            int endSlot = 4 * (index + 2);
            if (startSlot + 4 > data.Length || endSlot + 4 > data.Length)
                return new byte[0];
            int itemStart = BitConverter.ToInt32(data, startSlot);
            int itemEnd = BitConverter.ToInt32(data, endSlot);
            int size = itemEnd - itemStart;
            if (itemStart < 0 || itemEnd > data.Length || size < 0)
                return new byte[0];
            byte[] result = new byte[size];
            Array.Copy(data, itemStart, result, 0, size);
            return result;
        }

        /// <summary>
        /// Decodes an item written as UTF-8, as Pack does for strings.
        /// </summary>
        public static string GetString(byte[] data, int index)
        {
            return Encoding.UTF8.GetString(GetBytes(data, index));
        }

        /// <summary>
        /// Decodes an item written as UTF-16, as PackW does for strings.
        /// </summary>
        public static string GetStringW(byte[] data, int index)
        {
            return Encoding.Unicode.GetString(GetBytes(data, index));
        }

        /// <summary>
        /// Interprets the item by its byte size: 4 as int32, 2 as int16, 1 as a signed byte (a
        /// packed true reads as 1), and 8 as int64 keeping the low 32 bits; other sizes and bad
        /// bounds give 0.
        /// </summary>
        public static int GetInt(byte[] data, int index)
        {
            if (data == null || data.Length < 8)
                return 0;
            int startSlot = 4 * (index + 1);
            int endSlot = 4 * (index + 2);
            if (startSlot + 4 > data.Length || endSlot + 4 > data.Length)
                return 0;
            int itemStart = BitConverter.ToInt32(data, startSlot);
            int itemEnd = BitConverter.ToInt32(data, endSlot);
            int size = itemEnd - itemStart;
            if (itemStart < 0 || itemEnd > data.Length || size < 0)
                return 0;
            if (size == 4)
                return BitConverter.ToInt32(data, itemStart);
            else if (size == 2)
                return BitConverter.ToInt16(data, itemStart);
            else if (size == 1)
                return (sbyte)data[itemStart];
            else if (size == 8)
                return (int)BitConverter.ToInt64(data, itemStart);
            return 0;
        }

        /// <summary>
        /// Like GetInt, but 8-byte items are read whole and smaller ones are widened to long.
        /// </summary>
        public static long GetLong(byte[] data, int index)
        {
            if (data == null || data.Length < 8)
                return 0L;
            int startSlot = 4 * (index + 1);
            int endSlot = 4 * (index + 2);
            if (startSlot + 4 > data.Length || endSlot + 4 > data.Length)
                return 0L;
            int itemStart = BitConverter.ToInt32(data, startSlot);
            int itemEnd = BitConverter.ToInt32(data, endSlot);
            int size = itemEnd - itemStart;
            if (itemStart < 0 || itemEnd > data.Length || size < 0)
                return 0L;
            if (size == 8)
                return BitConverter.ToInt64(data, itemStart);
            else if (size == 4)
                return BitConverter.ToInt32(data, itemStart);
            else if (size == 2)
                return BitConverter.ToInt16(data, itemStart);
            else if (size == 1)
                return (sbyte)data[itemStart];
            return 0L;
        }

        /// <summary>
        /// An 8-byte item is read as a double and a 4-byte item as a float widened to double; other
        /// sizes give 0.0.
        /// </summary>
        public static double GetFloat(byte[] data, int index)
        {
            if (data == null || data.Length < 8)
                return 0.0;
            int startSlot = 4 * (index + 1);
            int endSlot = 4 * (index + 2);
            if (startSlot + 4 > data.Length || endSlot + 4 > data.Length)
                return 0.0;
            int itemStart = BitConverter.ToInt32(data, startSlot);
            int itemEnd = BitConverter.ToInt32(data, endSlot);
            int size = itemEnd - itemStart;
            if (itemStart < 0 || itemEnd > data.Length || size < 0)
                return 0.0;
            if (size == 8)
                return BitConverter.ToDouble(data, itemStart);
            else if (size == 4)
                return BitConverter.ToSingle(data, itemStart);
            return 0.0;
        }

        /// <summary>
        /// True when the item's first byte is non-zero; an empty or missing item is false.
        /// </summary>
        public static bool GetBool(byte[] data, int index)
        {
            byte[] bytes = GetBytes(data, index);
            if (bytes.Length == 0)
                return false;
            return bytes[0] != 0;
        }
    }
}
