/*
 * Takes a snapshot of the Visual Studio shell's visible window frames with their captions. It can
 * also turn that snapshot into WindowFrameInfo records that carry each frame's caption, a GUID
 * property and its position. LoadVisibleFrames must run first, because the indexer, FrameNames and
 * FrameInfos read lists that only it creates. Each call replaces the earlier snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System.Diagnostics.CodeAnalysis;

namespace WindowFrames
{
    class WindowFrameCollector
    {
        /// <summary>
        /// This ID is passed to GetGuidProperty in CreateFrameInfo, and the GUID it returns becomes
        /// the WindowFrameInfo's GUID.
        /// </summary>
        const int FrameGuidPropertyId = -5000;

        IList<IVsWindowFrame> m_windows;
        /// <summary>
        /// Kept parallel to m_windows: the caption at each index belongs to the frame at the same
        /// index.
        /// </summary>
        IList<string> m_captions;

        public IVsWindowFrame this[int index]
        {
            get { return m_windows[index]; }
        }

        public IList<string> FrameNames
        {
            get { return m_captions; }
        }

        public void LoadVisibleFrames()
        {
            m_windows = new List<IVsWindowFrame>();
            m_captions = new List<string>();

            IVsUIShell4 uiShell = (IVsUIShell4)Package.GetGlobalService(typeof(SVsUIShell));
            IEnumWindowFrames windowEnum;
            const uint frameTypes = 0x80000002;
            ErrorHandler.ThrowOnFailure(uiShell.GetWindowEnum(frameTypes, out windowEnum));
            IVsWindowFrame[] windows = new IVsWindowFrame[1];
            uint count = 0;
            int hr = 0;
            // Next returns S_OK while frames remain and a success code other than zero when it
            // runs out. ThrowOnFailure lets that code through, and the loop then ends. A real
            // failure throws instead.
            while (hr == 0)
            {
                hr = windowEnum.Next(1, windows, out count);
                ErrorHandler.ThrowOnFailure(hr);
                // Frames that are not visible are skipped, so indexes count only visible frames.
                if (count == 1 && windows[0].IsVisible() == VSConstants.S_OK)
                {
                    string caption = (string)GetFrameProperty(windows[0], (int)__VSFPROPID.VSFPROPID_Caption);
                    m_captions.Add(caption);
                    m_windows.Add(windows[0]);
                }
            }
        }

        [SuppressMessage("Microsoft.Performance","CA1822")]
        internal object GetFrameProperty(IVsWindowFrame frame, int propid)
        {
            object value = null;
            ErrorHandler.ThrowOnFailure(frame.GetProperty(propid, out value));
            return value;
        }

        [SuppressMessage("Microsoft.Performance","CA1822")]
        internal Guid GetFrameGuidProperty(IVsWindowFrame frame, int propid)
        {
            Guid editorFactoryGuid = Guid.Empty;
            ErrorHandler.ThrowOnFailure(frame.GetGuidProperty(propid, out editorFactoryGuid));
            return editorFactoryGuid;
        }

        internal ArrayList FrameInfos
        {
            get
            {
                // Order is the frame's index in the loaded list, starting at 0, so it matches the
                // indexer and FrameNames.
                int order = 0;
                ArrayList frameInfos = new ArrayList();
                foreach (IVsWindowFrame frame in m_windows)
                {
                    WindowFrameInfo frameInfo = CreateFrameInfo(frame);
                    frameInfo.Order = order;
                    frameInfos.Add(frameInfo);
                    order++;
                }
                return frameInfos;
            }
        }

        internal WindowFrameInfo CreateFrameInfo(IVsWindowFrame frame)
        {
            // The caption is read again from the shell here rather than taken from m_captions, so
            // it reflects the frame's current caption.
            string caption = (string)GetFrameProperty(frame, (int)__VSFPROPID.VSFPROPID_Caption);
            Guid editorFactoryGuid = GetFrameGuidProperty(frame, FrameGuidPropertyId);

            return new WindowFrameInfo(caption, editorFactoryGuid);
        }
    }
}
