/*
 * Runs a separate helper process and talks to it over a named pipe, turning designer operations
 * into numbered request frames and waiting for the matching reply frames. One lazily created
 * instance owns the helper process, the pipe and a background reader thread. EnsureConnected
 * starts the helper on first use, connects to it, starts ReadLoop and runs a version handshake.
 * Each public call packs its arguments with HostFb and passes them to SendRequest, which registers
 * a waiter under a fresh id, writes the frame and blocks until ReadLoop matches the reply id and
 * wakes it. Frames with id 0 are events that HandleNotification hands to designer objects, on the
 * WPF dispatcher when an application is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Designer;

namespace Designer
{
    /// <summary>
    /// The constructor is private, so Instance is the only way to get an object, and every caller
    /// shares one helper process and one pipe.
    /// </summary>
    internal sealed class HostPipeClient : IDisposable
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode runs the factory once, even when several
        /// threads call Instance at the same moment.
        /// </summary>
        private static readonly Lazy<HostPipeClient> instance = new Lazy<HostPipeClient>(() => new HostPipeClient());
        /// <summary>
        /// Serializes starting and disposing, so only one thread launches a helper and Dispose
        /// cannot interleave with a start that is half done.
        /// </summary>
        private readonly object startLock = new object();
        /// <summary>
        /// Held only while one frame is written, so frames from concurrent callers never interleave
        /// on the pipe; waiting for the reply happens outside this lock.
        /// </summary>
        private readonly object writeLock = new object();
        /// <summary>
        /// Maps each in-flight request id to the object its caller waits on; SendRequest adds and
        /// removes entries, and ReadLoop looks them up to deliver replies.
        /// </summary>
        private readonly ConcurrentDictionary<int, PendingRequest> pendingRequests =
            new ConcurrentDictionary<int, PendingRequest>();

        /// <summary>
        /// Null until a connect succeeds, and null again after a failed connect, a rejected
        /// handshake or Dispose; IsHostAlive tests it first.
        /// </summary>
        private NamedPipeClientStream pipe;
        private Process hostProcess;
        private Thread readerThread;
        /// <summary>
        /// Advanced with Interlocked.Increment, so the first id handed out is 1 and id 0 is left
        /// for event frames.
        /// </summary>
        private int lastRequestId;
        /// <summary>
        /// Once set, EnsureConnected throws instead of starting a new helper.
        /// </summary>
        private volatile bool disposed;

        public static HostPipeClient Instance()
        {
            return instance.Value;
        }

        /// <summary>
        /// Nothing is started here; the helper is launched by the first request that needs it.
        /// </summary>
        private HostPipeClient()
        {
        }

        public byte[] GetCatalog()
        {
            EnsureConnected();
            // An empty argument list is sent and the raw reply payload is returned undecoded for
            // the caller to parse.
            return SendRequest(HostMessage.GetCatalog, HostFb.Pack(new byte[][] { }));
        }
        /// <summary>
        /// A null fontText goes out as an empty string. Field 0 of the reply holds the handle
        /// bytes.
        /// </summary>
        public IntPtr CreateWindow(string windowName, string windowClass, byte[] definition, string fontText = null)
        {
            byte[] handle = HostFb.GetBytes(SendRequest(HostMessage.CreateWindow, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(windowClass),
                HostFb.Bytes(definition),
                HostFb.String(fontText ?? string.Empty)
            })), 0);

            // Fewer than four bytes means the helper returned no handle, which is reported as
            // IntPtr.Zero.
            if (handle.Length < 4)
            {
                return IntPtr.Zero;
            }

            // The first four bytes are read as an unsigned value and then cast to int (in the
            // default unchecked context), so a reply of 0x80000010 becomes the negative int
            // -2147483632 before it is widened into IntPtr.
            return new IntPtr((int)BitConverter.ToUInt32(handle, 0));
        }

        /// <summary>
        /// Reply handling matches CreateWindow. parentTabIndex defaults to -1 and is sent
        /// unchanged.
        /// </summary>
        public IntPtr CreateControl(string windowName, string controlName, string controlType, string parentName, byte[] definition, string fontText = null, int parentTabIndex = -1)
        {
            byte[] handle = HostFb.GetBytes(SendRequest(HostMessage.CreateControl, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(controlName),
                HostFb.String(controlType),
                HostFb.String(parentName),
                HostFb.Bytes(definition),
                HostFb.String(fontText ?? string.Empty),
                HostFb.Int32(parentTabIndex)
            })), 0);

            if (handle.Length < 4)
            {
                return IntPtr.Zero;
            }

            return new IntPtr((int)BitConverter.ToUInt32(handle, 0));
        }
        /// <summary>
        /// The parent handle is cut to its low 32 bits before sending, in line with the 32-bit
        /// helper required by the handshake. The method returns true whenever SendRequest returns;
        /// an error reply surfaces as an exception instead.
        /// </summary>
        public bool EmbedWindow(string windowName, IntPtr parentHandle, int x, int y, int width, int height)
        {
            SendRequest(HostMessage.AttachWindow, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.UInt32((uint)parentHandle.ToInt64()),
                HostFb.Int32(x),
                HostFb.Int32(y),
                HostFb.Int32(width),
                HostFb.Int32(height)
            }));
            return true;
        }

        /// <summary>
        /// packedValue travels as one opaque byte field. Returns true whenever the request
        /// completes, since error replies throw from SendRequest.
        /// </summary>
        public bool SetProperty(string windowName, string componentName, int propertyIndex, byte[] packedValue)
        {
            SendRequest(HostMessage.SetProperty, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(componentName),
                HostFb.Int32(propertyIndex),
                HostFb.Bytes(packedValue)
            }));
            return true;
        }

        /// <summary>
        /// Can hand back a handle, decoded as in CreateWindow; IntPtr.Zero when the reply carries
        /// fewer than four bytes.
        /// </summary>
        public IntPtr SetControlProperty(string windowName, string controlName, string componentName, int propertyIndex, byte[] packedValue)
        {
            byte[] handle = HostFb.GetBytes(SendRequest(HostMessage.SetControlProperty, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(controlName),
                HostFb.String(componentName),
                HostFb.Int32(propertyIndex),
                HostFb.Bytes(packedValue)
            })), 0);

            if (handle.Length < 4)
            {
                return IntPtr.Zero;
            }

            return new IntPtr((int)BitConverter.ToUInt32(handle, 0));
        }

        /// <summary>
        /// Unlike SetControlProperty, a null controlName is sent as an empty string, and the font
        /// value goes out as text rather than as packed bytes.
        /// </summary>
        public IntPtr SetFontProperty(string windowName, string controlName, string componentName, int propertyIndex, string fontText)
        {
            byte[] handle = HostFb.GetBytes(SendRequest(HostMessage.SetFontProperty, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(controlName ?? ""),
                HostFb.String(componentName),
                HostFb.Int32(propertyIndex),
                HostFb.String(fontText ?? "")
            })), 0);

            if (handle.Length < 4)
            {
                return IntPtr.Zero;
            }

            return new IntPtr((int)BitConverter.ToUInt32(handle, 0));
        }

        /// <summary>
        /// The flag is sent as a boolean field; the return value is always true, and failures
        /// arrive as exceptions.
        /// </summary>
        public bool SetDesignCursor(string windowName, bool placementMode)
        {
            SendRequest(HostMessage.SetDesignCursor, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.Bool(placementMode)
            }));
            return true;
        }

        /// <summary>
        /// The colour travels as a plain 32-bit integer, sent unchanged.
        /// </summary>
        public bool SetDesignBackground(string windowName, int backgroundColor)
        {
            SendRequest(HostMessage.SetDesignBackground, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.Int32(backgroundColor)
            }));
            return true;
        }

        public bool DestroyControl(string windowName, string controlName)
        {
            SendRequest(HostMessage.DestroyControl, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(controlName)
            }));
            return true;
        }

        /// <summary>
        /// front is sent as a boolean, leaving the choice between moving forward and backward to
        /// the helper.
        /// </summary>
        public bool ReorderControl(string windowName, string controlName, bool front)
        {
            SendRequest(HostMessage.ReorderControl, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(controlName),
                HostFb.Bool(front)
            }));
            return true;
        }

        public bool RestoreControlZOrder(string windowName)
        {
            SendRequest(HostMessage.RestoreControlZOrder, HostFb.Pack(new[]
            {
                HostFb.String(windowName)
            }));
            return true;
        }

        /// <summary>
        /// Uses the ResizeWindow message, which carries the position as well as the size.
        /// </summary>
        public bool SetBounds(string windowName, int x, int y, int width, int height)
        {
            SendRequest(HostMessage.ResizeWindow, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.Int32(x),
                HostFb.Int32(y),
                HostFb.Int32(width),
                HostFb.Int32(height)
            }));
            return true;
        }

        /// <summary>
        /// Never starts the helper: if none is running there is nothing to destroy, so the call
        /// returns early, as it also does for a null or empty name. Any request failure is
        /// swallowed, so callers need no error handling here.
        /// </summary>
        public void DestroyWindow(string windowName)
        {
            if (!IsHostAlive() || string.IsNullOrEmpty(windowName))
            {
                return;
            }

            try
            {
                SendRequest(HostMessage.DestroyWindow, HostFb.Pack(new[]
                {
                    HostFb.String(windowName)
                }));
            }
            catch (Exception)
            {
            }
        }

        public void RenameWindow(string oldName, string newName)
        {
            // Like DestroyWindow, this only acts on a running helper, but request errors reach the
            // caller.
            if (!IsHostAlive())
            {
                return;
            }

            SendRequest(HostMessage.RenameWindow, HostFb.Pack(new[]
            {
                HostFb.String(oldName),
                HostFb.String(newName)
            }));
        }

        /// <summary>
        /// Same early return as DestroyWindow, but only windowName is checked for empty, and
        /// request errors reach the caller.
        /// </summary>
        public void RenameControl(string windowName, string oldName, string newName)
        {
            if (!IsHostAlive() || string.IsNullOrEmpty(windowName))
            {
                return;
            }

            SendRequest(HostMessage.RenameControl, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(oldName),
                HostFb.String(newName)
            }));
        }

        public void ForceActivate(string windowName)
        {
            // Same rule as DestroyWindow: no start and no exceptions.
            if (!IsHostAlive() || string.IsNullOrEmpty(windowName))
            {
                return;
            }

            try
            {
                SendRequest(HostMessage.ForceActivate, HostFb.Pack(new[]
                {
                    HostFb.String(windowName)
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each propertyValues entry is packed as a two-field key/value record, and the records go
        /// out together as one list field; a null dictionary sends an empty list.
        /// </summary>
        public ItemQueryResult InvokePropertyPanel(string componentType, string propertyName, string currentValue, string newValue, IDictionary<string, string> propertyValues, int order = 0)
        {
            List<byte[]> packedProperties = new List<byte[]>();
            if (propertyValues != null)
            {
                foreach (KeyValuePair<string, string> pair in propertyValues)
                {
                    packedProperties.Add(HostFb.Pack(new[] { HostFb.String(pair.Key), HostFb.String(pair.Value) }));
                }
            }

            byte[] response = SendRequest(HostMessage.InvokePropertyPanel, HostFb.Pack(new[]
            {
                HostFb.String(componentType),
                HostFb.String(propertyName),
                HostFb.String(currentValue),
                HostFb.String(newValue),
                HostFb.List(packedProperties),
                HostFb.Int32(order)
            }));
            // Reply field 0 is the success flag and field 1 is a list of item records.
            ItemQueryResult result = new ItemQueryResult
            {
                Succeeded = HostFb.GetBool(response, 0)
            };
            byte[] items = HostFb.GetBytes(response, 1);
            // A count of zero leaves Items empty, so only Succeeded carries information; each
            // record holds id, name, value and enabled flag in fields 0 to 3.
            int count = FB.GetCount(items);
            for (int index = 0; index < count; index++)
            {
                byte[] item = FB.GetBytes(items, index);
                result.Items.Add(new RemoteItem
                {
                    Id = FB.GetInt(item, 0),
                    Name = FB.GetString(item, 1),
                    Value = FB.GetString(item, 2),
                    IsEnabled = FB.GetBool(item, 3)
                });
            }

            return result;
        }

        /// <summary>
        /// Null arguments are sent as empty strings. Each indexed entry of the reply payload is
        /// read as one record holding name, class name, visibility and title in fields 0 to 3.
        /// </summary>
        public List<WindowDescriptor> GetComponentEvents(string moduleName, string componentType)
        {
            byte[] response = SendRequest(HostMessage.GetComponentEvents, HostFb.Pack(new[]
            {
                HostFb.String(moduleName ?? string.Empty),
                HostFb.String(componentType ?? string.Empty)
            }));
            List<WindowDescriptor> windows = new List<WindowDescriptor>();
            int count = FB.GetCount(response);
            for (int index = 0; index < count; index++)
            {
                byte[] window = FB.GetBytes(response, index);
                windows.Add(new WindowDescriptor
                {
                    WindowName = FB.GetString(window, 0),
                    ClassName = FB.GetString(window, 1),
                    IsVisible = FB.GetBool(window, 2),
                    Title = FB.GetString(window, 3)
                });
            }

            return windows;
        }

        /// <summary>
        /// Each customProperties entry becomes a key/bytes record, with a null value sent as an
        /// empty array; a null dictionary sends an empty list.
        /// </summary>
        public bool InvokeCustomPropertyEditor(
            string windowName,
            string componentName,
            string propertyName,
            string currentDisplayValue,
            byte[] currentData,
            IDictionary<string, byte[]> customProperties,
            out byte[] editedData)
        {
            List<byte[]> context = new List<byte[]>();
            if (customProperties != null)
            {
                foreach (KeyValuePair<string, byte[]> pair in customProperties)
                {
                    context.Add(HostFb.Pack(new[]
                    {
                        HostFb.String(pair.Key),
                        HostFb.Bytes(pair.Value ?? new byte[0])
                    }));
                }
            }

            byte[] response = SendRequest(HostMessage.InvokeCustomPropertyEditor, HostFb.Pack(new[]
            {
                HostFb.String(windowName),
                HostFb.String(componentName),
                HostFb.String(propertyName),
                HostFb.String(currentDisplayValue ?? string.Empty),
                HostFb.Bytes(currentData ?? new byte[0]),
                HostFb.List(context)
            }));
            // Field 1 is read only when the helper reports the edit as handled; otherwise
            // editedData is null, so callers check the return value before using it.
            bool handled = HostFb.GetBool(response, 0);
            editedData = handled ? HostFb.GetBytes(response, 1) : null;
            return handled;
        }
        /// <summary>
        /// Alive means both a connected pipe and a helper process that has not exited. The check
        /// takes no lock, so the state can change right after it returns.
        /// </summary>
        public bool IsHostAlive()
        {
            return pipe != null && pipe.IsConnected && hostProcess != null && !hostProcess.HasExited;
        }

        private void EnsureConnected()
        {
            // The unlocked check keeps the common, already connected path cheap.
            if (IsHostAlive())
            {
                return;
            }

            lock (startLock)
            {
                // Checked again under the lock, so a thread that waited here does not start a
                // second helper after another thread has already started one.
                if (IsHostAlive())
                {
                    return;
                }

                // After Dispose the pipe is null, so every later request reaches this point and
                // throws.
                if (disposed)
                {
                    throw new ObjectDisposedException(StringTable.StringTable.Lookup(139944));
                }
                string pluginPath = GlobalConfig.PluginPath;
                // The executable path is built from the plugin path and two configured parts; a
                // null plugin path counts as empty, which makes the path relative to the current
                // directory.
                string hostPath = Path.Combine(pluginPath ?? string.Empty, StringTable.StringTable.Lookup(139974), StringTable.StringTable.Lookup(139992));
                if (!File.Exists(hostPath))
                {
                    throw new FileNotFoundException(StringTable.StringTable.Lookup(140028), hostPath);
                }

                // Combines this process id with a new GUID, so each start uses a fresh pipe name.
                string pipeName = string.Concat(
                    StringTable.StringTable.Lookup(140156),
                    Process.GetCurrentProcess().Id,
                    StringTable.StringTable.Lookup(852),
                    Guid.NewGuid().ToString(StringTable.StringTable.Lookup(858)));

                // The helper gets the pipe name, this process id and the plugin path on its
                // command line, with the path values passed through QuoteArgument; no shell and no
                // window are used.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = hostPath,
                    Arguments = StringTable.StringTable.Lookup(140186) +
                                QuoteArgument(pipeName) +
                                StringTable.StringTable.Lookup(140204) +
                                Process.GetCurrentProcess().Id +
                                StringTable.StringTable.Lookup(140236) +
                                QuoteArgument(pluginPath),
                    WorkingDirectory = Path.GetDirectoryName(hostPath),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Process.Start can return null without throwing; that case becomes an exception
                // so the code below can rely on hostProcess.
                hostProcess = Process.Start(processStartInfo);
                if (hostProcess == null)
                {
                    throw new InvalidOperationException(StringTable.StringTable.Lookup(140270));
                }

                // Created only after the helper is running, because the helper receives the pipe
                // name at launch. Connect waits up to 15000 ms.
                pipe = new NamedPipeClientStream(StringTable.StringTable.Lookup(852), pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                try
                {
                    pipe.Connect(15000);
                }
                catch
                {
                    // On a failed or timed-out connect the helper is killed if still running and
                    // the pipe is cleared, leaving IsHostAlive false so the next request makes a
                    // fresh start; kill errors are swallowed so the original exception is the one
                    // rethrown.
                    try
                    {
                        if (!hostProcess.HasExited)
                        {
                            hostProcess.Kill();
                        }
                    }
                    catch
                    {
                    }

                    pipe.Dispose();
                    pipe = null;
                    throw;
                }

                // The reader must be running before the handshake below, because SendRequest
                // blocks until ReadLoop delivers the reply. As a background thread it does not
                // keep the process alive.
                readerThread = new Thread(ReadLoop)
                {
                    IsBackground = true,
                    Name = StringTable.StringTable.Lookup(140340)
                };
                readerThread.Start();

                // Passing false keeps the handshake from re-entering the start path while
                // startLock is held. The helper must report protocol version 1 and a pointer size
                // of 4 (a 32-bit process), or the start throws, and the rejected helper is stopped
                // so the next request starts over.
                byte[] handshake = SendRequest(HostMessage.Hello, HostFb.Pack(new byte[][] { }), false);
                int protocolVersion = HostFb.GetInt(handshake, 0);
                int pointerSize = HostFb.GetInt(handshake, 1);
                if (protocolVersion != HostMessage.ProtocolVersion || pointerSize != 4)
                {
                    try { hostProcess.Kill(); } catch { }
                    pipe.Dispose();
                    pipe = null;
                    throw new InvalidDataException(StringTable.StringTable.Lookup(140390) + protocolVersion + StringTable.StringTable.Lookup(1124) + pointerSize);
                }
            }
        }
        /// <summary>
        /// Blocks the calling thread with no timeout until a reply arrives or the reader stops.
        /// </summary>
        private byte[] SendRequest(int command, byte[] payload, bool ensureConnected = true)
        {
            if (ensureConnected)
            {
                EnsureConnected();
            }

            // The waiter is registered before the frame is written, so even a very fast reply
            // finds it.
            int invokeId = Interlocked.Increment(ref lastRequestId);
            var context = new PendingRequest();
            if (!pendingRequests.TryAdd(invokeId, context))
            {
                throw new InvalidOperationException(StringTable.StringTable.Lookup(140484));
            }

            try
            {
                lock (writeLock)
                {
                    HostFrameCodec.WriteRequest(pipe, command, invokeId, payload);
                }

                // Woken either by ReadLoop with a matching reply or by ReadLoop's finally block
                // with Response still null.
                context.Signal.Wait();
                HostResponseFrame response = context.Response;
                // A null response therefore means the reader stopped before this request's reply
                // came.
                if (response == null)
                {
                    throw new EndOfStreamException(StringTable.StringTable.Lookup(140548));
                }

                // A nonzero result code marks an error reply whose field 0 holds the message,
                // raised here as InvalidOperationException.
                if (response.Result != 0)
                {
                    throw new InvalidOperationException(HostFb.GetString(response.Payload, 0));
                }

                // A null payload becomes an empty array, so callers always receive an array.
                return response.Payload ?? new byte[0];
            }
            finally
            {
                // The entry is removed and its event disposed on every exit path, including a
                // failed write, so ids do not pile up in the dictionary.
                PendingRequest removed;
                pendingRequests.TryRemove(invokeId, out removed);
                context.Dispose();
            }
        }

        /// <summary>
        /// Runs on the reader thread for the life of one connection and dispatches each frame by
        /// its request id; any read error ends the loop silently.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                // Loop only while the pipe is still alive. Once the pipe drops we wake any pending
                // RPC waiters through the finally block below.
                while (pipe != null && pipe.IsConnected)
                {
                    HostResponseFrame chunk = HostFrameCodec.ReadResponse(pipe);
                    if (chunk.RequestId == 0)
                    {
                        // invokeId == 0 means this is an event notification instead of an RPC response.
                        HandleNotification(chunk.Result, chunk.Payload);
                    }
                    else
                    {
                        PendingRequest pending;
                        // Replies whose id has no registered waiter are dropped.
                        if (pendingRequests.TryGetValue(chunk.RequestId, out pending))
                        {
                            // Attach the response and wake up the caller waiting in SendRequest(...).
                            pending.Response = chunk;
                            pending.Signal.Set();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Wakes every waiter still registered, so none blocks forever; each then finds a
                // null Response and throws.
                foreach (PendingRequest value in pendingRequests.Values)
                {
                    value.Signal.Set();
                }
            }
        }

        /// <summary>
        /// Runs on the reader thread, so it only decodes the payload there and wraps the work that
        /// touches designer objects in an action for the UI thread.
        /// </summary>
        private static void HandleNotification(int tag, byte[] payload)
        {
            // Field 0 is read for every tag, including the commit event, whose action ignores it.
            string windowName = HostFb.GetString(payload, 0);
            Action action = null;

            // Payload layouts:
            // 101: [windowName][width][height]
            // 105: [windowName][controlName][tabIndex]
            // 106: [windowName]
            // 104: [windowName][action][controlName][rootX][rootY][modifiers]
            if (tag == HostMessage.EventResizeCompleted)
            {
                // Resize is the only event that carries explicit rectangle sizes.
                int width = HostFb.GetInt(payload, 1);
                int height = HostFb.GetInt(payload, 2);
                action = delegate
                {
                    DesignerWindows.DesignerToolWindow.GetWindowByName(windowName)?.Designer?.ApplyRemoteResize(width, height);
                };
            }
            else if (tag == HostMessage.EventMultiTabChanged)
            {
                string controlName = HostFb.GetString(payload, 1);
                int tabIndex = HostFb.GetInt(payload, 2);
                action = delegate
                {
                    DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowName)?.SelectTab(controlName, tabIndex);
                };
            }
            else if (tag == HostMessage.EventRootSelected)
            {
                action = delegate
                {
                    DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowName)?.ActivateDialog();
                };
            }
            else if (tag == HostMessage.EventCommitPendingEdits)
            {
                // This event uses no payload fields; the static commit routine is queued as is.
                action = PersistedWindowWPFControl.CommitPendingEditsStatic;
            }
            else if (tag == HostMessage.EventDesignerPointer)
            {
                int pointerAction = HostFb.GetInt(payload, 1);
                string controlName = HostFb.GetString(payload, 2);
                int rootX = HostFb.GetInt(payload, 3);
                int rootY = HostFb.GetInt(payload, 4);
                // Field 5 is read only when the value in the payload's first four bytes is greater
                // than five; otherwise modifiers stays 0, so shorter pointer payloads are still
                // accepted.
                int modifiers = payload != null && payload.Length >= 4 && BitConverter.ToInt32(payload, 0) > 5
                    ? HostFb.GetInt(payload, 5)
                    : 0;
                action = delegate
                {
                    DesignerRegistry.WindowDesignerRegistry.FindDesignerByWindowName(windowName)?.HandlePointerEvent(pointerAction, controlName, rootX, rootY, modifiers);
                };
            }

            // Tags with no matching branch build no action and are ignored.
            if (action == null)
            {
                return;
            }

            try
            {
                // BeginInvoke queues the action without waiting, so the reader thread returns to
                // reading at once; with no WPF application the action runs inline on the reader
                // thread. Exceptions from scheduling or from the inline call are swallowed so the
                // read loop keeps going.
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(action);
                }
                else
                {
                    action();
                }
            }
            catch (Exception)
            {
            }
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in a configured delimiter after replacing each occurrence of that
            // delimiter inside it with a configured replacement; null becomes an empty wrapped
            // value.
            return StringTable.StringTable.Lookup(16198) + (value ?? string.Empty).Replace(StringTable.StringTable.Lookup(16198), StringTable.StringTable.Lookup(140596)) + StringTable.StringTable.Lookup(16198);
        }

        public void Dispose()
        {
            // startLock keeps a start from running halfway through disposal, and a second call
            // returns at once.
            lock (startLock)
            {
                if (disposed)
                {
                    return;
                }

                disposed = true;

                // A shutdown request is tried first, with ensureConnected false so disposing never
                // launches a helper; if it fails, the forced steps below still run.
                if (IsHostAlive())
                {
                    try
                    {
                        SendRequest(HostMessage.Shutdown, HostFb.Pack(new byte[][] { }), false);
                    }
                    catch
                    {
                    }
                }

                // Each cleanup step has its own catch, so one failure does not skip the next.
                try
                {
                    pipe?.Dispose();
                }
                catch
                {
                }

                try
                {
                    if (hostProcess != null && !hostProcess.HasExited)
                    {
                        hostProcess.Kill();
                    }
                }
                catch
                {
                }

                // With both fields null IsHostAlive is false, and since disposed is set, any later
                // request throws from EnsureConnected.
                pipe = null;
                hostProcess = null;
            }
        }
        /// <summary>
        /// One entry from an InvokePropertyPanel reply, filled from record fields 0 to 3.
        /// </summary>
        internal sealed class RemoteItem
        {
            public int Id;

            public string Name;

            public string Value;

            public bool IsEnabled;
        }

        internal sealed class ItemQueryResult
        {
            /// <summary>
            /// Starts true, but InvokePropertyPanel overwrites it with the reply's field 0.
            /// </summary>
            public bool Succeeded = true;

            public readonly List<RemoteItem> Items = new List<RemoteItem>();
        }

        /// <summary>
        /// One record from a GetComponentEvents reply, filled from fields 0 to 3.
        /// </summary>
        internal sealed class WindowDescriptor
        {
            public string WindowName;

            public string ClassName;

            public bool IsVisible;

            public string Title;
        }

        /// <summary>
        /// Pairs a reply slot with a manual-reset event: ReadLoop stores Response before calling
        /// Set, so the waiter reads it only after Wait returns.
        /// </summary>
        private sealed class PendingRequest : IDisposable
        {
            public readonly ManualResetEventSlim Signal = new ManualResetEventSlim(initialState: false);
            /// <summary>
            /// Stays null when the waiter is woken because the reader stopped.
            /// </summary>
            public HostResponseFrame Response;

            public void Dispose()
            {
                Signal.Dispose();
            }
        }
    }
}
