using System;
using System.IO;
using ProjectPaths;
using Xunit;

namespace Tests
{
    public class ProjectDataTests
    {
        [Fact]
        public void CustomDataStoreEntriesSurviveAReloadFromDisk()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string kept = CustomDataStore.BuildId("Main", "Button1", "Image");
            string gone = CustomDataStore.BuildId("Main", "Button2", "Image");
            string renamed = CustomDataStore.BuildId("Main", "Button3", "Image");
            using (CustomDataStore.StoreLease lease = CustomDataStore.OpenLease(root))
            {
                lease.Write(kept, new byte[] { 1, 2, 3 });
                lease.Write(gone, new byte[] { 4 });
                lease.Commit();
            }
            Assert.True(CustomDataStore.RenameEntry(root, kept, renamed));
            using (CustomDataStore.StoreLease lease = CustomDataStore.OpenLease(root))
            {
                Assert.True(lease.Remove(gone));
                lease.Commit();
            }

            CustomDataStore.ClearSnapshot();
            Assert.Equal(new byte[] { 1, 2, 3 }, CustomDataStore.Read(root, renamed));
            Assert.Empty(CustomDataStore.Read(root, kept));
            Assert.Empty(CustomDataStore.Read(root, gone));
            Directory.Delete(root, true);
        }
    }
}
