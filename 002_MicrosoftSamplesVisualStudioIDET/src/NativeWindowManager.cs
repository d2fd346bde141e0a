/*
 * Keeps a case-sensitive map from window name to a NativeWindowThread and routes each window or
 * control operation to the thread that owns that window. Create starts one thread per new window
 * name and registers it only after a nonzero handle comes back. The other operations look up the
 * window under _sync and call it outside the lock. An unknown name yields false, IntPtr.Zero or a
 * not-accepted editor result, which HostServer turns into failure replies; Destroy instead reports
 * true. Dispose empties the map and disposes every thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Outcome of a custom property editor: whether the edit was accepted and the data to send
    /// back; HostServer packs both into its reply.
    /// </summary>
    internal sealed class CustomPropertyEditorResult
    {
        public bool Accepted;
        public byte[] Data;
    }

    internal sealed class NativeWindowManager : IDisposable
    {
        private readonly UiLibraryMetadataLoader _loader;
        private readonly Action<int, byte[]> _eventSink;
        private readonly Action<string> _log;
        /// <summary>
        /// Keys compare ordinally, so names that differ only in case are different windows.
        /// </summary>
        private readonly Dictionary<string, NativeWindowThread> _windows =
            new Dictionary<string, NativeWindowThread>(StringComparer.Ordinal);
        /// <summary>
        /// Guards _windows. Create is the only method that keeps it held while a window thread does
        /// work.
        /// </summary>
        private readonly object _sync = new object();

        public NativeWindowManager(UiLibraryMetadataLoader loader, Action<int, byte[]> eventSink, Action<string> log)
        {
            _loader = loader;
            _eventSink = eventSink;
            _log = log ?? new Action<string>(_ => { });
        }

        /// <summary>
        /// The lock is held throughout, so two calls with the same name cannot both start a thread.
        /// For an existing entry, this returns its handle, or retries creation on the same thread
        /// if it has no handle yet. A new thread whose creation returns zero is disposed and never
        /// registered, so a later call with that name starts fresh.
        /// </summary>
        public IntPtr Create(string windowName, string componentName, byte[] packedParameters,
            string fontText = null)
        {
            lock (_sync)
            {
                NativeWindowThread existing;
                if (_windows.TryGetValue(windowName, out existing))
                    return existing.WindowHandle != IntPtr.Zero
                        ? existing.WindowHandle
                        : existing.Create(packedParameters, fontText);

                var thread = new NativeWindowThread(windowName, componentName, _loader, _eventSink, _log);
                thread.Start();
                var handle = thread.Create(packedParameters, fontText);
                if (handle == IntPtr.Zero)
                {
                    thread.Dispose();
                    return IntPtr.Zero;
                }
                _windows.Add(windowName, thread);
                return handle;
            }
        }

        public bool Attach(string windowName, IntPtr parent, int x, int y, int width, int height)
        {
            var window = Find(windowName);
            return window != null && window.Attach(parent, x, y, width, height);
        }

        public bool SetProperty(string windowName, string componentName, int propertyIndex, byte[] packedValue)
        {
            var window = Find(windowName);
            return window != null && window.SetProperty(componentName, propertyIndex, packedValue);
        }

        public IntPtr CreateControl(string windowName, string controlName, string componentName,
            string parentName, byte[] packedParameters, string fontText = null, int parentTabIndex = -1)
        {
            // A missing window gives IntPtr.Zero, which HostServer reports as a failed control
            // creation.
            var window = Find(windowName);
            if (window == null) return IntPtr.Zero;
            return window.CreateControl(controlName, componentName, parentName, packedParameters,
                fontText, parentTabIndex);
        }

        public IntPtr SetControlProperty(string windowName, string controlName, string componentName,
            int propertyIndex, byte[] packedValue)
        {
            var window = Find(windowName);
            return window == null ? IntPtr.Zero
                : window.SetControlProperty(controlName, componentName, propertyIndex, packedValue);
        }

        public IntPtr SetFontProperty(string windowName, string controlName, string componentName,
            int propertyIndex, string fontText)
        {
            var window = Find(windowName);
            return window == null ? IntPtr.Zero
                : window.SetFontProperty(controlName, componentName, propertyIndex, fontText);
        }

        public CustomPropertyEditorResult InvokeCustomPropertyEditor(string windowName, string componentName,
            string propertyName, string currentDisplayValue, byte[] currentData,
            IDictionary<string, byte[]> customProperties)
        {
            var window = Find(windowName);
            // An unknown window is treated as a declined edit with empty data, not as an error.
            if (window == null)
                return new CustomPropertyEditorResult { Accepted = false, Data = new byte[0] };
            return window.InvokeCustomPropertyEditor(componentName, propertyName,
                currentDisplayValue, currentData, customProperties);
        }

        public bool SetDesignCursor(string windowName, bool placementMode)
        {
            var window = Find(windowName);
            return window != null && window.SetDesignCursor(placementMode);
        }

        public bool SetDesignBackground(string windowName, int color)
        {
            var window = Find(windowName);
            return window != null && window.SetDesignBackground(color);
        }

        public bool DestroyControl(string windowName, string controlName)
        {
            var window = Find(windowName);
            return window != null && window.DestroyControl(controlName);
        }

        public bool ReorderControl(string windowName, string controlName, bool front)
        {
            var window = Find(windowName);
            return window != null && window.ReorderControl(controlName, front);
        }

        public bool RestoreControlZOrder(string windowName)
        {
            var window = Find(windowName);
            return window != null && window.RestoreControlZOrder();
        }

        public bool Resize(string windowName, int x, int y, int width, int height)
        {
            var window = Find(windowName);
            return window != null && window.Resize(x, y, width, height);
        }

        public bool ForceActivate(string windowName)
        {
            var window = Find(windowName);
            return window != null && window.ForceActivate();
        }

        /// <summary>
        /// Fails when the old name is unknown or the new name is already taken; this includes
        /// renaming a window to its own name. The thread's WindowName is updated along with the
        /// key, so the two stay equal.
        /// </summary>
        public bool Rename(string oldName, string newName)
        {
            lock (_sync)
            {
                NativeWindowThread existing;
                if (!_windows.TryGetValue(oldName, out existing))
                    return false;
                if (_windows.ContainsKey(newName))
                    return false;
                _windows.Remove(oldName);
                existing.WindowName = newName;
                _windows[newName] = existing;
                return true;
            }
        }

        public bool RenameControl(string windowName, string oldName, string newName)
        {
            var window = Find(windowName);
            return window != null && window.RenameControl(oldName, newName);
        }

        /// <summary>
        /// An unknown name counts as already destroyed and returns true. The lookup is locked but
        /// CloseWindow runs outside the lock, so other windows stay reachable while this one
        /// closes.
        /// </summary>
        public bool Destroy(string windowName)
        {
            NativeWindowThread window;
            lock (_sync)
            {
                if (!_windows.TryGetValue(windowName, out window))
                    return true;
            }
            return window.CloseWindow();
        }

        /// <summary>
        /// Returns null for an unknown name; each caller turns that into its own failure value.
        /// </summary>
        private NativeWindowThread Find(string name)
        {
            lock (_sync)
            {
                NativeWindowThread window;
                return _windows.TryGetValue(name, out window) ? window : null;
            }
        }

        /// <summary>
        /// The map is copied and cleared under the lock, and the threads are disposed after the
        /// lock is released, so disposal never holds _sync.
        /// </summary>
        public void Dispose()
        {
            NativeWindowThread[] windows;
            lock (_sync)
            {
                windows = new NativeWindowThread[_windows.Count];
                _windows.Values.CopyTo(windows, 0);
                _windows.Clear();
            }
            foreach (NativeWindowThread window in windows)
                window.Dispose();
        }
    }
}
