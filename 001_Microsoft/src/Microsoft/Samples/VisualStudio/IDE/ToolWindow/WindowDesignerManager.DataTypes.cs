using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Task = System.Threading.Tasks.Task;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    public partial class WindowDesignerManager
    {
        #region Данные для Undo/Redo

        /// <summary>
        /// Снимок состояния окна для Undo/Redo
        /// </summary>
        public sealed class WindowStateSnapshot
        {
            public XElement RootXml { get; set; } // копия корневого XML окна
            // Снапшот CustomData контролов окна:
            // имя -> байты данных.
            public Dictionary<string, byte[]> CustomData { get; set; }
        }

        /// <summary>Тип изменения для Undo/Redo.</summary>
        public class PropertyChange
        {
            /// <summary>
            /// Members take values 0 to 5 in declaration order, so Property is 0 and equals
            /// default(ChangeKind). Reordering or inserting members changes the value stored behind
            /// each name.
            /// </summary>
            public enum ChangeKind
            {
                Property,
                CustomData,
                /// <summary>
                /// Атомарный снимок всего окна (XML + все CustomData).
                /// </summary>
                WindowSnapshot,
                /// <summary>
                /// Удаление контрола.
                /// </summary>
                ControlDeletion,
                /// <summary>
                /// Создание контрола.
                /// </summary>
                ControlCreation,
                /// <summary>
                /// Перемещение / изменение размера контрола.
                /// </summary>
                ControlRect
            }

            /// <summary>
            /// A record created without setting Kind counts as a Property change.
            /// </summary>
            public ChangeKind Kind { get; set; } = ChangeKind.Property;

            // Property / Data поля
            public string PropertyName { get; set; }
            public string OldValue { get; set; }
            public string NewValue { get; set; }
            public int PropertyIndex { get; set; }
            public int PropertyType { get; set; }
            public string ObjectName { get; set; }
            public long GroupId { get; set; }

            // Структурные поля.
            // ControlXml — XElement контрола.
            public XElement ControlXml { get; set; }
            // Родительский контрол.
            public string ParentControlName { get; set; }
            /// <summary>
            /// -1 is the default here, in StructureHistoryChange and in CreatedDesignerControl.
            /// </summary>
            public int ParentTabIndex { get; set; } = -1;
            // Индекс контрола в children родителя.
            public int ChildIndex { get; set; } = 0;
            // CustomData контрола (имя -> байты данных).
            public Dictionary<string, byte[]> StructureCustomData { get; set; }

            // CustomData поля (для ChangeKind.CustomData)
            public string ControlName { get; set; }
            /// <summary>
            /// Arrays are stored by reference and this class makes no copy. Changing the array
            /// after assignment also changes the recorded history.
            /// </summary>
            public byte[] OldData { get; set; }
            public byte[] NewData { get; set; }

            // Поля для ChangeKind.WindowSnapshot — атомарный снимок окна.
            public WindowStateSnapshot OldWindowSnapshot { get; set; }
            public WindowStateSnapshot NewWindowSnapshot { get; set; }
        }

        #endregion

        #region Класс данных окна

        /// <summary>
        /// XmlDocument and RootElement are set independently. Nothing here keeps RootElement inside
        /// XmlDocument.
        /// </summary>
        public class WindowXmlData
        {
            public string WindowName { get; set; } // Имя окна
            public string ProjectPath { get; set; } // Path of the UI project that owns this window.
            public string CppFilePath { get; set; } // Полный путь к C++ файлу
            public string XmlFilePath { get; set; } // Полный путь к XML файлу
            public XDocument XmlDocument { get; set; }
            public XElement RootElement { get; set; }
            /// <summary>
            /// Stays IntPtr.Zero until assigned.
            /// </summary>
            public IntPtr WindowObjectPtr { get; set; }
        }

        #endregion

        #region Данные для создания элементов

        /// <summary>
        /// Результат создания контрола в дизайнере.
        /// </summary>
        public sealed class CreatedDesignerControl
        {
            public string Name { get; set; }
            public string ComponentType { get; set; }
            /// <summary>
            /// Stays IntPtr.Zero until assigned.
            /// </summary>
            public IntPtr WindowHandle { get; set; }
            public string ParentName { get; set; }
            public int ParentTabIndex { get; set; } = -1;
        }

        #endregion

        #region Структурные записи для Undo/Redo

        /// <summary>
        /// Структурная запись истории: создание или удаление контрола.
        /// </summary>
        public sealed class StructureHistoryChange
        {
            /// <summary>Имя контрола, к которому относится запись.</summary>
            public string ControlName { get; set; }
            /// <summary>Имя родителя (null = окно).</summary>
            public string ParentControlName { get; set; }
            /// <summary>ParentTabIndex в родителе.</summary>
            public int ParentTabIndex { get; set; } = -1;
            /// <summary>XElement контрола. Для удаления = текущий элемент (ДО remove); для создания = новый element.</summary>
            public XElement ControlXml { get; set; }
            /// <summary>true = запись создания, false = запись удаления.</summary>
            public bool IsCreation { get; set; }
        }

        /// <summary>
        /// RectChange history entry: просто имя контрола + новый Rect.
        /// </summary>
        public sealed class ControlRectHistoryChange
        {
            public string ControlName { get; set; }
            /// <summary>Финальный Rect "x,y,w,h" — после drag/resize.</summary>
            public string Rect { get; set; }
        }

        /// <summary>
        /// Данные для передачи custom data через буфер обмена.
        /// </summary>
        public sealed class DesignerClipboardCustomData
        {
            public string ObjectName { get; set; }
            public string PropertyName { get; set; }
            public byte[] Data { get; set; }
        }

        #endregion

        #region Вспомогательные классы переименования

        /// <summary>
        /// Both match methods read the same attribute and differ only in which name they compare
        /// against.
        /// </summary>
        private sealed class RenameControlArgs
        {
            public string oldName;
            public string newName;

            internal bool IsOldNameMatch(XElement element)
            {
                // Compares the attribute value ordinally, so names differing only in case do not
                // match. If the attribute is missing, the match succeeds only when oldName is also
                // null.
                return string.Equals(element.Attribute(global::StringTable.StringTable.Lookup(134806))?.Value, oldName, StringComparison.Ordinal);
            }

            internal bool IsNewNameMatch(XElement element)
            {
                // Same rule as IsOldNameMatch, applied to newName: ordinal, and a missing
                // attribute matches only a null newName.
                return string.Equals(element.Attribute(global::StringTable.StringTable.Lookup(134806))?.Value, newName, StringComparison.Ordinal);
            }
        }

        private sealed partial class PropertyRenameContext
        {
            public string oldName;
            public string newName;
            public string windowName;
        }

        #endregion
    }
}
