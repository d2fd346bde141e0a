// Stand-in for the companion program at the far end of PersistedWindowWPFControl.WSCall, which
// is not in this repository. A loopback WebSocket server (RpcChannel's framing: int32 code, then
// the payload) that answers each request from the request itself: 19000 echoes, 5 writes a plain
// HTML report naming the project, 300 hands back the value it was given as the edited value.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;

namespace Stubs
{
    public sealed class RpcServerStub : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public RpcServerStub()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public string Address
        {
            get { return "ws://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; }
        }

        public static (int, byte[]) Answer(int code, byte[] payload)
        {
            switch (code)
            {
                case 5:
                    string html = "<html><body><h1>" + WebUtility.HtmlEncode(FB.GetString(payload, 1)) + "</h1><p>"
                        + WebUtility.HtmlEncode(FB.GetString(payload, 0)) + "</p></body></html>";
                    return (0, Encoding.UTF8.GetBytes(html));
                case 300:
                    return (1, Encoding.Unicode.GetBytes(FB.GetStringW(payload, 1).TrimEnd('\0')));
                default:
                    return (code, payload);
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    string key = null;
                    for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                    {
                        if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                            key = line.Substring(18).Trim();
                    }
                    string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    while (true)
                    {
                        int opcode = stream.ReadByte() & 0x0F;
                        long length = stream.ReadByte() & 0x7F;
                        if (length == 126) length = (stream.ReadByte() << 8) | stream.ReadByte();
                        else if (length == 127) { length = 0; for (int i = 0; i < 8; i++) length = (length << 8) | (uint)stream.ReadByte(); }
                        byte[] mask = Read(stream, 4);
                        byte[] data = Read(stream, (int)length);
                        for (int i = 0; i < data.Length; i++) data[i] ^= mask[i % 4];
                        if (opcode == 8) return;
                        byte[] payload = new byte[data.Length - 4];
                        Array.Copy(data, 4, payload, 0, payload.Length);
                        var (code, body) = Answer(BitConverter.ToInt32(data, 0), payload);
                        byte[] message = new byte[4 + (body?.Length ?? 0)];
                        BitConverter.GetBytes(code).CopyTo(message, 0);
                        body?.CopyTo(message, 4);
                        MemoryStream frame = new MemoryStream();
                        frame.WriteByte(0x82);
                        if (message.Length < 126) frame.WriteByte((byte)message.Length);
                        else { frame.WriteByte(127); for (int i = 7; i >= 0; i--) frame.WriteByte((byte)((long)message.Length >> (8 * i))); }
                        frame.Write(message, 0, message.Length);
                        stream.Write(frame.ToArray(), 0, (int)frame.Length);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int c = stream.ReadByte(); c >= 0 && c != '\n'; c = stream.ReadByte())
                if (c != '\r') line.Append((char)c);
            return line.ToString();
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int done = 0, n; done < count; done += n)
                if ((n = stream.Read(data, done, count - done)) <= 0) throw new EndOfStreamException();
            return data;
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
