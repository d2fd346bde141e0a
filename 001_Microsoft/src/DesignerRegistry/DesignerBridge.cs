/*
 * Tracks open designer controls through weak references, one active designer, and one component
 * name waiting to be placed, all guarded by a single lock. Setting a pending component switches
 * the mouse cursor to a crosshair, raises ComponentChanged on the application dispatcher and locks
 * the active designer's window. Taking or clearing the name undoes both. A change of active
 * designer resets and unlocks the designer that lost activation, and can defer that until the
 * dispatcher is idle. A separate OLE command target answers for two command IDs only while a
 * designer tool window is active, and on execution saves that window's persisted control.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using DesignerWindows;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;

namespace DesignerRegistry
{
    internal static class WindowDesignerRegistry
    {
        /// <summary>
        /// Backing delegate for ComponentChanged; it is not guarded by syncRoot but updated with
        /// compare-exchange, and UpdateCursorFeedback reads it when its dispatched callback runs.
        /// </summary>
        private static Action<string> componentChanged;
        /// <summary>
        /// One lock for designers, activeDesigner and pendingComponent; every method that touches
        /// them takes it, and UI or lock-state calls are made after it is released.
        /// </summary>
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Weak references keep the registry from holding closed designers alive; collected entries
        /// are dropped by PruneDeadReferences and UnregisterDesigner.
        /// </summary>
        private static readonly List<WeakReference> designers = new List<WeakReference>();
        private static WeakReference activeDesigner;
        /// <summary>
        /// Null or empty means no placement is pending.
        /// </summary>
        private static string pendingComponent;
        public static event Action<string> ComponentChanged
        {
            add
            {
                // Compare-exchange loop: if another thread changed the field between the read and
                // the exchange, the loop retries with the new value, so concurrent subscriptions
                // are not lost.
                Action<string> action = componentChanged;
                Action<string> action2;
                do
                {
                    action2 = action;
                    Action<string> value2 = (Action<string>)Delegate.Combine(action2, value);
                    action = Interlocked.CompareExchange(ref componentChanged, value2, action2);
                }
                while (!(action == action2));
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove.
                Action<string> action = componentChanged;
                Action<string> action2;
                do
                {
                    action2 = action;
                    Action<string> value2 = (Action<string>)Delegate.Remove(action2, value);
                    action = Interlocked.CompareExchange(ref componentChanged, value2, action2);
                }
                while (!(action == action2));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterDesigner(WindowDesignerControl designer)
        {
            if (designer == null)
            {
                return;
            }
            lock (syncRoot)
            {
                // Dead entries are pruned first; the reference-equality scan then keeps a designer
                // from being listed twice.
                PruneDeadReferences();
                foreach (WeakReference item in designers)
                {
                    if (item.Target == designer)
                    {
                        return;
                    }
                }
                designers.Add(new WeakReference(designer));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnregisterDesigner(WindowDesignerControl designer)
        {
            lock (syncRoot)
            {
                // Walks backwards so RemoveAt does not shift entries not yet visited, and sweeps
                // collected entries in the same pass.
                for (int num = designers.Count - 1; num >= 0; num--)
                {
                    if (designers[num].Target == null || designers[num].Target == designer)
                    {
                        designers.RemoveAt(num);
                    }
                }
                // A designer that unregisters while active stops being active, so later placement
                // calls no longer reach it.
                if (activeDesigner?.Target == designer)
                {
                    activeDesigner = null;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetActiveDesigner(WindowDesignerControl designer, bool active, bool deferDeactivation = false)
        {
            WindowDesignerControl windowDesignerControl;
            lock (syncRoot)
            {
                // The previous active designer is captured under the lock so it can be reset after
                // the lock is released.
                windowDesignerControl = activeDesigner?.Target as WindowDesignerControl;
                // Activating with null clears the active designer; deactivation clears it only if
                // this designer is the current one, so a late deactivation cannot undo another
                // designer's activation.
                if (active)
                {
                    activeDesigner = ((designer != null) ? new WeakReference(designer) : null);
                }
                else if (windowDesignerControl == designer)
                {
                    activeDesigner = null;
                }
            }
            Action lambdaAction = null;
            if (!active)
            {
                lambdaAction = delegate
                {
                    // The check runs when the delegate runs, so a designer that became active
                    // again before a deferred call fires is left alone.
                    if (designer == null || !IsActiveDesigner(designer))
                    {
                        designer?.ResetInteractionState();
                        designer?.SetWindowLockState(false);
                    }
                };
            }
            else if (windowDesignerControl != null && windowDesignerControl != designer)
            {
                // Stop placement on the previously active designer only.
                windowDesignerControl.ResetInteractionState();
                windowDesignerControl.SetWindowLockState(false);
            }
            // A designer activated while a placement is pending is locked at once, matching the
            // state ApplyPlacementMode gives the active designer.
            if (active && designer != null && HasPendingComponent())
            {
                designer.SetWindowLockState(true);
            }
            // Only deactivation leaves work to do from here.
            if (lambdaAction == null)
            {
                return;
            }
            // Deferred work goes through the designer's own dispatcher at ApplicationIdle; with no
            // designer the delegate runs synchronously and does nothing.
            if (deferDeactivation && designer != null)
            {
                // Defer deactivation until the dispatcher is idle.
                designer.Dispatcher.BeginInvoke(lambdaAction, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                lambdaAction();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsActiveDesigner(WindowDesignerControl designer)
        {
            lock (syncRoot)
            {
                // Reference comparison; passing null returns true when there is no active designer
                // or its target was collected.
                return activeDesigner?.Target == designer;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static WindowDesignerControl FindDesignerByWindowName(string windowName)
        {
            if (string.IsNullOrEmpty(windowName))
            {
                return null;
            }
            lock (syncRoot)
            {
                PruneDeadReferences();
                // Searches newest first, so when several designers share a window name the most
                // recently registered one wins; names match ordinally.
                for (int num = designers.Count - 1; num >= 0; num--)
                {
                    if (designers[num].Target is WindowDesignerControl windowDesignerControl && string.Equals(windowDesignerControl.CurrentWindowName, windowName, StringComparison.Ordinal))
                    {
                        return windowDesignerControl;
                    }
                }
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginComponentPlacement(string componentName)
        {
            SetPendingComponentName(componentName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool HasPendingComponent()
        {
            lock (syncRoot)
            {
                return !string.IsNullOrEmpty(pendingComponent);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetPendingComponentName(string componentName)
        {
            // Empty names are ignored, so this cannot clear a placement; ClearPendingComponent
            // does that.
            if (string.IsNullOrEmpty(componentName))
            {
                return;
            }
            lock (syncRoot)
            {
                // A second call replaces the earlier name without clearing it first.
                pendingComponent = componentName;
            }
            UpdateCursorFeedback(componentName);
            ApplyPlacementMode(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TakePendingComponent(out string componentName)
        {
            lock (syncRoot)
            {
                // Read and clear happen in one locked step, so with two concurrent callers only
                // one receives the name.
                componentName = pendingComponent;
                pendingComponent = null;
            }
            // When nothing was pending, the cursor and lock state are left as they are.
            if (string.IsNullOrEmpty(componentName))
            {
                return false;
            }
            UpdateCursorFeedback(null);
            ApplyPlacementMode(false);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool PeekPendingComponent(out string componentName)
        {
            lock (syncRoot)
            {
                // Reads without clearing and changes no cursor or lock state.
                componentName = pendingComponent;
            }
            return !string.IsNullOrEmpty(componentName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ClearPendingComponent()
        {
            // Unlike TakePendingComponent, this always resets the cursor and unlocks, even when
            // nothing was pending.
            lock (syncRoot)
            {
                pendingComponent = null;
            }
            UpdateCursorFeedback(null);
            ApplyPlacementMode(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateCursorFeedback(string componentName)
        {
            // Cursor and handlers run on the WPF application dispatcher; with no current
            // Application nothing runs, and the event is not raised either.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke((Action)delegate
            {
                System.Windows.Input.Mouse.OverrideCursor = (string.IsNullOrEmpty(componentName) ? null : System.Windows.Input.Cursors.Cross);
                // Handlers get the component name, or null when placement ends.
                componentChanged?.Invoke(componentName);
            }, Array.Empty<object>());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyPlacementMode(bool placementMode)
        {
            WindowDesignerControl designer;
            lock (syncRoot)
            {
                // Only the active designer is locked or unlocked; other registered designers are
                // untouched.
                designer = activeDesigner?.Target as WindowDesignerControl;
            }
            if (designer != null)
            {
                // The lock state is set on a thread-pool task that is not awaited, so this method
                // returns before the state changes.
                Task.Run(delegate
                {
                    designer.SetWindowLockState(placementMode);
                });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PruneDeadReferences()
        {
            // Callers must hold syncRoot; each call site in this class is inside the lock.
            for (int num = designers.Count - 1; num >= 0; num--)
            {
                if (!designers[num].IsAlive)
                {
                    designers.RemoveAt(num);
                }
            }
            if (activeDesigner != null && !activeDesigner.IsAlive)
            {
                activeDesigner = null;
            }
        }
    }
}
namespace ToolWindowCommands
{
    /// <summary>
    /// Receives shell commands for the designer tool window and answers only for the command IDs
    /// checked in IsSupportedCommand.
    /// </summary>
    internal sealed class ToolWindowCommandTarget : IOleCommandTarget
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsSupportedCommand(ref Guid commandGroup, uint commandId)
        {
            // The group must be the standard command set and the ID one of the two listed.
            return commandGroup == VSConstants.GUID_VSStandardCommandSet97 && (commandId == 110 || commandId == 331);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int QueryStatus(ref Guid guidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(141232));
            if (DesignerToolWindow.FindActiveWindow() == null)
            {
                // With no active designer window every query fails with this code, before the
                // arguments are checked.
                return -2147221248;
            }
            if (prgCmds == null || cCmds == 0)
            {
                return -2147024809;
            }
            // Set when any entry matches; entries that do not match are left unchanged, and if
            // none match the result is the same code as for no window.
            bool flag = false;
            for (int i = 0; i < cCmds; i++)
            {
                if (IsSupportedCommand(ref guidCmdGroup, prgCmds[i].cmdID))
                {
                    flag = true;
                    prgCmds[i].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                }
            }
            if (!flag)
            {
                return -2147221248;
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread(StringTable.StringTable.Lookup(141258));
            // Exec checks the command before looking for a window, the reverse of QueryStatus;
            // both failures return the same code.
            if (!IsSupportedCommand(ref pguidCmdGroup, nCmdID))
            {
                return -2147221248;
            }
            DesignerToolWindow activeWindow = DesignerToolWindow.FindActiveWindow();
            if (activeWindow == null)
            {
                return -2147221248;
            }
            // Execution options and the in and out arguments are ignored; both command IDs do the
            // same save.
            PersistedWindowWPFControl.SaveWindow(activeWindow.GetPersistedControl());
            return 0;
        }
    }
}
