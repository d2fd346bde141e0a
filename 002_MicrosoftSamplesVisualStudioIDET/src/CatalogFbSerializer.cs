using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Samples.VisualStudio.IDE.ToolWindow
{
    /// <summary>
    /// Writes the catalog as nested FB packets in the layout ComponentInfoParser reads back: every
    /// object's fields in the declaration order of its class, each list preceded by its count.
    /// Top level [0] version, [1] pointer size, [9] libraries; library [3] include flag (metadata
    /// loaded), [19] components; component [10] property count, [11] properties.
    /// </summary>
    public static class CatalogFbSerializer
    {
        public static byte[] Serialize(HostCatalog catalog)
        {
            var libraries = new List<byte[]>();
            foreach (UiLibraryInfo library in catalog.Libraries)
                libraries.Add(SerializeLibrary(library));
            return HostFb.Pack(
                HostFb.Int32(catalog.ProtocolVersion),
                HostFb.Int32(catalog.PointerSize),
                HostFb.String(catalog.PluginPath),
                HostFb.String(catalog.HeaderPath),
                HostFb.Bool(catalog.CoreCBytesAvailable),
                HostFb.Bool(catalog.SetDesignModeAvailable),
                HostFb.Int32(catalog.ComponentCount),
                HostFb.Int32(catalog.PropertyCount),
                HostFb.Int32(libraries.Count),
                HostFb.List(libraries));
        }

        private static byte[] SerializeLibrary(UiLibraryInfo library)
        {
            var components = new List<byte[]>();
            foreach (UiComponentInfo component in library.Components)
                components.Add(SerializeComponent(component));
            return HostFb.Pack(
                HostFb.String(library.FileName),
                HostFb.String(library.FullPath),
                HostFb.Bool(library.ModuleLoaded),
                HostFb.Bool(library.MetadataLoaded),
                HostFb.String(library.Error),
                HostFb.UInt32(library.SdkMajor),
                HostFb.UInt32(library.SdkMinor),
                HostFb.String(library.ModuleName),
                HostFb.String(library.GroupName),
                HostFb.String(library.Author),
                HostFb.String(library.Date),
                HostFb.Bool(library.HasUiInfo),
                HostFb.Bool(library.HasCBytesNew),
                HostFb.Bool(library.HasCBytesNew2),
                HostFb.Bool(library.HasCBytesGetPointer),
                HostFb.Bool(library.HasCBytesFree),
                HostFb.Bool(library.HasCBytesCopyFrom),
                HostFb.Bool(library.HasSetDesignMode),
                HostFb.Int32(components.Count),
                HostFb.List(components));
        }

        private static byte[] SerializeComponent(UiComponentInfo component)
        {
            var properties = new List<byte[]>();
            foreach (UiPropertyInfo property in component.Properties)
                properties.Add(HostFb.Pack(
                    HostFb.Int32(property.Index),
                    HostFb.String(property.Name),
                    HostFb.Int32(property.Type),
                    HostFb.Bytes(property.DefaultValueRaw),
                    HostFb.String(property.GetDefaultValueString()),
                    HostFb.String(property.EnumValues),
                    HostFb.String(property.Description),
                    HostFb.Int32(property.Nullable),
                    HostFb.Int32(property.Child)));
            return HostFb.Pack(
                HostFb.String(component.ModuleName),
                HostFb.String(component.GroupName),
                HostFb.String(component.Name),
                HostFb.Int32(component.ComponentType),
                HostFb.Bytes(component.IconData),
                HostFb.Int32(component.PropertyCountDeclared),
                HostFb.Bool(component.HasCreateFunction),
                HostFb.Bool(component.HasSetPropertyFunction),
                HostFb.Bool(component.HasEditorFunction),
                HostFb.Bool(component.HasPropertyPanelCallback),
                HostFb.Int32(properties.Count),
                HostFb.List(properties));
        }

        /// <summary>
        /// Reads the packet back the way the extension does and throws InvalidDataException at the
        /// first value that differs from the catalog.
        /// </summary>
        public static void ValidateRoundTrip(byte[] data, HostCatalog catalog)
        {
            Expect(FB.GetCount(data) == 10, "top-level field count");
            Expect(FB.GetInt(data, 0) == catalog.ProtocolVersion && FB.GetInt(data, 1) == catalog.PointerSize, "version");
            byte[] libraries = FB.GetBytes(data, 9);
            Expect(FB.GetCount(libraries) == catalog.Libraries.Count, "library count");
            for (int l = 0; l < catalog.Libraries.Count; l++)
            {
                UiLibraryInfo library = catalog.Libraries[l];
                byte[] packedLibrary = FB.GetBytes(libraries, l);
                Expect(FB.GetString(packedLibrary, 0) == (library.FileName ?? "") &&
                    FB.GetBool(packedLibrary, 3) == library.MetadataLoaded, "library " + library.FileName);
                byte[] components = FB.GetBytes(packedLibrary, 19);
                Expect(FB.GetCount(components) == library.Components.Count, "component count of " + library.FileName);
                for (int c = 0; c < library.Components.Count; c++)
                {
                    UiComponentInfo component = library.Components[c];
                    byte[] packed = FB.GetBytes(components, c);
                    Expect(FB.GetString(packed, 0) == (component.ModuleName ?? "") &&
                        FB.GetString(packed, 1) == (component.GroupName ?? "") &&
                        FB.GetString(packed, 2) == (component.Name ?? "") &&
                        FB.GetInt(packed, 3) == component.ComponentType &&
                        FB.GetBytes(packed, 4).Length == (component.IconData?.Length ?? 0) &&
                        FB.GetBool(packed, 6) == component.HasCreateFunction &&
                        FB.GetBool(packed, 7) == component.HasSetPropertyFunction &&
                        FB.GetBool(packed, 8) == component.HasEditorFunction &&
                        FB.GetBool(packed, 9) == component.HasPropertyPanelCallback &&
                        FB.GetInt(packed, 10) == component.Properties.Count, "component " + component.Name);
                    byte[] properties = FB.GetBytes(packed, 11);
                    Expect(FB.GetCount(properties) == component.Properties.Count, "property count of " + component.Name);
                    for (int p = 0; p < component.Properties.Count; p++)
                    {
                        UiPropertyInfo property = component.Properties[p];
                        byte[] meta = FB.GetBytes(properties, p);
                        Expect(FB.GetInt(meta, 0) == property.Index &&
                            FB.GetString(meta, 1) == (property.Name ?? "") &&
                            FB.GetInt(meta, 2) == property.Type &&
                            FB.GetBytes(meta, 3).Length == (property.DefaultValueRaw?.Length ?? 0) &&
                            FB.GetString(meta, 4) == property.GetDefaultValueString() &&
                            FB.GetString(meta, 5) == (property.EnumValues ?? "") &&
                            FB.GetString(meta, 6) == (property.Description ?? "") &&
                            FB.GetInt(meta, 7) == property.Nullable &&
                            FB.GetInt(meta, 8) == property.Child, "property " + component.Name + "." + property.Name);
                    }
                }
            }
        }

        private static void Expect(bool condition, string what)
        {
            if (!condition)
                throw new InvalidDataException("FB round-trip mismatch: " + what);
        }
    }
}
