using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hosttest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void ProbeOnFolderWithoutDllsExits2AndWritesCatalog()
        {
            string plugin = TempDir();
            string output = Path.Combine(plugin, "out", "catalog.fb");
            var main = typeof(HostCatalog).Assembly.EntryPoint;
            int rc = (int)main.Invoke(null, new object[] { new[] { "--plugin-path", plugin, "--fb-output", output } });

            Assert.Equal(2, rc);
            byte[] fb = File.ReadAllBytes(output);
            Assert.Equal(10, FB.GetCount(fb));
            Assert.Equal(1, FB.GetInt(fb, 0));
            Assert.Equal(IntPtr.Size, FB.GetInt(fb, 1));
            Assert.Equal(0, FB.GetCount(FB.GetBytes(fb, 9)));
        }

        [Fact]
        public async Task PipeModeAnswersHandshakeCatalogAndComponentEvents()
        {
            string plugin = TempDir();
            string module = Path.Combine(plugin, "BEModG", "ModA");
            Directory.CreateDirectory(Path.Combine(module, "base"));
            File.WriteAllText(Path.Combine(module, "Button.h"),
                "class Button : public Base<int, char> {\npublic:\n  void 事件_单击(int x);\n  void 通用事件_获得焦点();\n};");
            File.WriteAllText(Path.Combine(module, "base", "Base.h"),
                "struct Base { void 事件_单击(); void 事件_被双击() { } };");

            string pipeName = "hosttest" + Guid.NewGuid().ToString("N");
            using (var server = new HostServer(pipeName, plugin, 0, null))
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                Task<int> run = Task.Run(() => server.Run());
                await pipe.ConnectAsync(10000);

                byte[] hello = Request(pipe, 1, HostFb.Pack());
                Assert.Equal(IntPtr.Size, FB.GetInt(hello, 1));
                Assert.Equal("BEWin32.host", FB.GetString(hello, 2));

                byte[] catalog = Request(pipe, 2, HostFb.Pack());
                Assert.Equal(10, FB.GetCount(catalog));
                Assert.Equal(1, FB.GetInt(catalog, 0));

                byte[] events = Request(pipe, 21, HostFb.Pack(HostFb.String("ModA"), HostFb.String("Button")));
                Assert.Equal(3, FB.GetCount(events));
                byte[] first = FB.GetBytes(events, 0), second = FB.GetBytes(events, 1), common = FB.GetBytes(events, 2);
                Assert.Equal("事件_单击", FB.GetString(first, 0));
                Assert.Equal("Button", FB.GetString(first, 3));
                Assert.Equal("事件_被双击", FB.GetString(second, 0));
                Assert.Equal("Base", FB.GetString(second, 3));
                Assert.Equal("通用事件_获得焦点", FB.GetString(common, 0));
                Assert.True(FB.GetBool(common, 2));

                HostFrameCodec.WriteRequest(pipe, 99, 7, HostFb.Pack());
                HostResponseFrame unknown = HostFrameCodec.ReadResponse(pipe);
                Assert.Equal(-1, unknown.Result);
                Assert.Equal(7, unknown.RequestId);

                Request(pipe, 11, HostFb.Pack());
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
                Assert.Equal(0, await run);
            }
        }

        [Fact]
        public async Task PipeModeStartsWithoutPluginPath()
        {
            string pipeName = "hosttest" + Guid.NewGuid().ToString("N");
            using (var server = new HostServer(pipeName, null, 0, null))
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                Task<int> run = Task.Run(() => server.Run());
                await pipe.ConnectAsync(10000);
                Assert.Equal(1, FB.GetInt(Request(pipe, 1, HostFb.Pack()), 0));
                Request(pipe, 11, HostFb.Pack());
                Assert.Same(run, await Task.WhenAny(run, Task.Delay(10000)));
            }
        }

        [Fact]
        public void CppStructParserLaysOutAccessBasesMethodBodiesLabelsAndQualifiers()
        {
            string plugin = TempDir();
            string sdk = Path.Combine(plugin, "BEModG", "BEWin32UI");
            Directory.CreateDirectory(sdk);
            File.WriteAllText(Path.Combine(sdk, "VSDllSDK.hpp"),
                "struct Base { int a; };\n" +
                "struct Derived : public Base { short b; };\n" +
                "struct Methods { int Get() const { return 1; } short s; char c; };\n" +
                "struct Members {\npublic:\n  static int count;\n  const short s;\n  unsigned char c;\n" +
                "private:\n  unsigned short w;\n  int i;\n  const LPCWSTR name;\n};\n");
            string previous = GlobalConfig.PluginPath;
            GlobalConfig.SetPluginPath(plugin);
            try
            {
                CppStructParser.Instance.ClearCache();

                CppStructParser.CppStructLayout derived = CppStructParser.Instance.GetLayout("Derived");
                Assert.NotNull(derived);
                Assert.Equal(4, derived.GetFieldOffset("b"));
                Assert.Equal(6, derived.TotalSize);

                CppStructParser.CppStructLayout methods = CppStructParser.Instance.GetLayout("Methods");
                Assert.Equal("s,c", string.Join(",", methods.Fields.ConvertAll(f => f.Name)));
                Assert.Equal(2, methods.FindField("s").Size);
                Assert.Equal(2, methods.GetFieldOffset("c"));
                Assert.Equal(3, methods.TotalSize);

                CppStructParser.CppStructLayout members = CppStructParser.Instance.GetLayout("Members");
                Assert.Equal("s,c,w,i,name", string.Join(",", members.Fields.ConvertAll(f => f.Name)));
                Assert.Equal("short", members.FindField("s").RawType);
                Assert.Equal(2, members.GetFieldOffset("c"));
                Assert.Equal(3, members.GetFieldOffset("w"));
                Assert.Equal(5, members.GetFieldOffset("i"));
                Assert.Equal(9, members.GetFieldOffset("name"));
                Assert.Equal("utf16", members.FindField("name").StringEncoding);
                Assert.Equal(9 + IntPtr.Size, members.TotalSize);
            }
            finally
            {
                GlobalConfig.SetPluginPath(previous);
                CppStructParser.Instance.ClearCache();
            }
        }

        private static byte[] Request(Stream pipe, int message, byte[] payload)
        {
            HostFrameCodec.WriteRequest(pipe, message, message + 100, payload);
            HostResponseFrame response = HostFrameCodec.ReadResponse(pipe);
            Assert.Equal(message + 100, response.RequestId);
            Assert.Equal(0, response.Result);
            return response.Payload;
        }
    }
}
