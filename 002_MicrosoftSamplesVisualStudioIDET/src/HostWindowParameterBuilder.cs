/*
 * Builds the packed creation-parameter buffer for a host window from a component's property list.
 * Each property's default value text is turned into bytes according to its numeric type code, and
 * the name, visibility, position and size properties are forced to fixed values. Properties whose
 * Nullable is 1 are wrapped with a has-value flag through FB.Pack.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    internal static class HostWindowParameterBuilder
    {
        public static byte[] Build(UiComponentInfo component, string windowName)
        {
            List<byte[]> parameters = new List<byte[]>();
            foreach (UiPropertyInfo property in component.Properties)
            {
                // The listed names override defaults: "名称" takes windowName, "可视" is false, "左边"
                // and "顶边" are 50, "宽度" is 380 and "高度" is 250.
                string value = property.GetDefaultValueString();
                if (property.Name == "名称")
                {
                    value = windowName;
                }
                else if (property.Name == "可视")
                {
                    value = "false";
                }
                else if (property.Name == "左边" || property.Name == "顶边")
                {
                    value = "50";
                }
                else if (property.Name == "宽度")
                {
                    value = "380";
                }
                else if (property.Name == "高度")
                {
                    value = "250";
                }

                parameters.Add(property.Nullable == 1
                    ? BuildNullable(property.Type, value, property.Name)
                    : BuildValue(property.Type, value, property.Name));
            }
            // The per-property byte arrays are handed to HostFb.Pack in order.
            return HostFb.Pack(parameters.ToArray());
        }

        /// <summary>
        /// Type codes 0, 2 and 3 become a 4-byte int, 1 a single 0/1 byte, 4 a float for the
        /// rectangle fields and a double otherwise, 6 UTF-16 text without a terminator, and any
        /// other code 4 zero bytes.
        /// </summary>
        private static byte[] BuildValue(int type, string value, string name)
        {
            if (type == 0 || type == 2 || type == 3)
            {
                string raw = value ?? string.Empty;
                // Text from a dot onward is cut, so "12.7" gives 12; text that still fails to
                // parse, such as ".5" or "", gives 0.
                int dot = raw.IndexOf('.');
                if (dot > 0) raw = raw.Substring(0, dot);
                int number; int.TryParse(raw, out number);
                return BitConverter.GetBytes(number);
            }
            if (type == 1) return new byte[] { (byte)(IsTrue(value) ? 1 : 0) };
            if (type == 4)
            {
                if (IsRectField(name))
                {
                    float number; float.TryParse(value, out number);
                    return BitConverter.GetBytes(number);
                }
                double dn; double.TryParse(value, out dn);
                return BitConverter.GetBytes(dn);
            }
            if (type == 6) return Encoding.Unicode.GetBytes(value ?? string.Empty);
            return BitConverter.GetBytes(0);
        }

        private static byte[] BuildNullable(int type, string value, string name)
        {
            // Null or empty text marks the value absent, while the packed number still defaults to
            // 0.
            bool hasValue = !string.IsNullOrEmpty(value);
            if (type == 0 || type == 2 || type == 3)
            {
                int number; int.TryParse(value, out number);
                // FB.Pack(int, bool) yields a 21-byte buffer holding the value and then a one-byte
                // flag.
                return FB.Pack(number, hasValue);
            }
            if (type == 1) return FB.Pack(IsTrue(value), hasValue);
            if (type == 4)
            {
                // Unlike BuildValue, floating values here are always doubles, even for rectangle
                // fields.
                double number; double.TryParse(value, out number);
                return FB.Pack(number, hasValue);
            }
            // Text is packed as the same UTF-16 bytes as a plain text value.
            if (type == 6) return FB.Pack(BuildValue(type, value, name), hasValue);
            return FB.Pack(0, false);
        }

        private static bool IsRectField(string name)
        {
            return name == "左边" || name == "顶边" || name == "宽度" || name == "高度";
        }

        private static bool IsTrue(string value)
        {
            // Accepts "true" in any case, "1" or "真"; everything else, including null, is false.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1" || value == "真";
        }
    }
}
