/*
 * Lazily yields, in document order, the outermost descendant elements that GetElementName gives a
 * name to.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media.Effects;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerControl: System.Windows.Controls.UserControl
    {
        private static IEnumerable<XElement> GetNamedElements(XElement container)
        {
            // A null container gives an empty sequence instead of throwing.
            if (container == null) yield break;
            foreach (XElement element in container.Elements())
            {
                // A named element stops the descent, so names nested inside it are not returned.
                if (GetElementName(element) != null) yield return element;
                else foreach (XElement element2 in GetNamedElements(element)) yield return element2;
            }
        }
    }
}
