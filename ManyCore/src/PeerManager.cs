/*
 * Runs node discovery and link management for a mesh of nodes. UDP beacons ('?' probes, '!'
 * answers) carry a small JSON body of id, role and port, and each one updates a table of seen
 * peers keyed by id. A background loop probes broadcast and saved addresses, then dials seen peers
 * of another role on thread-pool workers. Dialled and accepted TCP connections both pass through
 * Adopt, which runs the SecureLink handshake, records the peer and counts wrong codes per inbound
 * IP. Register then keeps one current link per id in _links and every open link per id in _all, so
 * OnLinkClosed can promote a survivor.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Many.Core;

/// <summary>Finds other nodes on the network by UDP broadcast and keeps one secure
/// link per node, preferring wired networks over wifi.</summary>
public sealed class PeerManager : IDisposable
{
  /// <summary>
  /// Fixed UDP port for beacons; the TCP link port comes from settings instead.
  /// </summary>
  public const int DiscoveryPort = 24862;
  readonly Settings _s;
  readonly Func<Hello, string> _codeFor;
  TcpListener? _listener;
  UdpClient? _udpListen, _udpProbe;
  /// <summary>
  /// Volatile so every worker thread sees the stop flag without locking.
  /// </summary>
  volatile bool _stop;
  Thread? _loop;

  // ---- state ----
  public bool ListenerOk { get; private set; }
  public string ListenerError { get; private set; } = "";
  public bool DiscoveryOk { get; private set; }
  public event Action<SecureLink>? LinkUp;
  public event Action<SecureLink>? LinkDown;
  public event Action? Changed;
  /// <summary>
  /// Seen peers keyed by node id; entries are added by beacons and by handshakes, and are never
  /// removed here.
  /// </summary>
  readonly ConcurrentDictionary<string, SeenPeer> _seen = new();
  /// <summary>
  /// The current link per node id; it may briefly hold a closed link until OnLinkClosed runs.
  /// </summary>
  readonly ConcurrentDictionary<string, SecureLink> _links = new();
  /// <summary>
  /// Every registered link per node id, so a surviving link can take over when the current one
  /// closes.
  /// </summary>
  readonly ConcurrentDictionary<string, List<SecureLink>> _all = new();
  readonly ConcurrentDictionary<string, byte> _dialing = new();
  /// <summary>Remote IP → (strikes, banned until). Five wrong codes from one address
  /// and it is ignored for ten minutes.</summary>
  readonly ConcurrentDictionary<string, (int strikes, long until)> _badIps = new();
  /// <summary>
  /// Consulted by MainLoop before dialling a seen peer; by default it accepts every peer.
  /// </summary>
  public Func<SeenPeer, bool> ShouldDial = p => true;

  public PeerManager(Settings s, Func<Hello, string> codeFor)
  {
    _s = s;
    _codeFor = codeFor;
  }

  /// <summary>
  /// Peers heard within the last 15 s, plus any whose id still has an entry in _links.
  /// </summary>
  public IReadOnlyCollection<SeenPeer> Seen => _seen.Values.Where(p => (DateTime.Now - p.LastSeen).TotalSeconds < 15 || _links.ContainsKey(p.Id)).ToList();
  public IReadOnlyCollection<SecureLink> Links => _links.Values.ToList();
  /// <summary>
  /// A closed link counts as no link, so callers and the dial loop treat it as absent.
  /// </summary>
  public SecureLink? LinkTo(string id) => _links.TryGetValue(id, out var l) && !l.Closed ? l : null;

  public void Start()
  {
    try
    {
      _listener = new TcpListener(IPAddress.Any, _s.Port);
      _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ExclusiveAddressUse, false);
      _listener.Start();
      ListenerOk = true;
      new Thread(AcceptLoop) { IsBackground = true, Name = "listen" }.Start();
    }
    catch (Exception ex) { ListenerError = ex.Message; Log.Warn($"not listening on {_s.Port}: {ex.Message}"); }
    // Listener and discovery setup fail independently, so a busy TCP port still leaves discovery
    // running.
    try
    {
      _udpListen = new UdpClient();
      // Set before Bind so other sockets on this machine can share the discovery port.
      _udpListen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
      _udpListen.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
      DiscoveryOk = true;
      new Thread(() => UdpLoop(_udpListen, answer: true)) { IsBackground = true, Name = "discover" }.Start();
    }
    catch (Exception ex) { Log.Warn($"discovery port {DiscoveryPort} unavailable: {ex.Message}"); }
    // The probe socket binds an ephemeral port; replies to its probes come back here and are read
    // without being answered.
    _udpProbe = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
    new Thread(() => UdpLoop(_udpProbe, answer: false)) { IsBackground = true, Name = "probe" }.Start();
    _loop = new Thread(MainLoop) { IsBackground = true, Name = "mesh" };
    _loop.Start();
    Log.Info($"mesh up: {_s.Role} '{_s.DeviceName}' id {_s.DeviceId} port {_s.Port}, listening on {(ListenerOk ? "some network interface" : "only to this machine (relays only)")}");
  }

  /// <summary>
  /// Example: kind '?' yields "?{"id":…,"role":…,"port":…,"v":2}". No name is sent, although the
  /// reader accepts one.
  /// </summary>
  byte[] Beacon(char kind) => Encoding.UTF8.GetBytes(kind + JsonSerializer.Serialize(new { id = _s.DeviceId, role = (int)_s.Role, port = _s.Port, v = 2 }));

  void UdpLoop(UdpClient u, bool answer)
  {
    while (!_stop)
    {
      // Socket errors pause 50 ms and retry; disposal or stop ends the loop; other errors such as
      // bad JSON are logged.
      try
      {
        var ep = new IPEndPoint(IPAddress.Any, 0);
        var buf = u.Receive(ref ep);
        // Drops datagrams shorter than 2 bytes or whose first byte is not a known kind.
        if (buf.Length < 2 || (buf[0] != '?' && buf[0] != '!')) continue;
        using var j = JsonDocument.Parse(buf.AsMemory(1));
        var d = j.RootElement;
        var id = d.GetProperty("id").GetString() ?? "";
        // Ignores this node's own beacons, for example a broadcast echoed back.
        if (id == _s.DeviceId || id.Length == 0) continue;
        var p = _seen.GetOrAdd(id, _ => new SeenPeer { Id = id });
        // A new entry still has a default LastSeen, so logging and Changed fire only on first
        // sight.
        bool fresh = p.LastSeen == default;
        // A name is taken only if none is known yet.
        if (d.TryGetProperty("name", out var nm) && string.IsNullOrEmpty(p.Name)) p.Name = nm.GetString() ?? "";
        if (string.IsNullOrEmpty(p.Name)) p.Name = "";
        p.Role = (Role)d.GetProperty("role").GetInt32();
        p.Port = d.GetProperty("port").GetInt32();
        // Every source address is kept with its time, so a node on two networks collects both for
        // DialPeer to rank.
        p.Addresses[ep.Address.ToString()] = DateTime.Now;
        p.LastSeen = DateTime.Now;
        if (fresh) { Log.Info($"found {p.Role} {p.Name} at {ep.Address}"); Changed?.Invoke(); }
        // Only the listening socket answers, and only probes, so answers never trigger more
        // answers.
        if (buf[0] == '?' && answer) u.Send(Beacon('!'), ep);
      }
      catch (SocketException) when (!_stop) { Thread.Sleep(50); }
      catch (Exception e) when (e is ObjectDisposedException || _stop) { break; }
      catch (Exception ex) when (!_stop) { Log.Warn("discovery: " + ex.Message); }
    }
  }

  /// <summary>Every broadcast address for every up IPv4 interface — a single
  /// broadcast goes out one interface, so probing must reach all of them.</summary>
  static IEnumerable<IPAddress> BroadcastAddresses()
  {
    // The limited broadcast comes first, then one directed broadcast per interface.
    yield return IPAddress.Broadcast;
    foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
    {
      if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
      foreach (var ua in nic.GetIPProperties().UnicastAddresses)
      {
        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
        var ip = ua.Address.GetAddressBytes(); var m = ua.IPv4Mask.GetAddressBytes();
        for (int i = 0; i < 4; i++) ip[i] |= (byte)~m[i];
        yield return new IPAddress(ip);
      }
    }
  }

  void Probe()
  {
    var beacon = Beacon('?');
    var targets = new HashSet<string>();
    // The set removes duplicates, so an address from several sources is probed only once.
    foreach (var b in BroadcastAddresses()) targets.Add(b.ToString());
    foreach (var a in _s.ManualAddresses) targets.Add(a.Trim());
    foreach (var h in _s.PairedHosts) if (!string.IsNullOrEmpty(h.LastAddress)) targets.Add(h.LastAddress);
    foreach (var t in targets)
    {
      IPAddress? addr;
      // Names are resolved through DNS to their first IPv4 address; unresolvable targets are
      // skipped.
      if (!IPAddress.TryParse(t, out addr)) { try { addr = Dns.GetHostAddresses(t).FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork); } catch { addr = null; } if (addr == null) continue; }
      try { _udpProbe!.Send(beacon, new IPEndPoint(addr, DiscoveryPort)); } catch { }
    }
  }

  void MainLoop()
  {
    // The first link upgrade waits 3 s after start.
    long lastProbe = 0, lastUpgrade = Environment.TickCount64 + 3000;
    while (!_stop)
    {
      var now = Environment.TickCount64;
      // Only relays upgrade links, at most once every 5 s.
      if (_s.Role == Role.Relay && now >= lastUpgrade) { lastUpgrade = now + 5000; UpgradeLinks(); }
      if (now >= lastProbe)
      {
        Probe();
        // Probes every 1.5 s while there are no links, and every 4 s otherwise.
        lastProbe = now + (_links.IsEmpty ? 1500 : 4000);
      }
      // Manually saved addresses are dialled actively while no link exists.
      foreach (var a in _s.ManualAddresses.Concat(_s.PairedHosts.Select(h => h.LastAddress)))
      {
        // This dial runs on the loop thread itself, so it can block the loop for the connect
        // timeout plus the handshake.
        if (!string.IsNullOrWhiteSpace(a)
            && !_seen.Values.Any(p => p.Addresses.ContainsKey(a))
            && _links.IsEmpty)
          DialAddress(a.Trim(), _s.Port, null);
      }
      foreach (var p in _seen.Values)
      {
        // Only peers of a different role are dialled, and only when there is no open link or
        // running dial.
        if (p.Role == _s.Role || LinkTo(p.Id) != null || _dialing.ContainsKey(p.Id)) continue;
        // Skips peers silent for over 20 s, peers still backing off (NextTry), and peers vetoed by
        // ShouldDial.
        if ((DateTime.Now - p.LastSeen).TotalSeconds > 20 || now < p.NextTry || !ShouldDial(p)) continue;
        _dialing[p.Id] = 1;
        // The marker is removed in finally, so a dial that throws does not block later dials.
        ThreadPool.QueueUserWorkItem(_ => { try { DialPeer(p); } finally { _dialing.TryRemove(p.Id, out byte _); } });
      }
      Thread.Sleep(250);
    }
  }

  /// <summary>Tries a peer's addresses, best medium first; remembers the one that answered.</summary>
  void DialPeer(SeenPeer p)
  {
    // Ranks addresses by medium (unparseable counts as 2), then last good address, then newest.
    // Example: an ethernet address beats a wifi one seen more recently.
    var addrs = p.Addresses.OrderBy(kv => IPAddress.TryParse(kv.Key, out var a) ? Medium(a) : 2)
      .ThenByDescending(kv => kv.Key == p.LastGoodAddress).ThenByDescending(kv => kv.Value)
      .Select(kv => kv.Key).ToList();
    foreach (var a in addrs)
    {
      // Stops early if a link appeared meanwhile, for instance an inbound one.
      if (_stop || LinkTo(p.Id) != null) return;
      var r = DialAddress(a, p.Port, p);
      if (r == HandshakeResult.Ok) { p.LastGoodAddress = a; return; }
      // Another address cannot help with these results, so the peer backs off 8 s; Failed moves on
      // to the next address.
      if (r is HandshakeResult.WrongCode or HandshakeResult.Replaced or HandshakeResult.NeedPairing) { p.NextTry = Environment.TickCount64 + 8000; return; }
    }
    // All addresses failed, so the next try comes after 1 s.
    p.NextTry = Environment.TickCount64 + 1000;
  }

  readonly ConcurrentDictionary<string, long> _manualNext = new();
  /// <summary>
  /// A connect that fails, throws or takes more than 2 s returns Failed without a handshake; a
  /// success goes to Adopt as outgoing.
  /// </summary>
  HandshakeResult DialAddress(string addr, int port, SeenPeer? p)
  {
    // Manual dials are retried no more than once every 3 s per address.
    if (p == null) { if (_manualNext.TryGetValue(addr, out var nx) && Environment.TickCount64 < nx) return HandshakeResult.Failed; _manualNext[addr] = Environment.TickCount64 + 3000; }
    var tcp = new TcpClient(AddressFamily.InterNetwork);
    try { if (!tcp.ConnectAsync(addr, port).Wait(2000) || !tcp.Connected) { tcp.Dispose(); return HandshakeResult.Failed; } }
    catch { tcp.Dispose(); return HandshakeResult.Failed; }
    return Adopt(tcp, outgoing: true, p);
  }

  void AcceptLoop()
  {
    while (!_stop)
    {
      // Each accepted socket is adopted on the pool so a slow handshake never stalls accepting;
      // errors pause 100 ms while running.
      try { var tcp = _listener!.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(_ => Adopt(tcp, false, null)); }
      catch (Exception) when (!_stop) { Thread.Sleep(100); }
      catch { break; }
    }
  }
  HandshakeResult Adopt(TcpClient tcp, bool outgoing, SeenPeer? p)
  {
    var ip = ((IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
    // Banned addresses are dropped before any handshake; outgoing dials are never checked.
    if (!outgoing && _badIps.TryGetValue(ip, out var bad) && bad.strikes >= 5 && Environment.TickCount64 < bad.until) { tcp.Dispose(); return HandshakeResult.Failed; }
    // When InstallerShare.TryHandle reports true, the connection is left to it and no link is
    // made.
    if (!outgoing && InstallerShare.TryHandle(tcp, _s.Port)) return HandshakeResult.Failed;
    var link = new SecureLink(tcp, outgoing);
    var r = link.Handshake(_s, _codeFor, out var detail);
    // Learned peers are always remembered, however the pairing went.
    var id = link.Peer?.id;
    if (id != null)
    {
      var q = _seen.GetOrAdd(id, _ => new SeenPeer { Id = id });
      q.Name = link.Peer!.name; q.Role = link.Peer.role; q.LastSeen = DateTime.Now;
      // An unknown port is assumed to equal this node's own port.
      q.Addresses[ip] = DateTime.Now; if (q.Port == 0) q.Port = _s.Port;
      q.LastResult = r; q.LastDetail = detail;
    }
    if (r != HandshakeResult.Ok)
    {
      // Only inbound WrongCode adds a strike and restarts the ten-minute window. Strikes are not
      // reset when the window lapses, so one more wrong code bans again.
      if (r == HandshakeResult.WrongCode && !outgoing) _badIps[ip] = ((_badIps.TryGetValue(ip, out var o) ? o.strikes : 0) + 1, Environment.TickCount64 + 600000);
      // A plain Failed with no identified peer is not logged.
      if (r != HandshakeResult.Failed || link.Peer != null) Log.Info($"link to {link.Peer?.name ?? ip} ({ip}) closed: {r} {detail}");
      link.Close(r.ToString()); Changed?.Invoke(); return r;
    }
    // A successful handshake clears the address's strikes.
    _badIps.TryRemove(ip, out _);
    // Register closes a rejected duplicate itself.
    if (!Register(link)) return HandshakeResult.Failed;
    return HandshakeResult.Ok;
  }

  /// <summary>What network medium reaches this address: ethernet (0), wifi (1),
  /// anything else (2) — smaller wins.</summary>
  public static int Medium(IPAddress remote)
  {
    try
    {
      foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
      {
        if (nic.OperationalStatus != OperationalStatus.Up) continue;
        foreach (var ua in nic.GetIPProperties().UnicastAddresses)
        {
          if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
          var a = ua.Address.GetAddressBytes(); var b = remote.GetAddressBytes(); var m = ua.IPv4Mask.GetAddressBytes();
          bool same = true; for (int i = 0; i < 4; i++) same &= ((a[i] & m[i]) == (b[i] & m[i]));
          if (!same) continue;
          return nic.NetworkInterfaceType switch
          {
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.GigabitEthernet => 0, // wired
            NetworkInterfaceType.Wireless80211 => 1,                                                                          // wifi
            _ => 2,
          };
        }
      }
    }
    catch { }
    return 2;
  }

  /// <summary>
  /// Serializes Register and OnLinkClosed so _links and _all change together.
  /// </summary>
  readonly object _regGate = new();

  bool Register(SecureLink link)
  {
    var id = link.Peer.id;
    SecureLink? displaced = null;
    lock (_regGate)
    {
      if (_links.TryGetValue(id, out var cur) && !cur.Closed)
      {
        // A node can be on two networks at once and appear twice. A relay keeps
        // the link on the better medium; otherwise the newer link takes over.
        if (_s.Role == Role.Relay)
        {
          // A tie or a worse medium keeps the existing link and closes the new one.
          if (Medium(link.Remote.Address) >= Medium(cur.Remote.Address)) { link.Close("duplicate, better one kept"); return false; }
          displaced = cur;
        }
      }
      // For non-relays the older link stays open in _all as a fallback.
      _links[id] = link;
      var list = _all.GetOrAdd(id, _ => []);
      // Closed links are pruned as each new link is added.
      lock (list) { list.RemoveAll(x => x.Closed); list.Add(link); }
    }
    link.Disconnected += OnLinkClosed;
    Log.Info($"linked {link.Peer.name} from {link.Remote.Address} ({(link.Outgoing ? "dialled" : "accepted")}) on {MediumName(link.Remote.Address)}");
    // Handlers attach before the link reads, so the peer's first records reach them.
    LinkUp?.Invoke(link);
    link.Start();
    // By now the displaced link is no longer current, so its close raises no LinkDown.
    displaced?.Close("better medium for this node arrived");
    Changed?.Invoke();
    return true;
  }

  public static string MediumName(IPAddress a) => a is { } addr ? Medium(addr) switch { 0 => "Ethernet", 1 => "WiFi", _ => "Other" } : "Other";

  void OnLinkClosed(SecureLink l)
  {
    var id = l.Peer?.id;
    bool current; SeenPeer? p;
    lock (_regGate)
    {
      // Only the link held in _links counts; closing a spare or displaced link leaves the current
      // one alone.
      current = id != null && _links.TryGetValue(id, out var cur) && ReferenceEquals(cur, l);
      SecureLink? other = null;
      if (id != null && _all.TryGetValue(id, out var list))
        lock (list) { list.Remove(l); list.RemoveAll(x => x.Closed); other = list.LastOrDefault(); }
      // The newest open link becomes current and no LinkDown fires, since the node is still
      // reachable.
      if (current && other != null) { _links[id!] = other; current = false; Log.Info($"{l.Peer!.name}: took over via {other.Remote.Address}"); }
      else if (current) _links.TryRemove(id!, out _);
    }
    // Lets MainLoop redial this peer after only 300 ms.
    if (id != null && _seen.TryGetValue(id, out p)) p.NextTry = Environment.TickCount64 + 300;
    if (current) LinkDown?.Invoke(l);
    Changed?.Invoke();
  }

  /// <summary>For every link not on ethernet whose node has a wired address, dial that
  /// address; registration then keeps the link on the better medium.</summary>
  void UpgradeLinks()
  {
    foreach (var l in _links.Values)
    {
      if (l.Closed || Medium(l.Remote.Address) == 0) continue;
      if (!_seen.TryGetValue(l.Peer.id, out var p)) continue;
      // Takes the first of the peer's addresses that is reachable over ethernet.
      var wired = p.Addresses.Keys.FirstOrDefault(a => IPAddress.TryParse(a, out var ip) && Medium(ip) == 0);
      if (wired == null || _dialing.ContainsKey(p.Id + "@up")) continue;
      _dialing[p.Id + "@up"] = 1;
      // Passing the peer skips the manual throttle; on a relay, Register keeps the wired link and
      // closes the worse one.
      ThreadPool.QueueUserWorkItem(_ => { try { DialAddress(wired, p.Port == 0 ? _s.Port : p.Port, p); } finally { _dialing.TryRemove(p.Id + "@up", out byte _); } });
    }
  }

  /// <summary>
  /// Clears the backoff and the last result so the next MainLoop pass dials again.
  /// </summary>
  public void Retry(string id) { if (_seen.TryGetValue(id, out var p)) { p.NextTry = 0; p.LastResult = HandshakeResult.Ok; } }
  public void Dispose()
  {
    // The stop flag is set first so loops woken by the disposed sockets exit instead of logging.
    _stop = true;
    try { _listener?.Stop(); } catch { }
    try { _udpListen?.Dispose(); } catch { }
    try { _udpProbe?.Dispose(); } catch { }
    foreach (var l in _links.Values) l.Close("shutdown");
  }
}
