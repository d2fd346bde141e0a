using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ComponentRegistry;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Xunit;
using L = StringTable.StringTable;

namespace Tests
{
    public class DesignerModelTests
    {
        private static readonly string Sep = L.Lookup(99150);

        private static UiPropertyInfo Prop(int index, string name, int type, byte[] raw, int nullable = 0)
        {
            return new UiPropertyInfo { Index = index, Name = name, Type = type, DefaultValueRaw = raw, Nullable = nullable, EnumValues = "1.a|2.b", Description = "d" + index };
        }

        private static HostCatalog Catalog()
        {
            var window = new UiComponentInfo { ModuleName = "UI", GroupName = "Basic", Name = L.Lookup(109760), HasCreateFunction = true, HasSetPropertyFunction = true };
            window.Properties.Add(Prop(0, L.Lookup(133870), 0, BitConverter.GetBytes(0)));
            window.Properties.Add(Prop(1, L.Lookup(133878), 0, BitConverter.GetBytes(0)));
            window.Properties.Add(Prop(2, L.Lookup(133886), 0, BitConverter.GetBytes(640)));
            window.Properties.Add(Prop(3, L.Lookup(133894), 0, BitConverter.GetBytes(480)));
            window.Properties.Add(Prop(4, "Visible", 1, new byte[] { 1, 0, 0, 0 }));
            window.Properties.Add(Prop(5, "Opacity", 4, BitConverter.GetBytes(0.5)));
            window.Properties.Add(Prop(6, "Caption", 6, null));
            window.Properties.Add(Prop(7, "Tag", 0, BitConverter.GetBytes(7), 1));
            window.Properties.Add(Prop(8, "Font", 7, null));
            window.Properties.Add(Prop(9, "Title", 6, null, 1));
            var button = new UiComponentInfo { ModuleName = "UI2", GroupName = "Input", Name = "Button", ComponentType = 1, IconData = new byte[] { 9, 9 }, HasCreateFunction = true, HasPropertyPanelCallback = true };
            button.Properties.Add(Prop(0, "Caption", 6, null));
            var catalog = new HostCatalog { PointerSize = 4 };
            catalog.Libraries.Add(new UiLibraryInfo { FileName = "ui.dll", MetadataLoaded = true });
            catalog.Libraries.Add(new UiLibraryInfo { FileName = "ui2.dll", MetadataLoaded = true });
            catalog.Libraries[0].Components.Add(window);
            catalog.Libraries[1].Components.Add(button);
            return catalog;
        }

        // The manager fetches this catalog from the host over the pipe; here it is handed the same bytes.
        private static WindowDesignerManager Manager()
        {
            var manager = WindowDesignerManager.Instance;
            var parsed = ComponentInfoParser.ParseComponents(CatalogFbSerializer.Serialize(Catalog()));
            typeof(WindowDesignerManager).GetField("dynamicComponents", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, parsed);
            typeof(WindowDesignerManager).GetField("isInitialized", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, true);
            return manager;
        }

        private static WindowDesignerManager.WindowXmlData NewWindowWithButton(WindowDesignerManager manager, string window, out string project)
        {
            project = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var data = manager.LoadWindowData(window, project);
            // CreateChildControl needs the host's handle before it adds the element; the designer then records it.
            data.RootElement.Add(new XElement("Button", new XAttribute(L.Lookup(134806), "Button1"), new XAttribute(L.Lookup(136618), string.Join(Sep, 1, 2, 3, 4))));
            Assert.True(manager.RecordControlCreationHistory(window, "Button1", window, -1, null, null));
            return data;
        }

        [Fact]
        public void CatalogWrittenByTheHostIsReadBackWithTheSameComponentsAndProperties()
        {
            var catalog = Catalog();
            var parsed = ComponentInfoParser.ParseComponents(CatalogFbSerializer.Serialize(catalog));
            var expected = catalog.Libraries.SelectMany(l => l.Components).ToList();
            Assert.Equal(expected.Count, parsed.Count);
            for (int i = 0; i < expected.Count; i++)
            {
                Assert.Equal(expected[i].ModuleName, parsed[i].模块名);
                Assert.Equal(expected[i].GroupName, parsed[i].分组名);
                Assert.Equal(expected[i].Name, parsed[i].名称);
                Assert.Equal(expected[i].ComponentType, parsed[i].组件类型);
                Assert.Equal(expected[i].IconData ?? new byte[0], parsed[i].图标数据);
                Assert.Equal(expected[i].HasSetPropertyFunction, parsed[i].fn置属性 != IntPtr.Zero);
                Assert.Equal(expected[i].HasPropertyPanelCallback, parsed[i].fn全局属性面板 != IntPtr.Zero);
                Assert.Equal(
                    expected[i].Properties.Select(p => (p.Index, p.Name, p.Type, p.GetDefaultValueString(), p.EnumValues, p.Description, p.Nullable)),
                    parsed[i].属性列表.Select(p => (p.序号, p.名称, p.类型, p.GetDefaultValueString(), p.枚举值, p.说明, p.可空)));
            }
        }

        [Fact]
        public void WindowDocumentKeepsAMovedRenamedAndEditedControlThroughSaveAndLoad()
        {
            var manager = Manager();
            var data = NewWindowWithButton(manager, "Main", out string project);
            Assert.Equal(L.Lookup(109760), data.RootElement.Name.LocalName);
            Assert.Equal("640", manager.GetCurrentPropertyTextValue("Main", L.Lookup(133886), "Main"));

            Assert.True(manager.UpdateChildControlRect("Main", "Button1", 10, 20, 30, 40));
            Assert.True(manager.RenameControlInState("Main", "Button1", "OK"));
            Assert.True(manager.UpdateChildControlXmlProperty("Main", "OK", "Caption", "Hello 1.5"));
            Assert.True(manager.HasUnsavedChanges("Main"));
            Assert.True(manager.SaveWindowXml("Main"));
            Assert.False(manager.HasUnsavedChanges("Main"));

            manager.UnloadWindow("Main");
            Assert.NotNull(manager.LoadWindowData("Main", project));
            Assert.Equal("20", manager.GetCurrentPropertyTextValue("OK", L.Lookup(133878), "Main"));
            Assert.Equal("40", manager.GetCurrentPropertyTextValue("OK", L.Lookup(133894), "Main"));
            Assert.Equal("Hello 1.5", manager.GetCurrentPropertyTextValue("OK", "Caption", "Main"));
            Assert.Equal("", manager.GetCurrentPropertyTextValue("Button1", "Caption", "Main"));
            Directory.Delete(project, true);
        }

        [Fact]
        public void UndoAndRedoOfAMoveAndOfAPropertyRestoreTheDocumentAndMarkItDirty()
        {
            var manager = Manager();
            var data = NewWindowWithButton(manager, "Undo", out string project);
            Func<XElement> button = () => manager.GetLoadedWindow("Undo").RootElement.Element("Button");
            Assert.True(manager.UpdateChildControlRect("Undo", "Button1", 5, 6, 7, 8));
            var before = manager.CaptureWindowStateSnapshot("Undo");
            manager.UpdateChildControlXmlProperty("Undo", "Button1", "Caption", "A");
            Assert.True(manager.RecordWindowSnapshotChange("Undo", "Button1", "Caption", 0, before, manager.CaptureWindowStateSnapshot("Undo")));
            Assert.True(manager.SaveWindowXml("Undo"));

            Assert.True(manager.Undo("Undo"));
            Assert.Null(button().Attribute("Caption"));
            Assert.True(manager.HasUnsavedChanges("Undo"));
            Assert.True(manager.SaveWindowXml("Undo"));
            Assert.True(manager.Undo("Undo"));
            Assert.Equal(string.Join(Sep, 1, 2, 3, 4), button().Attribute(L.Lookup(136618)).Value);
            Assert.True(manager.HasUnsavedChanges("Undo"));

            Assert.True(manager.SaveWindowXml("Undo"));
            Assert.True(manager.Redo("Undo"));
            Assert.Equal(string.Join(Sep, 5, 6, 7, 8), button().Attribute(L.Lookup(136618)).Value);
            Assert.True(manager.HasUnsavedChanges("Undo"));
            Assert.True(manager.SaveWindowXml("Undo"));
            Assert.True(manager.Redo("Undo"));
            Assert.Equal("A", button().Attribute("Caption").Value);
            Assert.True(manager.HasUnsavedChanges("Undo"));
            Directory.Delete(project, true);
        }

        [Fact]
        public void WindowParametersArePackedInTheLayoutTheHostWrites()
        {
            Manager();
            var window = Catalog().Libraries[0].Components[0];
            var element = new XElement(L.Lookup(109760), new XAttribute(L.Lookup(136618), string.Join(Sep, 0, 0, 640, 480)));
            Assert.Equal(HostWindowParameterBuilder.Build(window, "Main"), WindowParameterBuilder.BuildWindowCreationParameters(element, null, "Main"));

            element.SetAttributeValue("Title", "Hi");
            byte[] title = FB.GetBytes(WindowParameterBuilder.BuildWindowCreationParameters(element, null, "Main"), 9);
            Assert.Equal(System.Text.Encoding.Unicode.GetBytes("Hi"), FB.GetBytes(title, 0));
            Assert.True(FB.GetBool(title, 1));
        }
    }
}
