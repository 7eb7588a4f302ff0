using Many.Core;

namespace Many.Tests;

public class FolderSyncTests
{
    [Fact]
    public void FilesReachTheOtherPcWhenLinkedAndWhenWrittenLater()
    {
        FolderSync? mainSync = null, relaySync = null;
        using var pair = LinkTests.Linked((pm, s) =>
        {
            if (s.Role == Role.MainPc)
            {
                File.WriteAllText(Path.Combine(s.SharedFolder, "notes.txt"), "from the main");
                mainSync = new FolderSync(s, pm);
            }
            else relaySync = new FolderSync(s, pm);
        });
        var (ms, rs) = (pair.MainSettings, pair.RelaySettings);
        mainSync!.Start();
        relaySync!.Start();
        var arrived = Path.Combine(rs.SharedFolder, "notes.txt");
        Rig.Until(() => File.Exists(arrived));
        Assert.Equal("from the main", File.ReadAllText(arrived));

        var big = new byte[3 * 1024 * 1024 + 123];
        Random.Shared.NextBytes(big);
        Directory.CreateDirectory(Path.Combine(rs.SharedFolder, "video"));
        File.WriteAllBytes(Path.Combine(rs.SharedFolder, "video", "clip.bin"), big);
        var copy = Path.Combine(ms.SharedFolder, "video", "clip.bin");
        Rig.Until(() => File.Exists(copy), 20_000);
        Assert.Equal(big, File.ReadAllBytes(copy));

        relaySync.Dispose();
        mainSync.Dispose();
    }
}
