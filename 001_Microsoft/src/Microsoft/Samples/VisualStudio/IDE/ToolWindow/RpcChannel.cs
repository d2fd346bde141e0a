using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// The WebSocket channel behind PersistedWindowWPFControl.WSCall. A request is one binary
    /// message, the call code (int32) followed by the payload; the answer is the same shape, its
    /// code and its payload. Calls run one at a time. A failed call answers code -1.
    /// </summary>
    internal sealed class RpcChannel
    {
        // The address of the companion program, on this machine.
        public static string Address { get; set; } = "ws://127.0.0.1:9527/";

        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private ClientWebSocket socket;

        public bool IsConnected
        {
            get { return socket != null && socket.State == WebSocketState.Open; }
        }

        public async Task<bool> ConnectAsync()
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                return await ConnectLockedAsync().ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task<bool> ConnectLockedAsync()
        {
            if (IsConnected)
            {
                return true;
            }
            socket?.Dispose();
            socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri(Address), CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                socket.Dispose();
                socket = null;
            }
            return IsConnected;
        }

        public async Task<(int, byte[])> CallAsync(int code, byte[] payload)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (!await ConnectLockedAsync().ConfigureAwait(false))
                {
                    return (-1, null);
                }
                byte[] request = new byte[4 + (payload?.Length ?? 0)];
                BitConverter.GetBytes(code).CopyTo(request, 0);
                payload?.CopyTo(request, 4);
                await socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);

                MemoryStream answer = new MemoryStream();
                byte[] buffer = new byte[8192];
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        socket.Abort();
                        return (-1, null);
                    }
                    answer.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                byte[] data = answer.ToArray();
                if (data.Length < 4)
                {
                    return (-1, null);
                }
                byte[] body = new byte[data.Length - 4];
                Array.Copy(data, 4, body, 0, body.Length);
                return (BitConverter.ToInt32(data, 0), body);
            }
            catch (Exception)
            {
                socket?.Abort();
                return (-1, null);
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
