using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Owns one design window: a UI thread with its own message loop, the window and the controls
    /// that the component functions create on it. Every call runs on that thread through a
    /// message-only window, so it is also served while a modal editor runs. The window and its
    /// controls are subclassed: mouse input becomes pointer events (104) instead of reaching the
    /// controls, and activation, caption clicks, user resizes and tab changes raise 103, 106, 101
    /// and 105.
    /// </summary>
    internal sealed class NativeWindowThread : IDisposable
    {
        private delegate IntPtr WindowProcedure(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        private readonly string _componentName;
        private readonly UiLibraryMetadataLoader _loader;
        private readonly Action<int, byte[]> _eventSink;
        private readonly Action<string> _log;
        private readonly WindowProcedure _procedure;
        private readonly Queue<Action> _work = new Queue<Action>();
        private readonly Dictionary<IntPtr, IntPtr> _originalProcedures = new Dictionary<IntPtr, IntPtr>();
        private readonly Dictionary<string, IntPtr> _controls = new Dictionary<string, IntPtr>(StringComparer.Ordinal);
        // Creation order, which RestoreControlZOrder puts back: later controls above earlier ones.
        private readonly List<string> _order = new List<string>();
        private Thread _thread;
        private IntPtr _dispatcher;
        private IntPtr _window;
        private bool _placementMode;
        private bool _capturing;
        private int _background = -1;

        public NativeWindowThread(string windowName, string componentName, UiLibraryMetadataLoader loader,
            Action<int, byte[]> eventSink, Action<string> log)
        {
            WindowName = windowName;
            _componentName = componentName;
            _loader = loader;
            _eventSink = eventSink ?? delegate { };
            _log = log ?? new Action<string>(_ => { });
            _procedure = WindowProc;
        }

        public string WindowName { get; set; }

        public IntPtr WindowHandle => _window;

        public void Start()
        {
            var ready = new ManualResetEventSlim();
            _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "BEWin32.host " + WindowName };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
            ready.Wait();
        }

        private void Run(ManualResetEventSlim ready)
        {
            try
            {
                _dispatcher = CreateWindowExW(0, "STATIC", "", 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                Subclass(_dispatcher);
            }
            catch (Exception ex)
            {
                _dispatcher = IntPtr.Zero;
                _log("设计窗口线程无法启动：" + ex.Message);
            }
            ready.Set();
            if (_dispatcher == IntPtr.Zero) return;
            MSG message;
            while (GetMessageW(out message, IntPtr.Zero, 0, 0) > 0)
            {
                TranslateMessage(ref message);
                DispatchMessageW(ref message);
            }
        }

        /// <summary>
        /// Runs the call on the window's thread and waits for it. A failure is logged and gives the
        /// default value, which the callers report as a failed request.
        /// </summary>
        private T Invoke<T>(Func<T> call)
        {
            if (Thread.CurrentThread == _thread) return call();
            if (_dispatcher == IntPtr.Zero || _thread == null || !_thread.IsAlive) return default(T);
            T result = default(T);
            Exception error = null;
            var done = new ManualResetEventSlim();
            lock (_work)
                _work.Enqueue(delegate
                {
                    try { result = call(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
            PostMessageW(_dispatcher, WM_APP, IntPtr.Zero, IntPtr.Zero);
            while (!done.Wait(100))
                if (!_thread.IsAlive) return default(T);
            if (error != null) _log("设计窗口 " + WindowName + " 调用失败：" + error);
            return result;
        }

        private UiLibraryMetadataLoader.NativeComponent Component(string componentName)
        {
            return _loader.FindComponent(componentName)
                ?? throw new InvalidOperationException("组件不可用：" + componentName);
        }

        /// <summary>
        /// An empty name or the window's own name stands for the window itself.
        /// </summary>
        private IntPtr Lookup(string name)
        {
            IntPtr handle;
            if (string.IsNullOrEmpty(name) || name == WindowName) return _window;
            return _controls.TryGetValue(name, out handle) ? handle : IntPtr.Zero;
        }

        private IntPtr CallCreate(string componentName, IntPtr parent, byte[] packed, string text, int parentTabIndex)
        {
            var component = Component(componentName);
            if (component.Create == null) return IntPtr.Zero;
            IntPtr parameters = component.Library.NewBytes(packed);
            IntPtr handle;
            try { handle = component.Create(parent, parameters, text ?? string.Empty, parentTabIndex); }
            finally { component.Library.Free(parameters); }
            if (handle != IntPtr.Zero)
            {
                Subclass(handle);
                component.Library.SetDesignMode(handle);
            }
            return handle;
        }

        /// <summary>
        /// The function may recreate the object, so the handle it returns replaces the stored one.
        /// </summary>
        private IntPtr CallSetProperty(string controlName, string componentName, int propertyIndex, byte[] value)
        {
            IntPtr old = Lookup(controlName);
            var component = Component(componentName);
            if (old == IntPtr.Zero || component.SetProperty == null) return IntPtr.Zero;
            IntPtr packed = component.Library.NewBytes(value);
            IntPtr handle;
            try { handle = component.SetProperty(old, propertyIndex, packed); }
            finally { component.Library.Free(packed); }
            if (handle != IntPtr.Zero && handle != old)
            {
                Subclass(handle);
                if (old == _window) _window = handle;
                else _controls[controlName] = handle;
            }
            return handle;
        }

        public IntPtr Create(byte[] packedParameters, string fontText)
        {
            return Invoke(() => _window = CallCreate(_componentName, IntPtr.Zero, packedParameters, fontText, -1));
        }

        public bool Attach(IntPtr parent, int x, int y, int width, int height)
        {
            return Invoke(() =>
            {
                if (_window == IntPtr.Zero) return false;
                int style = (int)WindowLong(_window, GWL_STYLE, IntPtr.Zero, false).ToInt64();
                WindowLong(_window, GWL_STYLE, new IntPtr((style & ~WS_POPUP) | WS_CHILD), true);
                SetParent(_window, parent);
                return SetWindowPos(_window, IntPtr.Zero, x, y, width, height,
                    SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
            });
        }

        public bool SetProperty(string componentName, int propertyIndex, byte[] packedValue)
        {
            return Invoke(() => CallSetProperty(string.Empty, componentName, propertyIndex, packedValue) != IntPtr.Zero);
        }

        public IntPtr CreateControl(string controlName, string componentName, string parentName,
            byte[] packedParameters, string fontText, int parentTabIndex)
        {
            return Invoke(() =>
            {
                IntPtr parent = Lookup(parentName);
                if (parent == IntPtr.Zero) return IntPtr.Zero;
                IntPtr handle = CallCreate(componentName, parent, packedParameters, fontText, parentTabIndex);
                if (handle != IntPtr.Zero)
                {
                    _controls[controlName] = handle;
                    _order.Remove(controlName);
                    _order.Add(controlName);
                }
                return handle;
            });
        }

        public IntPtr SetControlProperty(string controlName, string componentName, int propertyIndex, byte[] packedValue)
        {
            return Invoke(() => CallSetProperty(controlName, componentName, propertyIndex, packedValue));
        }

        /// <summary>
        /// The font text goes to the set-property function as UTF-16 without a terminator, the way
        /// text values are packed for the DLLs.
        /// </summary>
        public IntPtr SetFontProperty(string controlName, string componentName, int propertyIndex, string fontText)
        {
            return SetControlProperty(controlName, componentName, propertyIndex,
                Encoding.Unicode.GetBytes(fontText ?? string.Empty));
        }

        /// <summary>
        /// The editor gets the window as its owner, the current data, and the related custom
        /// properties as an FB list of (name, bytes) pairs; what it writes to the result buffer is
        /// the new data when it returns nonzero.
        /// </summary>
        public CustomPropertyEditorResult InvokeCustomPropertyEditor(string componentName, string propertyName,
            string currentDisplayValue, byte[] currentData, IDictionary<string, byte[]> customProperties)
        {
            return Invoke(() =>
            {
                var component = Component(componentName);
                var result = new CustomPropertyEditorResult { Accepted = false, Data = new byte[0] };
                if (component.Editor == null) return result;
                var pairs = new List<byte[]>();
                foreach (KeyValuePair<string, byte[]> pair in customProperties ?? new Dictionary<string, byte[]>())
                    pairs.Add(HostFb.Pack(HostFb.String(pair.Key), HostFb.Bytes(pair.Value)));
                var library = component.Library;
                IntPtr data = library.NewBytes(currentData), context = library.NewBytes(HostFb.List(pairs)),
                    output = library.NewBytes(null);
                try
                {
                    result.Accepted = component.Editor(_window, propertyName ?? "", currentDisplayValue ?? "",
                        data, context, output) != 0;
                    if (result.Accepted) result.Data = library.ReadBytes(output);
                }
                finally
                {
                    library.Free(data);
                    library.Free(context);
                    library.Free(output);
                }
                return result;
            }) ?? new CustomPropertyEditorResult { Accepted = false, Data = new byte[0] };
        }

        public bool SetDesignCursor(bool placementMode)
        {
            return Invoke(() => { _placementMode = placementMode; return true; });
        }

        public bool SetDesignBackground(int color)
        {
            return Invoke(() =>
            {
                _background = color;
                return _window != IntPtr.Zero && InvalidateRect(_window, IntPtr.Zero, true);
            });
        }

        public bool DestroyControl(string controlName)
        {
            return Invoke(() =>
            {
                IntPtr handle;
                if (!_controls.TryGetValue(controlName, out handle)) return false;
                DestroyWindow(handle);
                // Children of the control went with it.
                foreach (string name in new List<string>(_controls.Keys))
                    if (!IsWindow(_controls[name]))
                    {
                        _controls.Remove(name);
                        _order.Remove(name);
                    }
                return true;
            });
        }

        public bool ReorderControl(string controlName, bool front)
        {
            return Invoke(() =>
            {
                IntPtr handle;
                return _controls.TryGetValue(controlName, out handle) && SetWindowPos(handle,
                    front ? HWND_TOP : HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            });
        }

        public bool RestoreControlZOrder()
        {
            return Invoke(() =>
            {
                foreach (string name in _order)
                    SetWindowPos(_controls[name], HWND_TOP, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
                return true;
            });
        }

        public bool Resize(int x, int y, int width, int height)
        {
            return Invoke(() => _window != IntPtr.Zero &&
                SetWindowPos(_window, IntPtr.Zero, x, y, width, height, SWP_NOZORDER | SWP_NOACTIVATE));
        }

        /// <summary>
        /// Draws the caption as active, for a window embedded in another process's frame.
        /// </summary>
        public bool ForceActivate()
        {
            return Invoke(() =>
            {
                if (_window == IntPtr.Zero) return false;
                SendMessageW(_window, WM_NCACTIVATE, new IntPtr(1), IntPtr.Zero);
                return true;
            });
        }

        public bool RenameControl(string oldName, string newName)
        {
            return Invoke(() =>
            {
                IntPtr handle;
                if (!_controls.TryGetValue(oldName, out handle) || _controls.ContainsKey(newName)) return false;
                _controls.Remove(oldName);
                _controls[newName] = handle;
                _order[_order.IndexOf(oldName)] = newName;
                return true;
            });
        }

        public bool CloseWindow()
        {
            return Invoke(() =>
            {
                if (_window != IntPtr.Zero) DestroyWindow(_window);
                _window = IntPtr.Zero;
                _controls.Clear();
                _order.Clear();
                return true;
            });
        }

        public void Dispose()
        {
            CloseWindow();
            Invoke(() =>
            {
                DestroyWindow(_dispatcher);
                PostQuitMessage(0);
                return true;
            });
            _thread?.Join(2000);
        }

        private void Subclass(IntPtr hwnd)
        {
            if (_originalProcedures.ContainsKey(hwnd)) return;
            _originalProcedures[hwnd] = WindowLong(hwnd, GWL_WNDPROC,
                Marshal.GetFunctionPointerForDelegate(_procedure), true);
        }

        private IntPtr WindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
        {
            if (hwnd == _dispatcher && message == WM_APP)
            {
                while (true)
                {
                    Action work;
                    lock (_work)
                    {
                        if (_work.Count == 0) break;
                        work = _work.Dequeue();
                    }
                    work();
                }
                return IntPtr.Zero;
            }
            IntPtr result;
            if (hwnd != _dispatcher && HandleDesignMessage(hwnd, message, wParam, lParam, out result))
                return result;
            IntPtr original;
            _originalProcedures.TryGetValue(hwnd, out original);
            if (message == WM_NCDESTROY) _originalProcedures.Remove(hwnd);
            return CallWindowProcW(original, hwnd, message, wParam, lParam);
        }

        private bool HandleDesignMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, out IntPtr result)
        {
            result = IntPtr.Zero;
            switch (message)
            {
                case WM_MOUSEACTIVATE:
                    // The extension commits its pending property edits before the window takes
                    // input.
                    if (hwnd == _window) Raise(HostMessage.EventCommitPendingEdits);
                    return false;
                case WM_NCLBUTTONDOWN:
                    if (hwnd == _window) Raise(HostMessage.EventRootSelected);
                    return false;
                case WM_EXITSIZEMOVE:
                    RECT rect;
                    if (hwnd == _window && GetWindowRect(hwnd, out rect))
                        Raise(HostMessage.EventResizeCompleted, HostFb.Int32(rect.Right - rect.Left), HostFb.Int32(rect.Bottom - rect.Top));
                    return false;
                case WM_NOTIFY:
                    if (Marshal.ReadInt32(lParam, 2 * IntPtr.Size) == TCN_SELCHANGE)
                    {
                        IntPtr from = Marshal.ReadIntPtr(lParam);
                        string control = ControlName(from);
                        if (!string.IsNullOrEmpty(control))
                            Raise(HostMessage.EventMultiTabChanged, HostFb.String(control),
                                HostFb.Int32(SendMessageW(from, TCM_GETCURSEL, IntPtr.Zero, IntPtr.Zero).ToInt32()));
                    }
                    return false;
                case WM_SETCURSOR:
                    if (!_placementMode) return false;
                    SetCursor(LoadCursorW(IntPtr.Zero, new IntPtr(IDC_CROSS)));
                    result = new IntPtr(1);
                    return true;
                case WM_ERASEBKGND:
                    if (hwnd != _window || _background < 0) return false;
                    RECT client;
                    GetClientRect(hwnd, out client);
                    IntPtr brush = CreateSolidBrush(_background);
                    FillRect(wParam, ref client, brush);
                    DeleteObject(brush);
                    result = new IntPtr(1);
                    return true;
            }
            int action = PointerAction(message);
            if (action == 0) return false;
            if (message == WM_LBUTTONDOWN) { _capturing = true; SetCapture(hwnd); }
            else if (message == WM_LBUTTONUP) { _capturing = false; ReleaseCapture(); }
            else if (message == WM_CAPTURECHANGED)
            {
                if (!_capturing) return false;
                _capturing = false;
            }
            // Coordinates are those of the message in the window's client area; the last field is
            // the whole wParam: MK_ key flags, and the wheel delta in the high word.
            int position = GetMessagePos();
            var point = new POINT { X = (short)(position & 0xFFFF), Y = (short)(position >> 16) };
            ScreenToClient(_window, ref point);
            Raise(HostMessage.EventDesignerPointer, HostFb.Int32(action), HostFb.String(ControlName(hwnd) ?? ""),
                HostFb.Int32(point.X), HostFb.Int32(point.Y), HostFb.Int32(wParam.ToInt32()));
            return true;
        }

        private static int PointerAction(int message)
        {
            switch (message)
            {
                case WM_LBUTTONDOWN: return HostMessage.PointerDown;
                case WM_MOUSEMOVE: return HostMessage.PointerMove;
                case WM_LBUTTONUP: return HostMessage.PointerUp;
                case WM_RBUTTONDOWN: return HostMessage.PointerRightDown;
                case WM_CAPTURECHANGED: return HostMessage.PointerCancel;
                case WM_MOUSEWHEEL: return HostMessage.PointerWheel;
                case WM_MOUSEHWHEEL: return HostMessage.PointerHWheel;
                case WM_LBUTTONDBLCLK: return HostMessage.PointerDoubleClick;
                default: return 0;
            }
        }

        /// <summary>
        /// The name of the control that owns hwnd (it or its nearest known ancestor), "" for the
        /// window itself, null for anything else.
        /// </summary>
        private string ControlName(IntPtr hwnd)
        {
            for (IntPtr h = hwnd; h != IntPtr.Zero; h = GetParent(h))
            {
                if (h == _window) return string.Empty;
                foreach (KeyValuePair<string, IntPtr> control in _controls)
                    if (control.Value == h) return control.Key;
            }
            return null;
        }

        private void Raise(int eventCode, params byte[][] fields)
        {
            var all = new byte[fields.Length + 1][];
            all[0] = HostFb.String(WindowName);
            fields.CopyTo(all, 1);
            _eventSink(eventCode, HostFb.Pack(all));
        }

        /// <summary>
        /// SetWindowLongPtr exists only in 64-bit user32; the 32-bit host uses SetWindowLong.
        /// </summary>
        private static IntPtr WindowLong(IntPtr hwnd, int index, IntPtr value, bool set)
        {
            if (IntPtr.Size == 8)
                return set ? SetWindowLongPtrW(hwnd, index, value) : GetWindowLongPtrW(hwnd, index);
            return new IntPtr(set ? SetWindowLongW(hwnd, index, value.ToInt32()) : GetWindowLongW(hwnd, index));
        }

        private const int WM_APP = 0x8000, WM_NCDESTROY = 0x82, WM_NCACTIVATE = 0x86, WM_MOUSEACTIVATE = 0x21,
            WM_SETCURSOR = 0x20, WM_ERASEBKGND = 0x14, WM_NOTIFY = 0x4E, WM_NCLBUTTONDOWN = 0xA1,
            WM_EXITSIZEMOVE = 0x232, WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202,
            WM_LBUTTONDBLCLK = 0x203, WM_RBUTTONDOWN = 0x204, WM_MOUSEWHEEL = 0x20A, WM_MOUSEHWHEEL = 0x20E,
            WM_CAPTURECHANGED = 0x215, TCN_SELCHANGE = -551, TCM_GETCURSEL = 0x130B, GWL_WNDPROC = -4,
            GWL_STYLE = -16, WS_CHILD = 0x40000000, WS_POPUP = unchecked((int)0x80000000), IDC_CROSS = 32515,
            SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10,
            SWP_FRAMECHANGED = 0x20, SWP_SHOWWINDOW = 0x40;
        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3), HWND_TOP = IntPtr.Zero, HWND_BOTTOM = new IntPtr(1);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG { public IntPtr Hwnd; public int Message; public IntPtr WParam, LParam; public int Time; public POINT Point; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowExW(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);
        [DllImport("user32.dll")] private static extern bool DestroyWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern int GetMessageW(out MSG message, IntPtr hwnd, int min, int max);
        [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG message);
        [DllImport("user32.dll")] private static extern IntPtr DispatchMessageW(ref MSG message);
        [DllImport("user32.dll")] private static extern bool PostMessageW(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern IntPtr SendMessageW(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern void PostQuitMessage(int exitCode);
        [DllImport("user32.dll")] private static extern IntPtr CallWindowProcW(IntPtr previous, IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern int GetWindowLongW(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLongW(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] private static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);
        [DllImport("user32.dll")] private static extern IntPtr SetWindowLongPtrW(IntPtr hwnd, int index, IntPtr value);
        [DllImport("user32.dll")] private static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, int flags);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr hwnd, IntPtr rect, bool erase);
        [DllImport("user32.dll")] private static extern int FillRect(IntPtr hdc, ref RECT rect, IntPtr brush);
        [DllImport("user32.dll")] private static extern IntPtr SetCapture(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern int GetMessagePos();
        [DllImport("user32.dll")] private static extern bool ScreenToClient(IntPtr hwnd, ref POINT point);
        [DllImport("user32.dll")] private static extern IntPtr SetCursor(IntPtr cursor);
        [DllImport("user32.dll")] private static extern IntPtr LoadCursorW(IntPtr instance, IntPtr name);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateSolidBrush(int color);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr handle);
    }
}
