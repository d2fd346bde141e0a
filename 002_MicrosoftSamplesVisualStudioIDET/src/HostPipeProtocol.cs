/*
 * Frames requests and responses on a stream. A request is a 16-byte header (payload length,
 * message, request id and a fixed -1) followed by the payload. A response is result, payload
 * length, payload, then the request id after the payload. Both directions check the length against
 * a 64 MiB cap before writing or allocating, and reads loop until every byte arrives.
 */
using System;
using System.IO;
using System.Text;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
	internal sealed class HostRequestFrame
	{
		public int Message;

		public int RequestId;

		public byte[] Payload;
	}

	internal sealed class HostResponseFrame
	{
		public int Result;

		public int RequestId;

		public byte[] Payload;
	}

	internal static class HostFrameCodec
	{
		public const int MaxPayloadLength = 67108864;

		public static void WriteRequest(Stream stream, int message, int requestId, byte[] payload)
		{
			payload = payload ?? new byte[0];
			ValidateLength(payload.Length);
			// leaveOpen keeps the caller's stream open when the writer is disposed; Flush pushes
			// the frame out before returning.
			using (BinaryWriter binaryWriter = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
			{
				binaryWriter.Write(payload.Length);
				binaryWriter.Write(message);
				binaryWriter.Write(requestId);
				// Fourth header word; ReadRequest consumes it with the header but never reads its
				// value.
				binaryWriter.Write(-1);
				if (payload.Length != 0)
				{
					binaryWriter.Write(payload);
				}
				binaryWriter.Flush();
			}
		}

		public static HostRequestFrame ReadRequest(Stream stream)
		{
			byte[] header = ReadExact(stream, 16);
			int length = BitConverter.ToInt32(header, 0);
			// Checked before ReadExact allocates, so a corrupt negative or huge length throws
			// instead of allocating.
			ValidateLength(length);
			return new HostRequestFrame
			{
				Message = BitConverter.ToInt32(header, 4),
				RequestId = BitConverter.ToInt32(header, 8),
				Payload = ReadExact(stream, length)
			};
		}

		public static void WriteResponse(Stream stream, int result, int requestId, byte[] payload)
		{
			payload = payload ?? new byte[0];
			ValidateLength(payload.Length);
			using (BinaryWriter binaryWriter = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
			{
				binaryWriter.Write(result);
				binaryWriter.Write(payload.Length);
				if (payload.Length != 0)
				{
					binaryWriter.Write(payload);
				}
				// Written after the payload, so ReadResponse must read the payload before the id.
				binaryWriter.Write(requestId);
				binaryWriter.Flush();
			}
		}

		public static HostResponseFrame ReadResponse(Stream stream)
		{
			byte[] header = ReadExact(stream, 8);
			int length = BitConverter.ToInt32(header, 4);
			ValidateLength(length);
			byte[] payload = ReadExact(stream, length);
			byte[] requestIdBytes = ReadExact(stream, 4);
			return new HostResponseFrame
			{
				Result = BitConverter.ToInt32(header, 0),
				RequestId = BitConverter.ToInt32(requestIdBytes, 0),
				Payload = payload
			};
		}

		private static byte[] ReadExact(Stream stream, int length)
		{
			byte[] buffer = new byte[length];
			int total = 0;
			while (total < length)
			{
				// Stream.Read may return fewer bytes than asked, hence the loop; a zero length
				// returns an empty buffer without reading.
				int read = stream.Read(buffer, total, length - total);
				if (read <= 0)
				{
					throw new EndOfStreamException("Host pipe closed while reading " + length + " bytes.");
				}
				total += read;
			}
			return buffer;
		}

		private static void ValidateLength(int length)
		{
			if (length < 0 || length > MaxPayloadLength)
			{
				throw new InvalidDataException("Invalid host payload length: " + length);
			}
		}
	}
}
