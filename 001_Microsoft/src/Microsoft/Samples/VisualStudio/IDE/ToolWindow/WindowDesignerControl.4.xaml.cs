/*
 * Links design-time controls to template resources through a component registry. Each method takes
 * a component type name and finds the metadata entry whose 名称 matches it. It reads that entry's
 * 模块名, queries the module's resources on a worker thread, and registers the first template-kind
 * resource as a binding for the designed window. The two async methods share the
 * designedWindowName and selectedElement fields and call UpdateTemplaterMember before the lookup;
 * the nested structs and enums are declarations only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Xml.Linq;

using WF = System.Windows.Forms;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Interaction logic for WindowDesignerControl.xaml
    /// </summary>
    public partial class WindowDesignerControl : UserControl
    {
        public struct POINT
        {
            public int X;
            public int Y;
        }

        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        private enum AnchorSide
        {
            None = 0,
            Top = 1,
            Right = 2,
            Bottom = 3,
            Left = 4
        }

        private enum AlignEdge
        {
            Left = 0,
            Right = 1,
            Top = 2,
            Bottom = 3,
            CenterHorizontal = 4,
            CenterVertical = 5,
            SameWidth = 6,
            SameHeight = 7,
            SameSize = 8
        }

        internal struct NativeMessageInfo
        {
            public IntPtr WindowHandle;
            public IntPtr MessageParameter;
            public int PointX;
            public int PointY;
            public int ExtraX;
            public int ExtraY;
            public uint Time;
        }

        private delegate IntPtr WindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private enum ComponentFlags
        {
            None = 0
        }

        /// <summary>
        /// Fire-and-forget: returns at once when control, designedWindowName or the component type is
        /// empty. Exceptions from the lookup and registration are caught, because one escaping an
        /// async void method would go to the dispatcher.
        /// </summary>
        private async void Template_PropertyChanged_SaveBindingAsync(WindowDesignerManager.CreatedDesignerControl control)
        {
            if (control == null || string.IsNullOrEmpty(designedWindowName) || string.IsNullOrEmpty(control.ComponentType)) return;
            // This runs once the guard passes, even if the lookup below later finds no module or
            // template.
            UpdateTemplaterMember();

            try
            {
                // The match is ordinal and so case-sensitive; with duplicate names the first entry
                // wins, and a null metadata list gives null.
                var controlInfo = WindowDesignerManager.Instance.GetAllComponentsMetadata()?.FirstOrDefault(item => string.Equals(item.名称, control.ComponentType, StringComparison.Ordinal));
                var moduleName = controlInfo?.模块名;
                if (string.IsNullOrWhiteSpace(moduleName)) return;

                // Task.Run keeps the registry query off the UI thread; the await resumes on the
                // captured context, so the registration below runs back on the dispatcher thread.
                var resources = await Task.Run(() => DesignerServices.ComponentRegistry.GetInstance().GetComponentResources(moduleName, control.ComponentType));
                // Only the first resource of the template kind is used; any further ones are
                // ignored.
                var templateInfo = resources?.FirstOrDefault(res => res.ResourceKind == DesignerServices.ComponentRegistry.TemplateKind);
                if (templateInfo != null)
                {
                    ComponentRegistry.RegisterTemplateBinding(designedWindowName, control.Name, control.ComponentType, templateInfo);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers a template binding for the designed window as a whole rather than for one
        /// placed control, and returns at once when designedWindowName is empty.
        /// </summary>
        private async void RegisterCurrentWindowTemplateBindingAsync()
        {
            if (string.IsNullOrEmpty(designedWindowName)) return;
            UpdateTemplaterMember();

            // The selected element's local name is preferred; when nothing is selected, or its
            // name is empty, the root element of the loaded window supplies the type.
            var componentType = selectedElement?.Name.LocalName;
            if (string.IsNullOrEmpty(componentType))
            {
                var loadedWindow = WindowDesignerManager.Instance.GetLoadedWindow(designedWindowName);
                componentType = loadedWindow?.RootElement?.Name.LocalName;
            }

            // Neither a selection nor a loaded root gave a type name, so there is nothing to look
            // up.
            if (string.IsNullOrEmpty(componentType))
            {
                return;
            }

            // Failures here are swallowed for the same reason as in the method above, since this
            // is also async void.
            try
            {
                var controlInfo = WindowDesignerManager.Instance.GetAllComponentsMetadata()?.FirstOrDefault(item => string.Equals(item.名称, componentType, StringComparison.Ordinal));
                var moduleName = controlInfo?.模块名;
                if (string.IsNullOrWhiteSpace(moduleName)) return;

                var resources = await Task.Run(() => DesignerServices.ComponentRegistry.GetInstance().GetComponentResources(moduleName, componentType));
                var templateInfo = resources?.FirstOrDefault(res => res.ResourceKind == DesignerServices.ComponentRegistry.TemplateKind);
                if (templateInfo != null)
                {
                    // The window itself is registered under designedWindowName as both window and member
                    // name.
                    ComponentRegistry.RegisterTemplateBinding(designedWindowName, designedWindowName, componentType, templateInfo);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
