using Xunit;
namespace Tests { public class SmokeTests { [Fact] public void Lookup() { Assert.Equal("s5", StringTable.StringTable.Lookup(5)); } } }
