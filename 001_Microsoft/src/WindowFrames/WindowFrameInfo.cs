using System;

namespace WindowFrames
{
    /// <summary>
    /// One entry of WindowFrameCollector.FrameInfos.
    /// </summary>
    class WindowFrameInfo
    {
        public WindowFrameInfo(string caption, Guid editorFactoryGuid)
        {
            Caption = caption;
            EditorFactoryGuid = editorFactoryGuid;
        }

        public string Caption { get; }
        public Guid EditorFactoryGuid { get; }
        public int Order { get; set; }
    }
}
