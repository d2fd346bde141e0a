using System;
using System.IO;
using System.Text;
using EventBindings;
using Microsoft.Samples.VisualStudio.IDE.ToolWindow;
using Stubs;
using Xunit;

namespace Tests
{
    public class PropertyPanelTests
    {
        [Fact]
        public void WSCallCarriesARequestToTheCompanionAndItsAnswerBack()
        {
            using (RpcServerStub server = new RpcServerStub())
            {
                RpcChannel.Address = server.Address;
                RpcChannel channel = new RpcChannel();

                var answer = channel.CallAsync(300, FB.PackW(6, "旧值")).Result;
                Assert.Equal(1, answer.Item1);
                Assert.Equal("旧值", Encoding.Unicode.GetString(answer.Item2));

                Assert.Equal(19000, channel.CallAsync(19000, null).Result.Item1);
                Assert.True(channel.IsConnected);
            }
        }

        [Fact]
        public void WSCallAnswersAFailureWhenNothingListens()
        {
            RpcServerStub server = new RpcServerStub();
            RpcChannel.Address = server.Address;
            server.Dispose();

            Assert.Equal(-1, new RpcChannel().CallAsync(19000, null).Result.Item1);
        }

        [Fact]
        public void BindingServiceAddsAndRemovesAnEventHandlerInTheWindowSource()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Main.cpp");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string original = "#include \"Main.h\"\r\n\r\nvoid btn2_事件_被单击(int x)\r\n{\r\n    btn1_事件_被单击(x);\r\n}\r\n";
            File.WriteAllText(path, original);

            Assert.True(BindingService.ToggleEventBinding(path, "btn1", "事件_被单击", "virtual void 事件_被单击(int x) = 0;"));
            Assert.Contains("void btn1_事件_被单击(int x)\r\n{\r\n}", File.ReadAllText(path));
            Assert.Equal(new[] { "事件_被单击" }, BindingService.GetBoundEvents(path, "btn1"));

            Assert.True(BindingService.ToggleEventBinding(path, "btn1", "事件_被单击", "virtual void 事件_被单击(int x) = 0;"));
            Assert.Equal(original, File.ReadAllText(path));
            Assert.Empty(BindingService.GetBoundEvents(path, "btn1"));
            Directory.Delete(Path.GetDirectoryName(path), true);
        }
    }
}
