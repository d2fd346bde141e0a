using System;
using System.Xml.Linq;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    internal static class DesignerXmlExtensions
    {
        /// <summary>
        /// The control's name attribute, or null for an element without one.
        /// </summary>
        public static string GetNameOrIndex(this XElement element)
        {
            return element?.Attribute(DesignerControlIdentityStore.NameAttributeName)?.Value;
        }
    }

    internal static class DesignerControlIdentityStore
    {
        public static string NameAttributeName => StringTable.StringTable.Lookup(134806);
    }

    internal static class DesignerTabPageIndexService
    {
        public static string TabPageElementName => StringTable.StringTable.Lookup(138638);
    }

    /// <summary>
    /// The four position and size properties, stored as the fields x, y, width and height of the
    /// rect attribute.
    /// </summary>
    internal static class StructuredPanelItemsProperty
    {
        public static int RectFieldIndex(string propertyName)
        {
            return Array.IndexOf(new[]
            {
                StringTable.StringTable.Lookup(133870),
                StringTable.StringTable.Lookup(133878),
                StringTable.StringTable.Lookup(133886),
                StringTable.StringTable.Lookup(133894)
            }, propertyName);
        }

        public static bool IsPropertyName(string propertyName)
        {
            return RectFieldIndex(propertyName) >= 0;
        }
    }
}
