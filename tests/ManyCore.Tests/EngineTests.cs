/*
 * Runs MainEngine and SecondaryEngine against monitors, hooks, cursor and injection simulated by
 * Stub, with the other PC played by a PeerDouble dialling in over a SecureLink. Main tests feed
 * hook events and check what the hook returns and which records reach the Relay; secondary tests
 * send records and check what gets injected. Each rig sets up monitors and pairing before Start
 * and disposes the peer before the engine.
 */
using Many.Core;

namespace Many.Tests;

/// <summary>A MainEngine created and started as App.StartEngine does, with a Relay played by a SecureLink.</summary>
public sealed class MainRig : IDisposable
{
    /// <summary>
    /// These equal Native's WM_MOUSEMOVE, WM_LBUTTONDOWN and LLKHF_UP.
    /// </summary>
    public const int Move = 0x0200, LeftDown = 0x0201;
    public const uint Up = 0x80;
    public readonly Settings Settings = Rig.Pc(Role.MainPc, Rig.FreePort());
    public readonly Settings RelaySettings = Rig.Pc(Role.Relay, 0);
    public readonly MainEngine Engine;
    public readonly PeerDouble Relay;

    public MainRig()
    {
        // The single 1920x1080 screen is set before Start, so the engine lays out against it.
        Stub.Monitors(new RectI(0, 0, 1920, 1080));
        var license = new Licensing(Rig.TempDir());
        Engine = new MainEngine(Settings);
        Engine.CanControl = id => license.MayControl(Settings, id);
        Engine.Start();
        // Dials the main's port with the main's own pair code, so no separate pairing step is
        // needed.
        Relay = PeerDouble.Dial(Settings.Port, RelaySettings, Settings.PairCode);
        // The Relay reports one 1280x1024 screen and a Config of 1, which allows input. The rig
        // waits until the main has stored that screen in the placement.
        Relay.Link.Send(MessageCodec.Screens([new RectI(0, 0, 1280, 1024)]));
        Relay.Link.Send([(byte)Msg.Config, 1]);
        Rig.Until(() => Settings.Placements.FirstOrDefault()?.Monitors.Count == 1);
    }

    /// <summary>Pushes the pointer past the right edge, onto the Relay placed to the right.</summary>
    public bool Cross() => Stub.mouse(Move, 1919, 500) != 0;

    public void Dispose() { Relay.Dispose(); Engine.Dispose(); }
}

public class MainEngineTests
{
    [Fact]
    public void PointerCrossesToTheRelayCarriesInputAndComesBack()
    {
        using var rig = new MainRig();
        // The Relay is placed at the main screen's right edge, an offset of its 1920-pixel width.
        Assert.Equal(1920, rig.Settings.Placements[0].OffsetX);
        // x 1919 is the last column of the 1920-wide screen, and a nonzero hook result means the
        // move was kept from this PC.
        Assert.True(rig.Cross());
        Assert.Equal((0, 500), MessageCodec.ReadXy(rig.Relay.Next(Msg.Enter)));
        // While remote the real cursor stays parked at the primary's centre; moves are deltas from it.
        Assert.Equal((960, 540), Stub.Cursor());
        // From the parked (960, 540) this is a delta of (10, 5), taking the remote pointer from
        // (0, 500) to (10, 505).
        Stub.mouse(MainRig.Move, 970, 545);
        Assert.Equal((10, 505), MessageCodec.ReadXy(rig.Relay.Next(Msg.MoveAbs)));
        Stub.mouse(MainRig.LeftDown, 960, 540);
        // The bytes are the kind, then 0 for the left button, then 1 for pressed.
        Assert.Equal(new byte[] { (byte)Msg.Button, 0, 1 }, rig.Relay.Next(Msg.Button));
        Assert.Equal(1, Stub.key(0x41, 0x1E, 0));
        Assert.Equal(0x41, MessageCodec.ReadU16(rig.Relay.Next(Msg.Key), 1));
        // A delta of -20 takes the remote x from 10 to -10, past its left edge. Control returns
        // and the cursor lands on the main's last column at the remote y of 505.
        Stub.mouse(MainRig.Move, 940, 540);
        rig.Relay.Next(Msg.Leave);
        Assert.Null(rig.Engine.ActivePeer);
        Assert.Equal((1919, 505), Stub.Cursor());
    }

    [Fact]
    public void CtrlAltHomeBringsThePointerBack()
    {
        using var rig = new MainRig();
        Assert.True(rig.Cross());
        rig.Relay.Next(Msg.Enter);
        Stub.key(0xA2, 0x1D, 0);
        Stub.key(0xA4, 0x38, 0);
        // Flags 1 is LLKHF_EXT. With Ctrl and Alt held, this Home press is consumed and ends
        // control.
        Assert.Equal(1, Stub.key(0x24, 0x47, 1));
        rig.Relay.Next(Msg.Leave, Msg.Key);
        Assert.Null(rig.Engine.ActivePeer);
        // Home's own key-up was consumed with its down, so it does not reach this PC either.
        Assert.Equal(1, Stub.key(0x24, 0x47, 1 | MainRig.Up));
    }

    [Fact]
    public void ScrollLockKeepsThePointerOnTheRemoteScreen()
    {
        using var rig = new MainRig();
        Assert.True(rig.Cross());
        rig.Relay.Next(Msg.Enter);
        Stub.key(0x91, 0x46, 0);
        Assert.True(rig.Engine.Locked);
        // The -500 delta would put the remote x at -500, but with the lock on it is held at 0, so
        // control stays with the Relay.
        Stub.mouse(MainRig.Move, 460, 540);
        Assert.Equal((0, 500), MessageCodec.ReadXy(rig.Relay.Next(Msg.MoveAbs, Msg.Key)));
        Assert.Equal(rig.RelaySettings.DeviceId, rig.Engine.ActivePeer);
    }

    [Fact]
    public void AKeyHeldOverASwitchRepeatsAndGoesUpWhereItWentDown()
    {
        using var rig = new MainRig();
        // A result of 0 means the press reached this PC: Shift went down here before the pointer
        // left.
        Assert.Equal(0, Stub.key(0xA0, 0x2A, 0));
        Assert.True(rig.Cross());
        rig.Relay.Next(Msg.Enter);
        // Shift went down here: its auto-repeat and its up stay here.
        Assert.Equal(0, Stub.key(0xA0, 0x2A, 0));
        Assert.Equal(0, Stub.key(0xA0, 0x2A, MainRig.Up));
        Assert.Equal(1, Stub.key(0x41, 0x1E, 0));
        Assert.Equal(0x41, MessageCodec.ReadU16(rig.Relay.Next(Msg.Key), 1));
        // A went down on the Relay: back here, its auto-repeat and its up are kept from this PC.
        Stub.mouse(MainRig.Move, 940, 540);
        rig.Relay.Next(Msg.Leave, Msg.Key);
        Assert.Equal(1, Stub.key(0x41, 0x1E, 0));
        Assert.Equal(1, Stub.key(0x41, 0x1E, MainRig.Up));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PointerStaysWhenSharingIsOffOrTheRelayRefuses(bool relayRefuses)
    {
        using var rig = new MainRig();
        if (relayRefuses)
        {
            rig.Relay.Link.Send([(byte)Msg.Config, 0]);
            // Waits until the main has processed Config 0 before trying to cross.
            Rig.Until(() => !rig.Engine.RemoteAllows(rig.RelaySettings.DeviceId));
        }
        else rig.Engine.SetInputSharing(false);
        Assert.False(rig.Cross());
        Assert.Null(rig.Engine.ActivePeer);
        // The cursor stays where the refused move put it, not at the parked centre.
        Assert.Equal((1919, 500), Stub.Cursor());
        Assert.True(rig.Relay.Quiet());
    }
}

public class SecondaryEngineTests
{
    private sealed class SecondaryRig : IDisposable
    {
        public readonly Settings Settings = Rig.Pc(Role.Relay, Rig.FreePort());
        public readonly SecondaryEngine Engine;
        public readonly PeerDouble Main;

        public SecondaryRig()
        {
            // Two 1280x1024 screens side by side, which the new link must report in this order.
            Stub.Monitors(new RectI(0, 0, 1280, 1024), new RectI(1280, 0, 2560, 1024));
            var main = Rig.Pc(Role.MainPc, 0);
            // The main is entered in PairedHosts before Start, so its dial with the matching code
            // links without pairing.
            Settings.PairedHosts.Add(new() { PeerId = main.DeviceId, Name = "Main", Code = main.PairCode });
            Engine = new SecondaryEngine(Settings);
            Engine.Start();
            Main = PeerDouble.Dial(Settings.Port, main, main.PairCode);
        }

        public void Dispose() { Main.Dispose(); Engine.Dispose(); }
    }

    [Fact]
    public void NewLinkGetsScreensThenConfig()
    {
        using var rig = new SecondaryRig();
        Assert.Equal([new RectI(0, 0, 1280, 1024), new RectI(1280, 0, 2560, 1024)], MessageCodec.ReadScreens(rig.Main.Next(Msg.Screens)));
        Assert.Equal(new byte[] { (byte)Msg.Config, 1 }, rig.Main.Next(Msg.Config));
    }

    [Fact]
    public void EveryLinkedMainGetsAChangedLayout()
    {
        using var rig = new SecondaryRig();
        var other = Rig.Pc(Role.MainPc, 0);
        // A second paired main dials in, and each main first drains the Screens it got when
        // linked.
        rig.Settings.PairedHosts.Add(new() { PeerId = other.DeviceId, Name = "Other", Code = other.PairCode });
        using var second = PeerDouble.Dial(rig.Settings.Port, other, other.PairCode);
        foreach (var main in new[] { rig.Main, second }) main.Next(Msg.Screens);
        // Changing the monitors must send the new single-screen layout to both linked mains.
        Stub.Monitors(new RectI(0, 0, 1920, 1080));
        foreach (var main in new[] { rig.Main, second })
            Assert.Equal([new RectI(0, 0, 1920, 1080)], MessageCodec.ReadScreens(main.Next(Msg.Screens, Msg.Config)));
    }

    [Fact]
    public void MainsInputIsInjectedAndLeaveReleasesWhatIsHeld()
    {
        using var rig = new SecondaryRig();
        var link = rig.Main.Link;
        link.Send(MessageCodec.PositionMessage(Msg.Enter, 100, 200));
        Rig.Until(() => Stub.Cursor() == (100, 200));
        Assert.True(rig.Engine.Controlled);
        link.Send(MessageCodec.PositionMessage(Msg.MoveAbs, 2000, 700));
        link.Send(MessageCodec.Button(3, true));
        link.Send(MessageCodec.Wheel(-120, false));
        link.Send(MessageCodec.Key(0x41, 0x1E, false, false));
        link.Send(MessageCodec.Simple(Msg.Leave));
        Rig.Until(() => !rig.Engine.Controlled);
        Assert.Equal((2000, 700), Stub.Cursor());
        // C001 is ABSOLUTE|VIRTUALDESK|MOVE, once for Enter and once for MoveAbs. 80 with data 1
        // is XDOWN for button 3, 800 with -120 is the wheel, then A goes down. Leave then releases
        // what is held: A up (flag 2, KEYEVENTF_KEYUP) and XUP (100) with data 1.
        var kinds = Stub.Injected().Select(i => i.type == Native.INPUT_KEYBOARD
            ? $"key {i.u.ki.wVk:X} {i.u.ki.dwFlags}" : $"mouse {i.u.mi.dwFlags:X} {(int)i.u.mi.mouseData}").ToList();
        Assert.Equal(["mouse C001 0", "mouse C001 0", "mouse 80 1", "mouse 800 -120", "key 41 0", "key 41 2", "mouse 100 1"], kinds);
    }

    [Fact]
    public void InputIsDroppedWhileSharingIsOffButHeldKeysStillGoUp()
    {
        using var rig = new SecondaryRig();
        var link = rig.Main.Link;
        link.Send(MessageCodec.Key(0x42, 0x30, false, false));
        Rig.Until(() => Stub.Injected().Count == 1);
        // With sharing off, the Enter and the A press below are dropped, but ReleaseAll still
        // releases B.
        rig.Engine.SetInputSharing(false);
        link.Send(MessageCodec.PositionMessage(Msg.Enter, 100, 200));
        link.Send(MessageCodec.Key(0x41, 0x1E, false, false));
        // ReleaseAll still runs; records are handled in order, so the two above were handled first.
        link.Send(MessageCodec.Simple(Msg.ReleaseAll));
        Rig.Until(() => Stub.Injected().Count == 2);
        // Only B's down and the up that ReleaseAll sent for it were injected.
        Assert.Equal([(0x42, 0u), (0x42, Native.KEYEVENTF_KEYUP)], Stub.Injected().Select(i => ((int)i.u.ki.wVk, i.u.ki.dwFlags)));
        Assert.False(rig.Engine.Controlled);
    }
}
