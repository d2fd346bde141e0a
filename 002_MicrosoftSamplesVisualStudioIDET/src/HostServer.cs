/*
 * Runs an out-of-process host that serves a single named-pipe client. Run loads the UI library
 * catalog, builds the event cache and the window manager, and waits for the client to connect. It
 * then reads request frames in a loop and passes each one to HandleRequest. Every request is
 * answered with a frame that carries a result code (0 on success, -1 on failure with the exception
 * text) and the request id; custom property editor requests are answered later from a thread-pool
 * thread. Native window events go back over the same pipe through SendEvent, so every write goes
 * through WriteResponse and its lock. The loop ends on a Shutdown message, a closed pipe, or the
 * exit of the watched parent process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Owns the pipe, loader, catalog, window manager and event cache that Run creates; Dispose
    /// releases them.
    /// </summary>
    internal sealed class HostServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly string _pluginPath;
        private readonly int _parentProcessId;
        private readonly Action<string> _log;
        /// <summary>
        /// Null until Run creates it, which is why WriteResponse and Dispose check it before use.
        /// </summary>
        private NamedPipeServerStream _pipe;
        private UiLibraryMetadataLoader _loader;
        private HostCatalog _catalog;
        private NativeWindowManager _windows;
        private ComponentEventCache _eventCache;
        /// <summary>
        /// 0 while no custom property editor is running and 1 while one is; it is changed only
        /// through Interlocked so the request loop and pool threads see the same value.
        /// </summary>
        private int _customEditorActive;
        /// <summary>
        /// Serializes frame writes from the request loop, from thread-pool editor replies and from
        /// window events, so the bytes of two frames never interleave on the pipe.
        /// </summary>
        private readonly object _writeLock = new object();
        /// <summary>
        /// Volatile because MonitorParent clears it on another thread while the request loop reads
        /// it.
        /// </summary>
        private volatile bool _running = true;

        public HostServer(string pipeName, string pluginPath, int parentProcessId, Action<string> log)
        {
            _pipeName = pipeName;
            _pluginPath = pluginPath;
            _parentProcessId = parentProcessId;
            // A null log becomes a no-op, so the rest of the class can call _log without checking.
            _log = log ?? new Action<string>(_ => { });
        }

        public int Run()
        {
            _loader = new UiLibraryMetadataLoader(_log);
            _catalog = _loader.Load(_pluginPath);
            // Only libraries whose metadata loaded and that name a module feed the event cache;
            // for example, three libraries where one failed to load give two module names.
            var eventModuleFiles = new System.Collections.Generic.List<string>();
            foreach (var library in _catalog.Libraries)
            {
                if (library != null && library.MetadataLoaded && !string.IsNullOrWhiteSpace(library.ModuleName))
                    eventModuleFiles.Add(library.ModuleName);
            }
            // Without a plugin path there are no headers to read events from.
            if (!string.IsNullOrEmpty(_pluginPath))
                _eventCache = new ComponentEventCache(_pluginPath, _log, eventModuleFiles);
            // SendEvent is passed in as the event sink, so native events are written to the pipe
            // created just below; events raised before that pipe exists or connects are dropped by
            // the check in WriteResponse.
            _windows = new NativeWindowManager(_loader, SendEvent, _log);
            // One server instance under this name, byte mode, asynchronous, with 64 KiB in and out
            // buffers.
            _pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536);
            _log("等待 VS 连接命名管道：" + _pipeName);
            // Blocks until the client connects; no request is read before that.
            _pipe.WaitForConnection();
            _log("VS 已连接 x86 Host");

            // A positive parent id starts a watcher that stops the host when that process exits;
            // the thread is a background thread, so it never keeps the process alive on its own.
            if (_parentProcessId > 0)
            {
                var monitor = new Thread(MonitorParent) { IsBackground = true };
                monitor.Start();
            }

            try
            {
                // Requests are handled one at a time on this thread; after a Shutdown reply has
                // been written, _running is false and the loop ends.
                while (_running && _pipe.IsConnected)
                {
                    var request = HostFrameCodec.ReadRequest(_pipe);
                    HandleRequest(request);
                }
            }
            catch (EndOfStreamException)
            {
                // The client closing its end shows up as end of stream and is treated as a normal
                // stop.
                _log("VS 管道已关闭");
            }
            catch (IOException ex)
            {
                _log("Host 管道异常：" + ex.Message);
            }
            // Returns 0 for a normal end and for a pipe error alike; any other exception
            // propagates to the caller.
            return 0;
        }

        /// <summary>
        /// Dispatches one request and writes exactly one reply for it, except for custom property
        /// editor requests, which return here without a reply. Any exception from a handler,
        /// including the explicit throws on a false or zero result, becomes result -1 with a
        /// payload of the exception type name and message, e.g. "InvalidOperationException: ..."
        /// followed by the message text.
        /// </summary>
        private void HandleRequest(HostRequestFrame request)
        {
            int result = 0;
            byte[] response = new byte[0];
            try
            {
                switch (request.Message)
                {
                    case HostMessage.Hello:
                        // Replies with the protocol version, this process's pointer size (4 in a
                        // 32-bit process) and a host name string.
                        response = HostFb.Pack(HostFb.Int32(HostMessage.ProtocolVersion), HostFb.Int32(IntPtr.Size), HostFb.String("BEWin32.host"));
                        break;
                    case HostMessage.GetCatalog:
                        response = CatalogFbSerializer.Serialize(_catalog);
                        break;
                    case HostMessage.CreateWindow:
                    {
                        string windowName = HostFb.GetString(request.Payload, 0);
                        string componentName = HostFb.GetString(request.Payload, 1);
                        byte[] args = HostFb.GetBytes(request.Payload, 2);
                        // The font text field is optional; when the count check on the payload
                        // fails, it stays empty.
                        string fontText = FB.GetCount(request.Payload) > 3 ? HostFb.GetString(request.Payload, 3) : string.Empty;
                        IntPtr window = _windows.Create(windowName, componentName, args, fontText);
                        if (window == IntPtr.Zero)
                            throw new InvalidOperationException("DLL 创建窗口失败：" + windowName);
                        // Handles are sent as 32-bit unsigned values; the Hello reply tells the
                        // client the pointer size.
                        response = HostFb.Pack(HostFb.UInt32((uint)window.ToInt32()));
                        break;
                    }
                    case HostMessage.CreateControl:
                    {
                        string windowName = HostFb.GetString(request.Payload, 0);
                        string controlName = HostFb.GetString(request.Payload, 1);
                        string componentName = HostFb.GetString(request.Payload, 2);
                        string parentName = HostFb.GetString(request.Payload, 3);
                        byte[] args = HostFb.GetBytes(request.Payload, 4);
                        string fontText = FB.GetCount(request.Payload) > 5 ? HostFb.GetString(request.Payload, 5) : string.Empty;
                        // Fields 5 and 6 are optional; a missing parent tab index becomes -1.
                        int parentTabIndex = FB.GetCount(request.Payload) > 6 ? HostFb.GetInt(request.Payload, 6) : -1;
                        IntPtr control = _windows.CreateControl(windowName, controlName, componentName,
                            parentName, args, fontText, parentTabIndex);
                        if (control == IntPtr.Zero)
                            throw new InvalidOperationException("DLL 创建控件失败：" + controlName);
                        response = HostFb.Pack(HostFb.UInt32((uint)control.ToInt32()));
                        break;
                    }
                    case HostMessage.AttachWindow:
                    {
                        string window = HostFb.GetString(request.Payload, 0);
                        // The parent handle arrives as raw bytes and only its first four bytes are
                        // read; the next four fields are x, y, width and height. A successful
                        // attach returns an empty payload.
                        uint parent = BitConverter.ToUInt32(HostFb.GetBytes(request.Payload, 1), 0);
                        if (!_windows.Attach(window, new IntPtr((int)parent), HostFb.GetInt(request.Payload, 2),
                            HostFb.GetInt(request.Payload, 3), HostFb.GetInt(request.Payload, 4), HostFb.GetInt(request.Payload, 5)))
                            throw new InvalidOperationException("嵌入窗口失败：" + window);
                        break;
                    }
                    case HostMessage.SetProperty:
                        if (!_windows.SetProperty(HostFb.GetString(request.Payload, 0), HostFb.GetString(request.Payload, 1),
                            HostFb.GetInt(request.Payload, 2), HostFb.GetBytes(request.Payload, 3)))
                            throw new InvalidOperationException("设置原生属性失败。");
                        break;
                    case HostMessage.SetControlProperty:
                    {
                        // The returned handle is sent back to the client; a zero handle is treated
                        // as failure.
                        IntPtr replacement = _windows.SetControlProperty(HostFb.GetString(request.Payload, 0),
                            HostFb.GetString(request.Payload, 1), HostFb.GetString(request.Payload, 2),
                            HostFb.GetInt(request.Payload, 3), HostFb.GetBytes(request.Payload, 4));
                        if (replacement == IntPtr.Zero)
                            throw new InvalidOperationException("设置原生控件属性失败。");
                        response = HostFb.Pack(HostFb.UInt32((uint)replacement.ToInt32()));
                        break;
                    }
                    case HostMessage.SetFontProperty:
                    {
                        IntPtr replacement = _windows.SetFontProperty(HostFb.GetString(request.Payload, 0),
                            HostFb.GetString(request.Payload, 1), HostFb.GetString(request.Payload, 2),
                            HostFb.GetInt(request.Payload, 3), HostFb.GetString(request.Payload, 4));
                        if (replacement == IntPtr.Zero)
                            throw new InvalidOperationException("设置字体失败。");
                        response = HostFb.Pack(HostFb.UInt32((uint)replacement.ToInt32()));
                        break;
                    }
                    case HostMessage.SetDesignCursor:
                        if (!_windows.SetDesignCursor(HostFb.GetString(request.Payload, 0), HostFb.GetBool(request.Payload, 1)))
                            throw new InvalidOperationException("设置设计器光标失败。");
                        break;
                    case HostMessage.SetDesignBackground:
                        if (!_windows.SetDesignBackground(HostFb.GetString(request.Payload, 0), HostFb.GetInt(request.Payload, 1)))
                            throw new InvalidOperationException("设置设计器背景色失败。");
                        break;
                    case HostMessage.DestroyControl:
                        if (!_windows.DestroyControl(HostFb.GetString(request.Payload, 0), HostFb.GetString(request.Payload, 1)))
                            throw new InvalidOperationException("删除设计控件失败。");
                        break;
                    case HostMessage.ReorderControl:
                        if (!_windows.ReorderControl(HostFb.GetString(request.Payload, 0), HostFb.GetString(request.Payload, 1),
                            HostFb.GetBool(request.Payload, 2)))
                            throw new InvalidOperationException("调整控件层级失败。");
                        break;
                    case HostMessage.RestoreControlZOrder:
                        if (!_windows.RestoreControlZOrder(HostFb.GetString(request.Payload, 0)))
                            throw new InvalidOperationException("恢复控件层级失败。");
                        break;
                    case HostMessage.ResizeWindow:
                        if (!_windows.Resize(HostFb.GetString(request.Payload, 0), HostFb.GetInt(request.Payload, 1),
                            HostFb.GetInt(request.Payload, 2), HostFb.GetInt(request.Payload, 3), HostFb.GetInt(request.Payload, 4)))
                            throw new InvalidOperationException("调整原生窗口失败。");
                        break;
                    case HostMessage.DestroyWindow:
                        // The result of Destroy is not checked, so this replies success unless it
                        // throws.
                        _windows.Destroy(HostFb.GetString(request.Payload, 0));
                        break;
                    case HostMessage.RenameWindow:
                        if (!_windows.Rename(HostFb.GetString(request.Payload, 0), HostFb.GetString(request.Payload, 1)))
                            throw new InvalidOperationException("重命名 Host 窗口映射失败。");
                        break;
                    case HostMessage.RenameControl:
                        if (!_windows.RenameControl(HostFb.GetString(request.Payload, 0),
                            HostFb.GetString(request.Payload, 1), HostFb.GetString(request.Payload, 2)))
                            throw new InvalidOperationException("重命名 Host 控件映射失败。");
                        break;
                    case HostMessage.ForceActivate:
                        // The result is discarded, so an unknown window still gets a success
                        // reply.
                        _windows.ForceActivate(HostFb.GetString(request.Payload, 0));
                        break;
                    case HostMessage.InvokePropertyPanel:
                        response = InvokePropertyPanel(request.Payload);
                        break;
                    case HostMessage.GetComponentEvents:
                    {
                        string componentName = HostFb.GetString(request.Payload, 0);
                        string declaringType = HostFb.GetString(request.Payload, 1);
                        // Without an event cache (no plugin path was given) the reply is an empty
                        // list.
                        var events = _eventCache != null
                            ? _eventCache.GetEvents(componentName, declaringType)
                            : new System.Collections.Generic.List<HostComponentEventInfo>();
                        var packedEvents = new System.Collections.Generic.List<byte[]>();
                        // Each event is packed as method name, signature, common flag and
                        // declaring type, in that order.
                        foreach (HostComponentEventInfo evt in events)
                            packedEvents.Add(HostFb.Pack(HostFb.String(evt.MethodName), HostFb.String(evt.Signature),
                                HostFb.Bool(evt.IsCommon), HostFb.String(evt.DeclaringType)));
                        response = HostFb.List(packedEvents);
                        break;
                    }
                    case HostMessage.InvokeCustomPropertyEditor:
                        // The editor runs on the thread pool so the loop keeps reading; its reply
                        // is written later under the same request id, and the return skips the
                        // reply written below.
                        ThreadPool.QueueUserWorkItem(_ => HandleCustomPropertyEditor(request));
                        return;
                    case HostMessage.Shutdown:
                        // The reply is still written below; the loop checks _running only after
                        // that.
                        _running = false;
                        break;
                    default:
                        // Unknown message codes fall into the catch and get a -1 reply, so the
                        // client still receives an answer.
                        throw new InvalidDataException("未知 Host 消息：" + request.Message);
                }
            }
            catch (Exception ex)
            {
                result = -1;
                response = HostFb.Pack(HostFb.String(ex.GetType().Name + ": " + ex.Message));
                _log("请求失败 msg=" + request.Message + "：" + ex);
            }
            // A failed write here propagates to Run, where an IOException ends the loop.
            WriteResponse(result, request.RequestId, response);
        }

        /// <summary>
        /// Runs on a thread-pool thread. Only one editor runs at a time: a request that arrives
        /// while another is active gets result 0 with Accepted false and empty data, not an error.
        /// </summary>
        private void HandleCustomPropertyEditor(HostRequestFrame request)
        {
            int result = 0;
            byte[] response;
            // Atomically sets the flag from 0 to 1; a nonzero old value means another editor is
            // already running.
            if (Interlocked.CompareExchange(ref _customEditorActive, 1, 0) != 0)
            {
                response = HostFb.Pack(HostFb.Bool(false), HostFb.Bytes(new byte[0]));
                TryWriteDeferredResponse(result, request.RequestId, response);
                return;
            }
            try
            {
                var customProperties = new System.Collections.Generic.Dictionary<string, byte[]>(System.StringComparer.Ordinal);
                // Field 5 is an optional list of name/bytes pairs for custom properties; if a name
                // repeats, the last value is kept.
                if (FB.GetCount(request.Payload) > 5)
                {
                    byte[] values = HostFb.GetBytes(request.Payload, 5);
                    int count = FB.GetCount(values);
                    for (int index = 0; index < count; index++)
                    {
                        byte[] item = FB.GetBytes(values, index);
                        customProperties[FB.GetString(item, 0)] = FB.GetBytes(item, 1);
                    }
                }
                var editorResult = _windows.InvokeCustomPropertyEditor(HostFb.GetString(request.Payload, 0),
                    HostFb.GetString(request.Payload, 1), HostFb.GetString(request.Payload, 2),
                    HostFb.GetString(request.Payload, 3), HostFb.GetBytes(request.Payload, 4),
                    customProperties);
                response = HostFb.Pack(HostFb.Bool(editorResult.Accepted), HostFb.Bytes(editorResult.Data));
            }
            catch (Exception ex)
            {
                result = -1;
                response = HostFb.Pack(HostFb.String(ex.GetType().Name + ": " + ex.Message));
                _log("自定义属性编辑器请求失败：" + ex);
            }
            finally
            {
                // Cleared in finally so a throwing editor does not block every later editor; it is
                // cleared before the reply is written, so a new request can start as soon as this
                // one finishes.
                Interlocked.Exchange(ref _customEditorActive, 0);
            }
            TryWriteDeferredResponse(result, request.RequestId, response);
        }

        /// <summary>
        /// Used from pool threads, where an unhandled exception would end the process, so write
        /// failures are only logged.
        /// </summary>
        private void TryWriteDeferredResponse(int result, int requestId, byte[] response)
        {
            try { WriteResponse(result, requestId, response); }
            catch (Exception ex) { _log("写回自定义属性编辑器响应失败：" + ex.Message); }
        }

        /// <summary>
        /// Decodes the component name, the writable property list, the property name, the current
        /// value, a context list and an optional order (0 when absent), then calls the loader's
        /// property panel. It packs the returned allow flag together with the list of actions.
        /// Context entries are name/value string pairs; if a name repeats, the last value is kept.
        /// </summary>
        private byte[] InvokePropertyPanel(byte[] payload)
        {
            string componentName = HostFb.GetString(payload, 0);
            string writableProperties = HostFb.GetString(payload, 1);
            string propertyName = HostFb.GetString(payload, 2);
            string currentValue = HostFb.GetString(payload, 3);
            byte[] context = HostFb.GetBytes(payload, 4);
            int order = FB.GetCount(payload) > 5 ? HostFb.GetInt(payload, 5) : 0;
            var contextValues = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            int count = FB.GetCount(context);
            for (int index = 0; index < count; index++)
            {
                byte[] item = FB.GetBytes(context, index);
                contextValues[FB.GetString(item, 0)] = FB.GetString(item, 1);
            }
            PanelCallbackResult result = _loader.InvokePropertyPanel(componentName, writableProperties,
                propertyName, currentValue, contextValues, order);
            var actions = new System.Collections.Generic.List<byte[]>();
            foreach (PanelCallbackAction action in result.Actions)
                actions.Add(HostFb.Pack(HostFb.Int32(action.ActionType), HostFb.String(action.PropertyName),
                    HostFb.String(action.Value), HostFb.Bool(action.Enabled)));
            return HostFb.Pack(HostFb.Bool(result.Allow), HostFb.List(actions));
        }

        /// <summary>
        /// Events reuse the response frame: the message code goes in the result slot and the
        /// request id is 0. Write failures are logged rather than thrown, so a broken pipe never
        /// throws back into the code that raised the event.
        /// </summary>
        private void SendEvent(int message, byte[] payload)
        {
            try { WriteResponse(message, 0, payload); }
            catch (Exception ex) { _log("发送 Host 事件失败：" + ex.Message); }
        }

        /// <summary>
        /// Silently drops the frame when the pipe is missing or disconnected; the lock keeps each
        /// frame's bytes together when several threads write.
        /// </summary>
        private void WriteResponse(int result, int requestId, byte[] payload)
        {
            lock (_writeLock)
            {
                if (_pipe != null && _pipe.IsConnected)
                    HostFrameCodec.WriteResponse(_pipe, result, requestId, payload);
            }
        }

        /// <summary>
        /// If the parent id does not resolve, GetProcessById throws and the empty catch falls
        /// through, so the host stops at once, just as if the parent had exited.
        /// </summary>
        private void MonitorParent()
        {
            try
            {
                var parent = Process.GetProcessById(_parentProcessId);
                parent.WaitForExit();
            }
            catch
            {
            }
            _running = false;
            // Disposing the pipe breaks the blocked read in Run, so the loop does not wait for
            // another request.
            try { _pipe?.Dispose(); } catch { }
        }

        /// <summary>
        /// Stops the loop, then releases the windows, the loader and the pipe in that order. Each
        /// step has its own try, so one failure does not skip the others. Fields still null because
        /// Run never ran are skipped by the null-conditional calls.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            try { _windows?.Dispose(); } catch { }
            try { _loader?.Dispose(); } catch { }
            try { _pipe?.Dispose(); } catch { }
        }
    }
}
