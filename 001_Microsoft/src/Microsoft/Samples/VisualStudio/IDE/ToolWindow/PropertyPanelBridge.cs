/*
 * Connects the script in the property panel's web view to the designer. setProp turns an edited
 * text value into a packed property value and lets the object's own callback veto it before
 * WindowDesignerManager stores it. userInput splits a "command|property|value" message and opens a
 * colour picker whose choice goes back through setProp. Every entry point swallows all exceptions,
 * so a failure does nothing the caller can see.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// JS-WPF 通信桥接类
    ///
    /// 注意: JS中调用的是小写方法名 (setProp, userInput)
    /// </summary>
    [ComVisible(true)]
    public class PropertyPanelBridge
    {
        /// <summary>
        /// The panel control supplies the current object type, object name and window name, and it
        /// receives the table text updates.
        /// </summary>
        private readonly PropertyPanelControl _owner;

        public PropertyPanelBridge(PropertyPanelControl owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// JS调用入口: bridge.setProp(propName, textValue)
        /// </summary>
        public void setProp(string propertyName, string textValue)
        {
            // Any exception is discarded, so a bad conversion or a failing manager call leaves the
            // property unchanged and raises nothing to the script.
            try
            {
                if (_owner == null || string.IsNullOrEmpty(propertyName))
                    return;

                string objectType = _owner.GetCurrentObjectType();
                string objectName = _owner.GetCurrentObjectName();

                if (string.IsNullOrEmpty(objectType) || string.IsNullOrEmpty(objectName))
                    return;

                var manager = WindowDesignerManager.Instance;
                var propMeta = manager.GetPropertyMetadata(objectType, propertyName);
                if (propMeta == null)
                    return;

                // The text is converted by the metadata's type before any callback runs, so a
                // value that cannot be packed is dropped without asking the object.
                byte[] packedValue = PersistedWindowWPFControl.ConvertAndPackPropertyValueStatic(propMeta.类型, textValue, propertyName);

                if (packedValue == null)
                {
                    return;
                }

                // 对象自带回调存在时，先取得旧值并询问是否允许修改。
                string oldTextValue = manager.GetCurrentPropertyTextValue(objectName, propertyName, _owner.GetCurrentWindowName());
                bool allowChange = manager.InvokePropertyPanelCallback(objectType, propertyName, oldTextValue, textValue, _owner);
                if (!allowChange)
                {
                    // On a veto the old text is written back into the panel's table, so the cell
                    // matches the stored value again.
                    _owner?.InvokeSetTableText(propertyName, oldTextValue);
                    return;
                }

                // The response callback runs only when the store reports success.
                if (manager.SetPropertyValue(objectType, objectName, propMeta.序号, packedValue, propertyName, textValue, _owner.GetCurrentWindowName()))
                {
                    manager.InvokePropertyPanelResponseCallback(objectType, _owner);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// JS调用入口: bridge.userInput(message)
        /// 用于特殊编辑操作(如颜色选择器)
        /// </summary>
        public void userInput(string message)
        {
            try
            {
                if (_owner == null || string.IsNullOrEmpty(message))
                    return;

                // The split is limited to three parts, so the value keeps any further '|'
                // characters: "cmd|Color|1|2" gives the value "1|2". A message with no value gives
                // an empty string.
                var parts = message.Split(new char[] { '|' }, 3);
                if (parts.Length < 2) return;

                string cmd = parts[0];
                string propName = parts[1];
                string value = parts.Length > 2 ? parts[2] : "";

                // Only this one command is handled. Any other command is ignored.
                if (cmd == StringTable.StringTable.Lookup(136644))
                {
                    HandleColorPicker(propName, value);
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandleColorPicker(string propName, string currentValueStr)
        {
            try
            {
                int currentColor = 0;
                // An empty or unparsable string leaves the starting colour at 0, because TryParse
                // sets its output to 0 when it fails.
                if (!string.IsNullOrEmpty(currentValueStr))
                    int.TryParse(currentValueStr, out currentColor);

                ColorPickerForm picker = new ColorPickerForm(currentColor);

                System.Drawing.Point mousePos = Cursor.Position;
                // The picker is centred horizontally on the cursor and placed 4 pixels below it.
                // For example, with the cursor at x 100 and a width of 300, Left is -50 before
                // clamping.
                picker.Location = new System.Drawing.Point(mousePos.X - picker.Width / 2, mousePos.Y + 4);

                Rectangle screen = Screen.FromPoint(mousePos).WorkingArea;
                // The right and bottom edges are clamped first and the left and top edges last. If
                // the picker is larger than the working area, its top-left corner stays on screen.
                if (picker.Right > screen.Right) picker.Left = screen.Right - picker.Width;
                if (picker.Bottom > screen.Bottom) picker.Top = screen.Bottom - picker.Height;
                if (picker.Left < screen.Left) picker.Left = screen.Left;
                if (picker.Top < screen.Top) picker.Top = screen.Top;

                picker.ShowDialog();

                if (picker.ColorSelected)
                {
                    string outputStr = picker.SelectedColorBGR.ToString();
                    // The table shows the chosen value at once. setProp can still veto it, and in
                    // that case it writes the old text back.
                    _owner.InvokeSetTableText(propName, outputStr);
                    setProp(propName, outputStr);
                }
            }
            catch (Exception) { }
        }
    }
}
