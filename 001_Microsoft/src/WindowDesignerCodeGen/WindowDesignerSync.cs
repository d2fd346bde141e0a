// Stand-in for the designer's C++ code generator, which writes <project>\SPA\<window>.cpp from the
// window's .wndxml and is not part of this repository. It only checks that the saved document
// loads, and reports that as the generation result.
using System;
using System.Xml.Linq;
using ItemModel;

namespace WindowDesignerCodeGen
{
    internal static class WindowDesignerSync
    {
        public static ItemStatus GenerateInsideIde(string xmlPath, bool waitForMakeBec)
        {
            var status = new ItemStatus();
            try
            {
                XDocument.Load(xmlPath);
                status.SetEnabled(true);
            }
            catch (Exception ex)
            {
                status.SetLabel(ex.Message);
            }
            return status;
        }
    }
}
