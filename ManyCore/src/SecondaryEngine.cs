using System.Runtime.CompilerServices;

namespace Many.Core;

/// <summary>
/// The machine that receives control.
/// </summary>
public sealed class SecondaryEngine : IDisposable
{
    public readonly Settings Settings;
    public readonly PeerManager Peers;
    public event Action StateChanged = null!;
    private readonly Injector _inj = new();
    private readonly CursorShow _cursor = new(Settings.Dir);
    private Timer? _timer;
    private volatile bool _controlled;
    private string? _pairingId;
    // Per link, so every linked main gets a change.
    private readonly ConditionalWeakTable<SecureLink, List<RectI>> _lastSent = new();
    public bool Controlled => _controlled;

    public SecondaryEngine(Settings s)
    {
        Settings = s;
        Peers = new PeerManager(s, CodeFor)
        {
            ShouldDial = p => p.Id == _pairingId || s.PairedHosts.Any(h => h.PeerId == p.Id),
        };
        Peers.LinkUp += l =>
        {
            // Attach the handler before sending, so replies to these first messages are not
            // missed.
            l.Message += OnMessage;
            // Forced, so a new link gets the layout even if it has not changed since the last
            // send.
            SendScreens(l, force: true);
            l.Send([(byte)Msg.Config, Settings.InputSharing ? (byte)1 : (byte)0]);
            // Stores the host's current name and address, and ends the pending pairing once that
            // main has connected.
            Remember(l);
            StateChanged?.Invoke();
        };
        Peers.LinkDown += _ =>
        {
            // The main gone away leaves this machine exactly as it found it: its own.
            if (_controlled) SetControlled(false);
            StateChanged?.Invoke();
        };
        Peers.Changed += () => StateChanged?.Invoke();
        _inj.Problem += p =>
        {
            foreach (var l in Peers.Links) l.Send(MessageCodec.Text(Msg.Status, p));
        };
    }

    /// <summary>
    /// Null for a main that is not a paired host.
    /// </summary>
    private string? CodeFor(Hello main) => Settings.PairedHosts.FirstOrDefault(h => h.PeerId == main.id)?.Code;

    private void Remember(SecureLink l)
    {
        var h = Settings.PairedHosts.FirstOrDefault(x => x.PeerId == l.Peer.id);
        if (h == null) return;
        h.Name = l.Peer.name;
        h.LastAddress = l.Remote.Address.ToString();
        if (_pairingId == h.PeerId) _pairingId = null;
        Settings.Save();
    }

    public void Start()
    {
        Peers.Start();
        // Every 2 s, first after 2 s: resend the layout only when it changed, and refresh the
        // cursor.
        _timer = new Timer(_ =>
        {
            foreach (var l in Peers.Links) SendScreens(l, false);
            _cursor.Update(_controlled);
        }, null, 2000, 2000);
    }

    /// <summary>Pair with a main by its CODE.</summary>
    public void Pair(string mainId, string name, string code)
    {
        // Remove first so pairing again replaces the stored code instead of adding a duplicate.
        Settings.PairedHosts.RemoveAll(h => h.PeerId == mainId);
        Settings.PairedHosts.Add(new() { PeerId = mainId, Name = name, Code = code.Trim() });
        Settings.Save();
        // Set before Retry so ShouldDial accepts this peer.
        _pairingId = mainId;
        Peers.Retry(mainId);
    }

    public void Unpair(string mainId)
    {
        Settings.PairedHosts.RemoveAll(h => h.PeerId == mainId);
        Settings.Save();
        Peers.LinkTo(mainId)?.Close("unpaired");
        StateChanged?.Invoke();
    }

    private void SendScreens(SecureLink l, bool force)
    {
        var mons = Native.Monitors().Select(m => m.Bounds).ToList();
        if (!force && _lastSent.TryGetValue(l, out var last) && mons.SequenceEqual(last)) return;
        _lastSent.AddOrUpdate(l, mons);
        l.Send(MessageCodec.Screens(mons));
    }

    public void SetInputSharing(bool on)
    {
        Settings.InputSharing = on;
        Settings.Save();
        // Releases held input and the keep-awake before peers are told sharing is off.
        if (!on && _controlled) SetControlled(false);
        foreach (var l in Peers.Links) l.Send([(byte)Msg.Config, on ? (byte)1 : (byte)0]);
        Log.Info(on ? Resources.StringTable.GetString243() : Resources.StringTable.GetString242());
        StateChanged?.Invoke();
    }

    private void OnMessage(SecureLink l, byte[] m)
    {
        // Only input records are dropped while sharing is off; Leave and ReleaseAll still run, so
        // held keys can always be let go.
        if (!Settings.InputSharing && (Msg)m[0] is Msg.Enter or Msg.MoveAbs or Msg.Button
                                                  or Msg.Wheel or Msg.Key) return;
        switch ((Msg)m[0])
        {
            case Msg.Enter:
                var (x, y) = MessageCodec.ReadXy(m);
                // Take control before moving, so the keep-awake and cursor state are set when
                // input starts.
                SetControlled(true);
                _inj.MoveTo(x, y);
                StateChanged?.Invoke();
                break;
            case Msg.MoveAbs:
                var (mx, my) = MessageCodec.ReadXy(m);
                _inj.MoveTo(mx, my);
                break;
            case Msg.Button:
                _inj.Button(m[1], m[2] != 0);
                break;
            case Msg.Wheel:
                _inj.Wheel(MessageCodec.ReadShort(m), m[3] != 0);
                break;
            case Msg.Key:
                var vk = MessageCodec.ReadU16(m, 1);
                bool up = (m[5] & 2) != 0;
                _inj.Key(vk, MessageCodec.ReadU16(m, 3), (m[5] & 1) != 0, up);
                if (vk == 0x90 && up)
                {
                    _cursor.Update(_controlled);
                }
                break;
            case Msg.Leave:
            case Msg.ReleaseAll:
                // Both release held buttons and keys; only Leave also gives up control.
                _inj.ReleaseAll();
                if (m[0] == (byte)Msg.Leave)
                {
                    SetControlled(false);
                    StateChanged?.Invoke();
                }
                break;
        }
    }

    /// <summary>
    /// Losing control always releases held input, so no key or button stays down on this machine.
    /// </summary>
    private void SetControlled(bool on)
    {
        _controlled = on;
        if (!on) _inj.ReleaseAll();
        // A machine in use is not idle.
        KeepAwake(on);
        _cursor.Update(on);
    }

    /// <summary>
    /// Keeps the system and the display awake while this machine is being driven, and lets them
    /// sleep again once it is released.
    /// </summary>
    private static void KeepAwake(bool on) => Native.SetThreadExecutionState(
        0x80000000 | (on ? 0x3u /* SYSTEM_REQUIRED | DISPLAY_REQUIRED */ : 0));

    /// <summary>
    /// Stop the timer first so no tick runs against the disposed cursor, and release input before
    /// links close.
    /// </summary>
    public void Dispose() { _timer?.Dispose(); _inj.ReleaseAll(); _cursor.Dispose(); Peers.Dispose(); }
}
