using System.Collections.Concurrent;
using Resources;

namespace Many.Core;

/// <summary>
/// The heart of the app: hooks local input, and while a remote PC is active,
/// rewrites mouse and keyboard for it. Moving the cursor to a configured edge
/// hands control to that PC at the point where the cursor sits along the edge
/// of your own screen — so it behaves as if both screens share one desktop.
/// </summary>
public sealed class MainEngine : IDisposable
{
    readonly Capture _capture = new();
    readonly object _gate = new();
    Native.POINT _park;
    Dictionary<string, List<RectI>> _remoteMons = new();
    List<RectI> _localMons = [];

    // Fractional remainder of movement, so small moves at low sensitivity aren't lost.
    double _accX, _accY;

    readonly ConcurrentDictionary<string, bool> _remoteAllows = new();

    /// <summary>Per-PC switch: false stops routing input to that PC and pulls the cursor back if it is there.</summary>
    public void SetPcEnabled(string id, bool on)
    {
        lock (_gate)
        {
            var p = Settings.Placements.FirstOrDefault(x => x.PeerId == id);
            if (p == null || p.Enabled == on) return;
            p.Enabled = on;
        }
        if (!on && _active == id)
            lock (_gate) { GoLocal(_leftAt.X, _leftAt.Y, sendLeave: true); }
        Settings.Save();
        StateChanged?.Invoke();
    }
    string? _active;
    int _vx, _vy;                     // virtual cursor position while remote
    Native.POINT _lastLocal;
    Native.POINT _leftAt;             // where to put the cursor back when returning
    readonly HashSet<uint> _localDown = [];    // keys currently held on THIS PC
    readonly HashSet<uint> _remoteDown = [];   // keys currently held on the remote PC
    readonly HashSet<uint> _swallowUp = [];    // key-up events whose down we already consumed
    readonly HashSet<uint> _allDown = [];      // every key currently physically held
    int _localButtons;
    long _edgeSince;
    string? _edgeTarget;
    bool _locked;
    Timer? _watch;

    const uint VK_CONTROL = 0x11, VK_MENU = 0x12;
    const uint VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
    const uint VK_HOME = 0x24, VK_SCROLL = 0x91;

    public event Action? StateChanged;
    public event Action<string, string>? PeerStatus;
    public Func<string, bool> CanControl = _ => true;
    public string? ActivePeer => _active;
    public bool Locked => _locked;

    public readonly Settings Settings;
    public readonly PeerManager Peers;

    public MainEngine(Settings s)
    {
        Settings = s;
        Peers = new PeerManager(s, _ => Settings.PairCode);   // always re-read, so editing the code in Settings takes effect
        Peers.LinkUp += OnLinkUp;
        Peers.LinkDown += OnLinkDown;
        Peers.Changed += () => StateChanged?.Invoke();
        foreach (var c in s.Placements)
            _remoteMons[c.PeerId] = c.Monitors.ToList();
    }

    public void Start()
    {
        RefreshLocalMonitors();
        _capture.OnMouse = OnMouse;
        _capture.OnKey = OnKey;
        _capture.Start();
        Peers.Start();
        _watch = new Timer(_ => Watchdog(), null, 500, 500);
    }

    void RefreshLocalMonitors()
    {
        var mons = Native.Monitors();
        lock (_gate)
        {
            _localMons = mons.Select(m => m.Bounds).ToList();
            // Falls back to the first monitor when none is flagged primary.
            var prim = mons.FirstOrDefault(m => m.Primary)?.Bounds ?? _localMons[0];
            // Park point is the centre of the primary monitor. Example: 1920x1080 at (0,0) gives
            // (960,540).
            _park = new Native.POINT { X = prim.Left + prim.Width / 2, Y = prim.Top + prim.Height / 2 };
        }
    }

    /// <summary>Snapshot for the UI: this PC plus every placed PC, in their current absolute coordinates.</summary>
    public List<ScreenView> Layout()
    {
        lock (_gate)
        {
            var list = new List<ScreenView> { new(Settings.DeviceId, Settings.DeviceName, true, true, _localMons.ToList(), 0)
            };
            foreach (var p in Settings.Placements)
            {
                var link = Peers.LinkTo(p.PeerId);
                // Live geometry from Screens is preferred over the copy saved in the placement.
                var raw = _remoteMons.GetValueOrDefault(p.PeerId) ?? p.Monitors;
                // RTT is -1 when there is no link.
                list.Add(new ScreenView(p.PeerId, p.Name, false, link != null,
                    raw.Select(r => r.Offset(p.OffsetX, p.OffsetY)).ToList(), link?.RttMs ?? -1));
            }
            return list;
        }
    }

    /// <summary>Drag result: MOVES the PC as an OFFSET; its monitors follow, gaps preserved.</summary>
    public void SetPlacement(string peerId, int offX, int offY)
    {
        lock (_gate)
        {
            var p = Settings.Placements.FirstOrDefault(x => x.PeerId == peerId);
            if (p == null) return;
            p.OffsetX = offX; p.OffsetY = offY;
        }
        Settings.Save(); StateChanged?.Invoke();
    }

    public void Forget(string peerId)
    {
        lock (_gate) { Settings.Placements.RemoveAll(p => p.PeerId == peerId); _remoteMons.Remove(peerId); }
        Peers.LinkTo(peerId)?.Close(StringTable.GetString161());
        Settings.Save();
        StateChanged?.Invoke();
    }

    /// <summary>Creates an auto-placed placement on first contact, or updates its name afterwards.</summary>
    Placement EnsurePlacement(string id, string name, List<RectI>? mons)
    {
        lock (_gate)
        {
            var p = Settings.Placements.FirstOrDefault(x => x.PeerId == id);
            if (p == null)
            {
                p = new Placement { PeerId = id, Name = name }; Settings.Placements.Add(p);
                // Placed with a 1920x1080 guess until the peer's Screens message arrives.
                AutoPlace(p, mons ?? [new RectI(0, 0, 1920, 1080)]);
            }
            p.Name = name;
            return p;
        }
    }

    /// <summary>First contact: placed to the right of the whole layout, so it is instantly usable. The user can refine by dragging.</summary>
    void AutoPlace(Placement p, List<RectI> mons)
    {
        // The occupied area is this PC plus every other placed PC at its offset.
        var mine = _localMons.Aggregate((a, b) => a.Union(b));
        foreach (var o in Settings.Placements.Where(o => o != p))
            foreach (var r in _remoteMons.GetValueOrDefault(o.PeerId) ?? o.Monitors)
                mine = mine.Union(r.Offset(o.OffsetX, o.OffsetY));
        var theirs = mons.Aggregate((a, b) => a.Union(b));
        // Vertical alignment uses this PC's monitors only, not the whole layout.
        var top = _localMons.Aggregate((a, b) => a.Union(b)).Top;

        // Example: this PC spans x 0..1920 and nothing else is placed, while theirs starts at Left
        // 0, so OffsetX = 1920.
        p.OffsetX = mine.Right - theirs.Left;     // to the right of the whole layout
        p.OffsetY = top - theirs.Top;             // top edges aligned with this PC
    }

    void OnLinkUp(SecureLink l)
    {
        EnsurePlacement(l.Peer.id, l.Peer.name, null);
        Settings.Save();
        l.Message += OnMessage;
    }

    void OnLinkDown(SecureLink l)
    {
        if (_active == l.Peer?.id)
        {
            Log.Warn(StringTable.GetString162() + l.Peer?.name + StringTable.GetString163());
            lock (_gate) GoLocal(_leftAt.X, _leftAt.Y, sendLeave: false);
        }
        StateChanged?.Invoke();
    }

    void OnMessage(SecureLink l, byte[] m)
    {
        var id = l.Peer.id;
        switch ((Msg)m[0])
        {
            case Msg.Status:                       // receiver is telling us something is wrong on ITS side
                PeerStatus?.Invoke(id, MessageCodec.Text(m));
                break;
            case Msg.Screens:
                var mons = MessageCodec.ReadScreens(m);
                // An empty monitor list is ignored so stored geometry is never wiped.
                if (mons.Count == 0) break;
                lock (_gate)
                {
                    // Beware: the first Screens can arrive BEFORE placement exists (HELLO-vs-Screens race).
                    // Always go through EnsurePlacement so geometry actually lands — otherwise _remoteMons holds it
                    // while placement keeps the default 1920x1080 and routing/allow-gating use the wrong geometry.
                    var p = Settings.Placements.FirstOrDefault(x => x.PeerId == id) ?? EnsurePlacement(id, l.Peer.name, mons);
                    // Empty saved monitors mean the placement used guessed geometry, so it is
                    // placed again with the real one.
                    var firstTime = p.Monitors.Count == 0;
                    _remoteMons[id] = mons;
                    if (firstTime) AutoPlace(p, mons);
                    p.Monitors = mons;
                }
                Settings.Save();
                Log.Info(l.Peer.name + StringTable.GetString164() + string.Join(StringTable.GetString165(), mons.Select(r => $"{r.Width}{StringTable.GetString344()}{r.Height}{StringTable.GetString345()}{r.Left}{StringTable.GetString170()}{r.Top}")));
                StateChanged?.Invoke();
                break;
            case Msg.Config:                 // pull: "am I still controllable?" — push if auto-kicked
                // A message without a second byte counts as not allowed.
                var allows = m.Length > 1 && m[1] != 0;
                _remoteAllows[id] = allows;
                Log.Info(l.Peer.name + StringTable.GetString9() + (allows ? StringTable.GetString167() : StringTable.GetString166()) + StringTable.GetString168());
                if (!allows && _active == id) lock (_gate) GoLocal(_leftAt.X, _leftAt.Y, sendLeave: true);
                StateChanged?.Invoke();
                break;
        }
    }

    // ---------- routing ----------

    bool InAny(List<RectI> rs, int x, int y) { foreach (var r in rs) if (r.Contains(x, y)) return true; return false; }

    /// <summary>The remote point found at (x,y) while traveling direction (dx,dy), searched a short band ahead,
    /// matched against each placed PC's monitors at its placement offset.</summary>
    (string peer, int x, int y)? RemoteAt(int x, int y, int dx, int dy, string? except)
    {
        // Probes 25 points from the edge pixel outward, so a layout gap of up to 24 px still
        // connects two screens.
        for (int step = 0; step <= 24; step++)          // step 0 = the cursor's own boundary px first
        {
            int px = x + dx * step, py = y + dy * step;
            foreach (var p in Settings.Placements)
            {
                if (!p.Enabled || p.PeerId == except || Peers.LinkTo(p.PeerId) == null) continue;
                if (!RemoteAllows(p.PeerId) || !CanControl(p.PeerId)) continue;   // never ENTER a PC that quit or revoked us
                if (!_remoteMons.TryGetValue(p.PeerId, out var ms)) continue;
                foreach (var m in ms)                                // crossing ONTO the remote screen always switches
                {
                    var mm = m.Offset(p.OffsetX, p.OffsetY);
                    if (mm.Contains(px, py)) return (p.PeerId, px, py);
                }
            }
        }
        return null;
    }

    (int x, int y)? LocalAt(int x, int y, int dx, int dy)
    {
        for (int step = 0; step <= 24; step++)
            if (InAny(_localMons, x + dx * step, y + dy * step)) return (x + dx * step, y + dy * step);
        return null;
    }

    // ---------- input handling ----------

    bool OnMouse(int msg, Native.MSLLHOOKSTRUCT d)
    {
        lock (_gate)
            return _active == null ? LocalMouse(msg, d) : RemoteMouse(msg, d);
    }

    bool LocalMouse(int msg, Native.MSLLHOOKSTRUCT d)
    {
        switch (msg)
        {
            case Native.WM_LBUTTONDOWN: case Native.WM_RBUTTONDOWN: case Native.WM_MBUTTONDOWN: case Native.WM_XBUTTONDOWN:
                // Counts held buttons so that a drag can block switching.
                _localButtons++; return false;
            case Native.WM_LBUTTONUP: case Native.WM_RBUTTONUP: case Native.WM_MBUTTONUP: case Native.WM_XBUTTONUP:
                // Floored at zero, so an unmatched button-up cannot push the count negative.
                _localButtons = Math.Max(0, _localButtons - 1); return false;
            // Only mouse moves can cause a crossing; every other event passes through untouched.
            case Native.WM_MOUSEMOVE: if (!Settings.InputSharing) return false;   break;   // kill switch
            default: return false;
        }

        if (_locked || (Settings.BlockSwitchWhileButtonDown && _localButtons > 0))
            return false;

        var x = d.pt.X; var y = d.pt.Y;
        var mon = _localMons.FirstOrDefault(r => r.Contains(x, y));
        // FirstOrDefault gives a default RectI with zero width when no local monitor contains the
        // point.
        if (mon.Width == 0)    // hardware off-screen: its last ~200 px can be unreachable — judge from OUR last position
        {
            mon = _localMons.FirstOrDefault(r => r.Contains(_lastLocal.X, _lastLocal.Y));
            if (mon.Width == 0) return false;
            x = Math.Clamp(x, mon.Left, mon.Right - 1);    // 1:1: drive the crossing via the physical coordinates we get
            y = Math.Clamp(y, mon.Top, mon.Bottom - 1);
        }
        else _lastLocal = new() { X = x, Y = y };

        var cd = Settings.CornerDeadZonePx;
        (string peer, int x, int y)? hit = null;
        // Left and right edges are tested first; top and bottom only if they found nothing. An
        // edge counts only if no local monitor continues past it, and the corner dead zone is
        // excluded. Example: a 1080 px tall monitor with a 10 px dead zone crosses only for y in
        // [10, 1070).
        if (x >= mon.Right - 1 && !InAny(_localMons, mon.Right, y) && y >= mon.Top + cd && y < mon.Bottom - cd) hit = RemoteAt(mon.Right, y, 1, 0, null);
        else if (x <= mon.Left && !InAny(_localMons, mon.Left - 1, y) && y >= mon.Top + cd && y < mon.Bottom - cd) hit = RemoteAt(mon.Left - 1, y, -1, 0, null);
        if (hit == null && y >= mon.Bottom - 1 && !InAny(_localMons, x, mon.Bottom) && x >= mon.Left + cd && x < mon.Right - cd) hit = RemoteAt(x, mon.Bottom, 0, 1, null);
        else if (hit == null && y <= mon.Top && !InAny(_localMons, x, mon.Top - 1) && x >= mon.Left + cd && x < mon.Right - cd) hit = RemoteAt(x, mon.Top - 1, 0, -1, null);
        if (hit == null) { _edgeTarget = null; return false; }

        // With a delay set, the first touch only records the target and time. A switch happens
        // once the same target has been held for SwitchDelayMs, and a different target restarts
        // the wait.
        if (Settings.SwitchDelayMs > 0)
        {
            var now = Environment.TickCount64;
            if (_edgeTarget != hit.Value.peer) { _edgeTarget = hit.Value.peer; _edgeSince = now; return false; }
            if (now - _edgeSince < Settings.SwitchDelayMs) return false;
        }
        _edgeTarget = null;
        _leftAt = new() { X = x, Y = y };                       // session's exact exit: crossings restore here
        GoRemote(hit.Value.peer, hit.Value.x, hit.Value.y);
        // Returning true swallows the move that triggered the crossing.
        return true;
    }

    bool RemoteMouse(int msg, Native.MSLLHOOKSTRUCT d)
    {
        var link = Peers.LinkTo(_active!);
        // If the link has gone, control returns here without Leave and the event passes through.
        if (link == null) { GoLocal(_leftAt.X, _leftAt.Y, sendLeave: false); return false; }

        switch (msg)
        {
            case Native.WM_MOUSEMOVE:
                // While remote, the real cursor sits at _park, so each move event's offset from it
                // is the raw motion to forward.
                var dx = d.pt.X - _park.X;
                var dy = d.pt.Y - _park.Y;
                // The event caused by re-parking the cursor has zero delta and is swallowed
                // without being forwarded.
                if (dx == 0 && dy == 0) return true;
                // A jump over 2000 px is not treated as motion. The cursor is re-parked and
                // nothing is forwarded.
                if (Math.Abs(dx) > 2000 || Math.Abs(dy) > 2000) { Native.SetCursorPos(_park.X, _park.Y); return true; }  // wrap default
                // Per-PC speed is clamped to 0.25–4.
                var sens = Math.Clamp(Settings.Placements.FirstOrDefault(x => x.PeerId == _active)?.PointerSpeed ?? 1.0, 0.25, 4.0);
                // The remainder below one pixel carries into the next event. Example: at speed
                // 0.5, a 1 px move gives 0.5 and sends nothing; the next gives 1.0 and sends 1 px.
                // Truncate rounds toward zero, so -0.5 is also held back.
                _accX += dx * sens; _accY += dy * sens;
                dx = (int)Math.Truncate(_accX); dy = (int)Math.Truncate(_accY);
                _accX -= dx; _accY -= dy;
                // Re-park even when nothing is sent, so the next delta is again measured from
                // _park.
                if (dx == 0 && dy == 0) { Native.SetCursorPos(_park.X, _park.Y); return true; }
                MoveInLayout(dx, dy);
                return true;
            case Native.WM_LBUTTONDOWN: link.Send(MessageCodec.Button(0, true)); return true;
            case Native.WM_LBUTTONUP:   link.Send(MessageCodec.Button(0, false)); return true;
            case Native.WM_RBUTTONDOWN: link.Send(MessageCodec.Button(1, true)); return true;
            case Native.WM_RBUTTONUP:   link.Send(MessageCodec.Button(1, false)); return true;
            case Native.WM_MBUTTONDOWN: link.Send(MessageCodec.Button(2, true)); return true;
            case Native.WM_MBUTTONUP:   link.Send(MessageCodec.Button(2, false)); return true;
            case Native.WM_XBUTTONDOWN: case Native.WM_XBUTTONUP:
                // High word of mouseData 1 is the first X button, sent as 3; otherwise 4.
                link.Send(MessageCodec.Button((byte)((d.mouseData >> 16) == 1 ? 3 : 4), msg == Native.WM_XBUTTONDOWN)); return true;
            // The high word is the signed wheel delta; the cast to short keeps its sign.
            case Native.WM_MOUSEWHEEL:  link.Send(MessageCodec.Wheel((short)(d.mouseData >> 16), false)); return true;
            case Native.WM_MOUSEHWHEEL: link.Send(MessageCodec.Wheel((short)(d.mouseData >> 16), true)); return true;
            // Every other mouse event is swallowed while remote.
            default: return true;
        }
    }

    /// <summary>Moves the virtual cursor inside the placed layout, hopping monitor to monitor like local.</summary>
    void MoveInLayout(int dx, int dy)   //virtual-cursor model: continuous travel (CDA) — crosses monitors freely, never sticks, can't overshoot
    {
        var pl = Settings.Placements.First(x => x.PeerId == _active);
        var mons = _remoteMons[_active!].Select(r => r.Offset(pl.OffsetX, pl.OffsetY)).ToList();
        var cx = _vx; var cy = _vy;
        var cur = mons.FirstOrDefault(r => r.Contains(cx, cy));
        if (cur.Width == 0) cur = mons[0];
        // X is applied before Y, and each axis is checked on its own. A diagonal push into an edge
        // still slides along it instead of stopping.
        if (dx != 0)
        {
            int nx = cx + dx;
            if (InAny(mons, nx, cy)) cx = nx;
            else
            {
                // While locked, leaving is never tried and the cursor is clamped at the edge
                // below.
                if (!_locked) { if (TryLeave(dx > 0 ? cur.Right : cur.Left - 1, cy, Math.Sign(dx), 0)) return; }
                // Clamp to the last pixel inside the monitor. Right and Bottom are exclusive.
                cx = dx > 0 ? cur.Right - 1 : cur.Left;
            }
        }
        // Re-resolve the monitor after the X step, because the cursor may have crossed onto a
        // neighbouring monitor.
        cur = mons.FirstOrDefault(r => r.Contains(cx, cy));
        if (cur.Width == 0) cur = mons[0];
        if (dy != 0)
        {
            int ny = cy + dy;
            if (InAny(mons, cx, ny)) cy = ny;
            else
            {
                if (!_locked) { if (TryLeave(cx, dy > 0 ? cur.Bottom : cur.Top - 1, 0, Math.Sign(dy))) return; }
                cy = dy > 0 ? cur.Bottom - 1 : cur.Top;
            }
        }
        _vx = cx; _vy = cy;
        // The remote gets coordinates in its own space, so the placement offset is subtracted.
        Peers.LinkTo(_active!)?.Send(MessageCodec.PositionMessage(Msg.MoveAbs, cx - pl.OffsetX, cy - pl.OffsetY));
    }

    bool TryLeave(int x, int y, int sx, int sy)
    {
        // A local screen takes priority over another remote PC when both lie beyond the same edge.
        var loc = LocalAt(x, y, sx, sy);
        if (loc != null) { GoLocal(loc.Value.x, loc.Value.y, sendLeave: true); return true; }
        var rem = RemoteAt(x, y, sx, sy, except: _active);
        if (rem != null)
        {
            // The PC being left gets Leave before the next PC gets Enter.
            Peers.LinkTo(_active!)?.Send(MessageCodec.Simple(Msg.Leave));
            _remoteDown.Clear();          // the other remote PC starts with nothing held
            GoRemote(rem.Value.peer, rem.Value.x, rem.Value.y);
            return true;
        }
        return false;
    }

    void GoRemote(string id, int gx, int gy)
    {
        // Enter at the exact remote point; Move follows, so it keeps tracking 1:1 from the first pixel.
        var pl = Settings.Placements.First(x => x.PeerId == id);
        // Accumulators are reset so a remainder from an earlier session does not leak into this
        // one.
        _active = id; _vx = gx; _vy = gy; _accX = _accY = 0;
        // Keys held at the moment of the switch stay with this PC until released — their key-ups right after would
        // otherwise outrun the Enter across the tunnel and land on a fresh session, stranding a phantom modifier.
        foreach (var k in _localDown) _swallowUp.Remove(k);
        // The real cursor is parked before Enter is sent, so the first remote delta is measured
        // from _park.
        Native.SetCursorPos(_park.X, _park.Y);
        Peers.LinkTo(id)!.Send(MessageCodec.PositionMessage(Msg.Enter, gx - pl.OffsetX, gy - pl.OffsetY));   // cursor lands EXACTLY at the remote's entry point
        Log.Info(StringTable.GetString169() + pl.Name + StringTable.GetString21() + (gx - pl.OffsetX) + StringTable.GetString170() + (gy - pl.OffsetY));
        ThreadPool.QueueUserWorkItem(_ => StateChanged?.Invoke());   // state callbacks can do blocking file I/O — never run them on the input hook thread
    }

    void GoLocal(int x, int y, bool sendLeave)
    {
        if (_active == null) return;                                     // idempotent: called from several failure paths at once
        if (sendLeave) Peers.LinkTo(_active)?.Send(MessageCodec.Simple(Msg.Leave));
        Log.Info(StringTable.GetString171() + x + StringTable.GetString170() + y);
        _active = null;
        foreach (var k in _remoteDown) _swallowUp.Add(k);                // remote keys get released there; locals released here pass through
        _remoteDown.Clear();
        Native.SetCursorPos(x, y);
        ThreadPool.QueueUserWorkItem(_ => StateChanged?.Invoke());   // state callbacks can do blocking file I/O — never run them on the input hook thread
    }

    /// <summary>Called by the UI button: pull the cursor back to THIS PC immediately.</summary>
    public void ComeBack() { lock (_gate) GoLocal(_leftAt.X == 0 && _leftAt.Y == 0 ? _park.X : _leftAt.X, _leftAt.X == 0 && _leftAt.Y == 0 ? _park.Y : _leftAt.Y, sendLeave: true); }

    /// <summary>Whether the remote PC is currently allowing input from us — the status the UI should SHOW.</summary>
    public bool RemoteAllows(string id) => _remoteAllows.GetValueOrDefault(id, true);

    /// <summary>Master kill switch: off = the cursor never leaves this PC.</summary>
    public void SetInputSharing(bool on)
    {
        Settings.InputSharing = on; Settings.Save();
        if (!on && _active != null) lock (_gate) GoLocal(_leftAt.X, _leftAt.Y, sendLeave: true);
        Log.Info(on ? StringTable.GetString173() : StringTable.GetString172());
        StateChanged?.Invoke();
    }

    public void ToggleLock()
    {
        _locked = !_locked;
        Log.Info(_locked ? StringTable.GetString175() : StringTable.GetString174());
        StateChanged?.Invoke();
    }

    bool OnKey(int msg, Native.KBDLLHOOKSTRUCT d)
    {
        var isUp = (d.flags & Native.LLKHF_UP) != 0;
        var vk = d.vkCode;

        lock (_gate)
        {
            // Held keys are tracked before any routing, so the hotkey sees modifiers no matter
            // which PC received them.
            if (isUp) _allDown.Remove(vk); else _allDown.Add(vk);

            var ctrl = _allDown.Contains(VK_LCONTROL) || _allDown.Contains(VK_RCONTROL) || _allDown.Contains(VK_CONTROL);
            var alt  = _allDown.Contains(VK_LMENU)    || _allDown.Contains(VK_RMENU)    || _allDown.Contains(VK_MENU);
            // Ctrl+Alt+Home works only while remote. Its down is consumed, so the matching up is
            // queued to be swallowed locally.
            if (vk == VK_HOME && ctrl && alt && !isUp && _active != null)
            {
                GoLocal(_leftAt.X, _leftAt.Y, sendLeave: true);
                _swallowUp.Add(vk);
                return true;
            }

            // Scroll Lock toggles the lock on key-down and then falls through. The key itself
            // still reaches whichever PC is active.
            if (vk == VK_SCROLL && !isUp)
            {
                _locked = !_locked;
                Log.Info(_locked ? StringTable.GetString177() : StringTable.GetString176());
                ThreadPool.QueueUserWorkItem(_ => StateChanged?.Invoke());   // state callbacks can do blocking file I/O — never run them on the input hook thread
            }

            if (_active == null)
            {
                if (isUp ? _swallowUp.Remove(vk) : _swallowUp.Contains(vk)) return true;   // its down went remote: its repeats and up are kept from this PC
                if (isUp) _localDown.Remove(vk); else _localDown.Add(vk);
                return false;
            }

            // A key held before the switch repeats and releases on this PC, where its down went.
            if (isUp ? _localDown.Remove(vk) : _localDown.Contains(vk)) return false;   // was held before the switch
            var link = Peers.LinkTo(_active);
            // With no link, the key stays on this PC.
            if (link == null) return false;

            if (isUp) _remoteDown.Remove(vk); else _remoteDown.Add(vk);
            link.Send(MessageCodec.Key((ushort)vk, (ushort)d.scanCode, (d.flags & Native.LLKHF_EXT) != 0, isUp));
            return true;
        }
    }

    void Watchdog()
    {
        try
        {
            var now = Environment.TickCount64;

            // a docking station doesn't broadcast WM_DISPLAYCHANGE — poll instead
            if (now - _lastMonCheck > 3000)
            {
                _lastMonCheck = now;
                var cur = Native.Monitors().Select(m => m.Bounds).ToList();
                bool changed;
                // SequenceEqual is order-sensitive, so a reordered monitor list also counts as a
                // change.
                lock (_gate) changed = !cur.SequenceEqual(_localMons);
                if (changed)
                {
                    Log.Info(StringTable.GetString178());
                    RefreshLocalMonitors();
                    StateChanged?.Invoke();
                }
            }

            if (_active != null)
            {
                if (Peers.LinkTo(_active) == null)
                    lock (_gate) GoLocal(_leftAt.X, _leftAt.Y, sendLeave: false);
                else
                {
                    Native.GetCursorPos(out var cursor);
                    // While remote, a cursor that has drifted more than 40 px from _park with no
                    // hook event for 400 ms means the hook has stopped. It is reinstalled and the
                    // cursor re-parked.
                    if ((Math.Abs(cursor.X - _park.X) > 40 || Math.Abs(cursor.Y - _park.Y) > 40)
                        && now - _capture.LastEventTick > 400)
                    { Log.Warn(StringTable.GetString179()); _capture.Reinstall(); Native.SetCursorPos(_park.X, _park.Y); }
                }
            }
            else if (now - _capture.LastEventTick > 120_000 && now - _lastReinstall > 300_000)
            {                                              // belt-and-braces against wedged LL hooks during long idle
                _lastReinstall = now; _capture.Reinstall();
            }
        }
        catch (Exception e) { Log.Error(StringTable.GetString180() + e.Message); }
    }
    long _lastMonCheck, _lastReinstall;

    public void Dispose()
    {
        _watch?.Dispose();
        ComeBack();                       // never leave remote input injected anywhere
        _capture.Dispose();
        Peers.Dispose();
    }
}
