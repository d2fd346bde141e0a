/*
 * Packs byte fields into one buffer. The buffer starts with an int32 count, then one int32 start
 * offset per field and a final end offset, all measured from the start of the buffer, then the
 * fields' bytes back to back. Field i spans offset[i] to offset[i+1]. The Int32, Bool, String and
 * other helpers produce field bytes, and reading back is handed to FB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
	internal static class HostFb
	{
		public static byte[] Pack(params byte[][] fields)
		{
			fields = fields ?? new byte[0][];
			checked
			{
				// Header size is count plus one offset per field plus the end offset. For fields
				// of 3 and 0 bytes it is 16: offsets 16, 19 and end 19, for a 19-byte buffer.
				// checked throws OverflowException instead of wrapping.
				int offset = (fields.Length + 2) * 4;
				using MemoryStream memoryStream = new MemoryStream();
				using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream, Encoding.UTF8, leaveOpen: true))
				{
					binaryWriter.Write(fields.Length);
					for (int i = 0; i < fields.Length; i++)
					{
						binaryWriter.Write(offset);
						// A null field counts as empty, the same as a zero-length one.
						offset += (fields[i]?.Length).GetValueOrDefault();
					}
					binaryWriter.Write(offset);
					foreach (byte[] field in fields)
					{
						if (field != null && field.Length != 0)
						{
							binaryWriter.Write(field);
						}
					}
					return memoryStream.ToArray();
				}
			}
		}

		public static byte[] List(IList<byte[]> records)
		{
			if (records == null || records.Count == 0)
			{
				// Null or empty input gives the 8-byte buffer of count 0 and end offset 8.
				return Pack();
			}
			byte[][] fields = new byte[records.Count][];
			for (int i = 0; i < fields.Length; i++)
			{
				fields[i] = records[i];
			}
			return Pack(fields);
		}

		public static byte[] Int32(int value)
		{
			// BitConverter uses machine byte order, while BinaryWriter writes the header
			// little-endian.
			return BitConverter.GetBytes(value);
		}

		public static byte[] UInt32(uint value)
		{
			return BitConverter.GetBytes(value);
		}

		public static byte[] Bool(bool value)
		{
			return new byte[1] { (byte)(value ? 1 : 0) };
		}

		public static byte[] String(string value)
		{
			// Null and "" encode identically.
			return Encoding.UTF8.GetBytes(value ?? string.Empty);
		}

		public static byte[] Bytes(byte[] value)
		{
			return value ?? new byte[0];
		}

		public static int GetInt(byte[] data, int index)
		{
			return FB.GetInt(data, index);
		}

		public static bool GetBool(byte[] data, int index)
		{
			return FB.GetBool(data, index);
		}

		public static string GetString(byte[] data, int index)
		{
			return FB.GetString(data, index);
		}

		public static byte[] GetBytes(byte[] data, int index)
		{
			return FB.GetBytes(data, index);
		}
	}
}
