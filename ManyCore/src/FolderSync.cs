using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace Many.Core;

/// <summary>
/// Keeps the shared folder the same on every linked PC. When a link comes up each side offers
/// what it has, and the other sends back every file that the offer lacks or holds older; a file
/// created or changed later is sent to every linked PC. The newer copy wins; deletions are not
/// carried over. Content travels as bulk records in pieces and is put in place once complete.
/// </summary>
public sealed class FolderSync : IDisposable
{
    private const int Piece = 64 * 1024;            // small, so input frames wait little between pieces
    private const int OfferPiece = 256 * 1024;      // an offer goes in records well under SecureLink's 1 MiB frame
    private const string PartSuffix = ".many-part";

    private sealed record Entry(string p, long s, long m);

    private readonly PeerManager _peers;
    private readonly string _root;
    private readonly object _gate = new();
    private readonly Dictionary<string, (long size, long mtime)> _known = [];
    private readonly BlockingCollection<(SecureLink link, string rel)> _outbox = new();
    private readonly ConditionalWeakTable<SecureLink, Dictionary<string, long>> _offers = new();
    private Timer? _scan;
    private Thread? _sender;
    private volatile bool _disposed;

    public FolderSync(Settings s, PeerManager peers)
    {
        _peers = peers;
        _root = Path.GetFullPath(s.SharedFolder);
        Directory.CreateDirectory(_root);
        peers.LinkUp += OnLinkUp;
    }

    public void Start()
    {
        // What is here now is offered when a link comes up; only later changes are pushed.
        lock (_gate) foreach (var e in Files()) _known[e.p] = (e.s, e.m);
        _sender = new Thread(SendLoop) { IsBackground = true, Name = "Many folder sync" };
        _sender.Start();
        _scan = new Timer(_ => Scan(), null, 2000, 2000);
    }

    private void OnLinkUp(SecureLink l)
    {
        l.Message += OnMessage;
        // The offer goes in pieces that each fit a frame; an empty piece ends it. Each entry is
        // serialized once, and its JSON (ASCII, as the serializer escapes) measures the piece.
        var piece = new List<string>();
        var bytes = 0;
        void SendPiece() { l.Send(MessageCodec.Text(Msg.FileOffer, "[" + string.Join(",", piece) + "]")); piece.Clear(); bytes = 0; }
        foreach (var e in FilesOrNone())
        {
            var json = JsonSerializer.Serialize(e);
            if (bytes + json.Length + 1 > OfferPiece) SendPiece();
            piece.Add(json);
            bytes += json.Length + 1;
        }
        if (piece.Count > 0) SendPiece();
        SendPiece();
    }

    private void OnMessage(SecureLink l, byte[] m)
    {
        if (_disposed) return;
        if (m[0] == (byte)Msg.FileOffer)
        {
            var piece = JsonSerializer.Deserialize<List<Entry>>(MessageCodec.Text(m))!;
            var theirs = _offers.GetOrCreateValue(l);
            foreach (var e in piece) theirs[e.p] = e.m;
            if (piece.Count > 0) return;
            _offers.Remove(l);
            foreach (var e in FilesOrNone())
                if (!theirs.TryGetValue(e.p, out var their) || their < e.m) _outbox.Add((l, e.p));
        }
        else if (m[0] == (byte)Msg.FileChunk) Receive(l, m);
    }

    /// <summary>The folder's files, with paths relative to it and '/' between folders.</summary>
    private List<Entry> Files() =>
        new DirectoryInfo(_root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => !f.Name.EndsWith(PartSuffix))
            .Select(f => new Entry(Path.GetRelativePath(_root, f.FullName).Replace('\\', '/'), f.Length, f.LastWriteTimeUtc.Ticks))
            .ToList();

    /// <summary>Files(), or none while the folder cannot be read (removed, say).</summary>
    private List<Entry> FilesOrNone()
    {
        try { return Files(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("shared folder: " + e.Message); return []; }
    }

    /// <summary>Null for a name that would land outside the folder.</summary>
    private string? Resolve(string rel)
    {
        var full = Path.GetFullPath(Path.Combine(_root, rel));
        return full.StartsWith(_root + Path.DirectorySeparatorChar) && !full.EndsWith(PartSuffix) ? full : null;
    }

    private void Scan()
    {
        var changed = new List<string>();
        lock (_gate)
        {
            List<Entry> now;
            try { now = Files(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn("shared folder: " + e.Message); return; }
            foreach (var e in now)
                if (!_known.TryGetValue(e.p, out var k) || k != (e.s, e.m)) { _known[e.p] = (e.s, e.m); changed.Add(e.p); }
            foreach (var gone in _known.Keys.Except(now.Select(e => e.p)).ToList()) _known.Remove(gone);
        }
        foreach (var rel in changed)
            foreach (var l in _peers.Links) _outbox.Add((l, rel));
    }

    private void SendLoop()
    {
        while (!_disposed)
            if (_outbox.TryTake(out var item, 500) && !item.link.Closed) SendFile(item.link, item.rel);
    }

    // Chunk: tag, name length (u16), name, time (ticks, UTC), size, offset, then the bytes.
    private void SendFile(SecureLink link, string rel)
    {
        var full = Resolve(rel);
        if (full == null) return;
        try
        {
            using var f = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var name = Encoding.UTF8.GetBytes(rel);
            long mtime = File.GetLastWriteTimeUtc(full).Ticks, size = f.Length, offset = 0;
            var buf = new byte[Piece];
            do
            {
                var n = f.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
                var head = 3 + name.Length + 24;
                var chunk = new byte[head + n];
                chunk[0] = (byte)Msg.FileChunk;
                BinaryPrimitives.WriteUInt16LittleEndian(chunk.AsSpan(1), (ushort)name.Length);
                name.CopyTo(chunk, 3);
                BinaryPrimitives.WriteInt64LittleEndian(chunk.AsSpan(3 + name.Length), mtime);
                BinaryPrimitives.WriteInt64LittleEndian(chunk.AsSpan(11 + name.Length), size);
                BinaryPrimitives.WriteInt64LittleEndian(chunk.AsSpan(19 + name.Length), offset);
                buf.AsSpan(0, n).CopyTo(chunk.AsSpan(head));
                if (_disposed || !link.SendBulk(chunk)) return;
                offset += n;
                if (n == 0) break;
            } while (offset < size);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Still being written, most likely: forget it, so the next scan sends it again.
            Log.Warn($"shared folder: {rel} not sent: {e.Message}");
            lock (_gate) _known.Remove(rel);
        }
    }

    private void Receive(SecureLink from, byte[] m)
    {
        int len = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(1));
        var rel = Encoding.UTF8.GetString(m, 3, len);
        long mtime = BinaryPrimitives.ReadInt64LittleEndian(m.AsSpan(3 + len));
        long size = BinaryPrimitives.ReadInt64LittleEndian(m.AsSpan(11 + len));
        long offset = BinaryPrimitives.ReadInt64LittleEndian(m.AsSpan(19 + len));
        var data = m.AsSpan(27 + len);
        var full = Resolve(rel);
        if (full == null) return;
        var part = full + PartSuffix;
        try
        {
            if (offset == 0)
            {
                // The newer copy wins: a copy here that is as new or newer turns the whole file away.
                if (File.Exists(full) && File.GetLastWriteTimeUtc(full).Ticks >= mtime) return;
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                using var f = new FileStream(part, FileMode.Create, FileAccess.Write);
                f.Write(data);
            }
            else
            {
                // No partial file: this file was turned away, or an earlier piece went missing.
                if (!File.Exists(part)) return;
                using var f = new FileStream(part, FileMode.Open, FileAccess.Write);
                if (f.Length != offset) { f.Dispose(); File.Delete(part); return; }
                f.Seek(0, SeekOrigin.End);
                f.Write(data);
            }
            if (offset + data.Length < size) return;
            lock (_gate)
            {
                File.Move(part, full, overwrite: true);
                File.SetLastWriteTimeUtc(full, new DateTime(mtime, DateTimeKind.Utc));
                _known[rel] = (size, mtime);
            }
            Log.Info($"shared folder: received {rel} from {from.Peer?.name}");
            // Passed on to the other linked PCs, which the sender may not reach itself.
            foreach (var l in _peers.Links) if (l != from) _outbox.Add((l, rel));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Warn($"shared folder: {rel} not received: {e.Message}"); }
    }

    public void Dispose()
    {
        _disposed = true;
        _scan?.Dispose();
        _peers.LinkUp -= OnLinkUp;
        foreach (var l in _peers.Links) l.Message -= OnMessage;
        _sender?.Join(1000);
    }
}
