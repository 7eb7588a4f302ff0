/*
 * Runs two FolderSync instances over a linked main and Relay and checks that shared-folder files
 * reach the other PC. It covers files present at link time, files written later, a folder deleted
 * before the link reconnects, and a file list too large for one frame. Each test disposes the
 * syncs before the linked pair.
 */
using Many.Core;

namespace Many.Tests;

public class FolderSyncTests
{
    /// <summary>
    /// A linked main and Relay, each with a FolderSync over its PeerManager, started after it as App
    /// starts them; `beforeStart` sees each PC first.
    /// </summary>
    private static (LinkTests.Pair pair, FolderSync main, FolderSync relay) Synced(Action<PeerManager, Settings> beforeStart)
    {
        // Keyed by role so both syncs can be started once both PCs exist.
        var syncs = new Dictionary<Role, FolderSync>();
        var pair = LinkTests.Linked((pm, s) =>
        {
            beforeStart(pm, s);
            syncs[s.Role] = new FolderSync(s, pm);
        });
        // Started only after Linked returns, the main's sync first.
        syncs[Role.MainPc].Start();
        syncs[Role.Relay].Start();
        return (pair, syncs[Role.MainPc], syncs[Role.Relay]);
    }

    private static void Notes(PeerManager _, Settings s)
    {
        // Written before the syncs start, so this covers files already there when linked.
        if (s.Role == Role.MainPc) File.WriteAllText(Path.Combine(s.SharedFolder, "notes.txt"), "from the main");
    }

    [Fact]
    public void FilesReachTheOtherPcWhenLinkedAndWhenWrittenLater()
    {
        var (pair, mainSync, relaySync) = Synced(Notes);
        using var _ = pair;
        var (ms, rs) = (pair.MainSettings, pair.RelaySettings);
        var arrived = Path.Combine(rs.SharedFolder, "notes.txt");
        Rig.Until(() => File.Exists(arrived));
        Assert.Equal("from the main", File.ReadAllText(arrived));

        // 3 MiB plus 123 bytes of random data, sent from the Relay to the main, the opposite way
        // to notes.txt, then compared byte for byte.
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

    [Fact]
    public void AFolderRemovedBeforeALinkComesUpStillOffersAndGetsTheFiles()
    {
        var (pair, mainSync, relaySync) = Synced(Notes);
        using var _ = pair;
        var arrived = Path.Combine(pair.RelaySettings.SharedFolder, "notes.txt");
        Rig.Until(() => File.Exists(arrived));

        // The Relay's folder is removed; the link drops and comes up again with it gone.
        Directory.Delete(pair.RelaySettings.SharedFolder, recursive: true);
        // Closing the link makes it come up again with the folder gone.
        pair.Relay.LinkTo(pair.MainSettings.DeviceId)!.Close("test");
        // arrived no longer exists after the delete, so this waits for a fresh copy.
        Rig.Until(() => File.Exists(arrived));

        relaySync.Dispose();
        mainSync.Dispose();
    }

    [Fact]
    public void AListLargerThanOneFrameReachesTheOtherPcOverOneLink()
    {
        const int count = 5000;   // with these names, about 1.2 MB of offer
        var relayLinks = new List<SecureLink>();
        var (pair, mainSync, relaySync) = Synced((pm, s) =>
        {
            // The lock guards the list, which LinkUp may fill on another thread while the test
            // reads it.
            if (s.Role == Role.Relay) pm.LinkUp += l => { lock (relayLinks) relayLinks.Add(l); };
            else for (var i = 0; i < count; i++) File.WriteAllText(Path.Combine(s.SharedFolder, new string('n', 200) + i), "");
        });
        using var _ = pair;
        Rig.Until(() => Directory.GetFiles(pair.RelaySettings.SharedFolder).Length == count, 30_000);
        // Exactly one link ever came up and it is still open, so the large offer did not force a
        // reconnect.
        lock (relayLinks) Assert.False(Assert.Single(relayLinks).Closed);

        relaySync.Dispose();
        mainSync.Dispose();
    }
}
