/*
 * Tests SecureLink handshakes and record codecs over loopback TCP, and tests PeerManager dialling
 * and the HTTP download it serves on its peer port. Handshake connects a listener and a dialler
 * and runs both handshakes together. It returns both results and links, plus the dialler's raw
 * client for probing the stream. Linked starts a main and a Relay PeerManager on free ports and
 * then aims the Relay at the main. Rig.Until polls for conditions that settle on background
 * threads.
 */
using System.Net;
using System.Net.Sockets;
using Many.Core;

namespace Many.Tests;

public class LinkTests
{
    /// <summary>Both ends of one loopback TCP connection, hand-shaking at once.</summary>
    private static async Task<(HandshakeResult main, HandshakeResult relay, SecureLink mainLink, SecureLink relayLink, TcpClient dial)> Handshake(
        Settings main, Settings relay, string? mainCode, string? relayCode)
    {
        // Port 0 lets the system pick a free port, and the listener stops after its one accept.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var dial = new TcpClient();
        dial.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var mainLink = new SecureLink(listener.AcceptTcpClient(), outgoing: false);
        listener.Stop();
        var relayLink = new SecureLink(dial, outgoing: true);
        // Handshake is synchronous, so the accepting end runs on a pool task while the dialling
        // end runs here, and both can exchange at once.
        var m = Task.Run(() => mainLink.Handshake(main, _ => mainCode, out _));
        var r = relayLink.Handshake(relay, _ => relayCode, out _);
        return (await m, r, mainLink, relayLink, dial);
    }

    [Fact]
    public async Task SameCodePairsAndCarriesRecords()
    {
        var (m, r, mainLink, relayLink, _) = await Handshake(Rig.Pc(Role.MainPc, 0), Rig.Pc(Role.Relay, 0), "482913", "482913");
        Assert.Equal((HandshakeResult.Ok, HandshakeResult.Ok), (m, r));
        var got = new TaskCompletionSource<byte[]>();
        relayLink.Message += (_, msg) => got.TrySetResult(msg);
        mainLink.Start();
        relayLink.Start();
        // An Enter record at (12, 34) must come back intact. The five-second wait keeps a lost
        // record from hanging the test.
        mainLink.Send(MessageCodec.PositionMessage(Msg.Enter, 12, 34));
        Assert.Equal((12, 34), MessageCodec.ReadXy(await got.Task.WaitAsync(TimeSpan.FromSeconds(5))));
        // After the handshake, Peer holds the name the other side gave, which Rig gives as "Relay
        // PC" for a Relay.
        Assert.Equal("Relay PC", mainLink.Peer!.name);
        mainLink.Dispose();
        relayLink.Dispose();
    }

    [Theory]
    [InlineData(Role.Relay, "111111", HandshakeResult.WrongCode)]
    [InlineData(Role.Relay, null, HandshakeResult.NeedPairing)]
    [InlineData(Role.MainPc, "482913", HandshakeResult.SameRole)]
    public async Task RefusedPairingsSayWhyOnBothSides(Role otherRole, string? otherCode, HandshakeResult expected)
    {
        // The cases are a wrong code, a dialler with no code, and two main PCs. Both ends must
        // report the same refusal.
        var (m, r, mainLink, relayLink, dial) = await Handshake(Rig.Pc(Role.MainPc, 0), Rig.Pc(otherRole, 0), "482913", otherCode);
        Assert.Equal((expected, expected), (m, r));
        mainLink.Dispose();
        // A dialler that proved no code gets no proof from the PC it dialled, only the end of the stream.
        if (otherCode == null) Assert.Equal(0, dial.GetStream().Read(new byte[64]));
        relayLink.Dispose();
    }

    /// <summary>
    /// A main's and a Relay's PeerManager on one machine. Both listen on their own port; the Relay
    /// knows the main's address and code, and dials it at its own Settings.Port, which is set to the
    /// main's once the Relay is listening.
    /// </summary>
    public sealed record Pair(PeerManager Main, PeerManager Relay, Settings MainSettings, Settings RelaySettings) : IDisposable
    {
        public void Dispose() { Relay.Dispose(); Main.Dispose(); }
    }

    /// <summary>
    /// beforeStart runs for each side before either starts, so handlers such as LinkUp see the
    /// first link. The Relay answers the main's code request by finding the pairing whose PeerId
    /// matches the host.
    /// </summary>
    public static Pair Linked(
        Action<PeerManager, Settings>? beforeStart = null)
    {
        var ms = Rig.Pc(Role.MainPc, Rig.FreePort());
        var rs = Rig.Pc(Role.Relay, Rig.FreePort());
        var main = new PeerManager(ms, _ => ms.PairCode);
        var relay = new PeerManager(rs, h => rs.PairedHosts.FirstOrDefault(p => p.PeerId == h.id)?.Code!);
        var host = new PairedHost { PeerId = ms.DeviceId, Name = "Main", Code = ms.PairCode };
        rs.PairedHosts.Add(host);
        beforeStart?.Invoke(main, ms);
        beforeStart?.Invoke(relay, rs);
        main.Start();
        relay.Start();
        // The Relay is already listening on its own port, so this change only alters where it
        // dials.
        rs.Port = ms.Port;
        // A loopback address gives the Relay somewhere to dial its paired main.
        host.LastAddress = "127.0.0.1";
        return new Pair(main, relay, ms, rs);
    }

    [Fact]
    public void RelayDialsItsMainAndBothSeeTheLinkUp()
    {
        var up = new List<(string side, string id, string name)>();
        using var pair = Linked((pm, s) => pm.LinkUp += l => { lock (up) up.Add((s.DeviceName, l.Peer!.id, l.Peer.name)); });
        // Discovery may have both PCs dial at once; each side then raises LinkUp for its links.
        Rig.Until(() =>
        {
            // Both directions are needed: each side must have seen the other's id and name.
            lock (up) return up.Contains(("MainPc PC", pair.RelaySettings.DeviceId, "Relay PC")) && up.Contains(("Relay PC", pair.MainSettings.DeviceId, "MainPc PC"));
        });
    }

    [Fact]
    public void ScreensRoundTripAndAShortRecordYieldsFewer()
    {
        List<RectI> screens = [new(0, 0, 1920, 1080), new(-1280, 100, 0, 1124)];
        var record = MessageCodec.Screens(screens);
        Assert.True(MessageCodec.ReadScreens(record).SequenceEqual(screens));
        // Dropping the last byte cuts off the second screen's entry, so only the first is read
        // back.
        Assert.Equal(screens.Take(1), MessageCodec.ReadScreens(record.AsSpan(0, record.Length - 1)));
    }

    [Fact]
    public async Task BrowserGetsTheInstallerAndAPeerStillPairsOnThePort()
    {
        var s = Rig.Pc(Role.MainPc, Rig.FreePort());
        using var main = new PeerManager(s, _ => s.PairCode);
        main.Start();
        using var http = new HttpClient();
        var response = await http.GetAsync($"http://127.0.0.1:{s.Port}/");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The root URL serves the bytes of the running executable itself.
        Assert.Equal(File.ReadAllBytes(Environment.ProcessPath!), await response.Content.ReadAsByteArrayAsync());
        var rs = Rig.Pc(Role.Relay, 0);
        // After the HTTP request, a peer must still be able to pair on the same port, which shows
        // as the main gaining a link to it.
        using var relay = PeerDouble.Dial(s.Port, rs, s.PairCode);
        Rig.Until(() => main.LinkTo(rs.DeviceId) != null);
    }
}
