/*
 * Sets up and runs one encrypted peer connection over TCP. Handshake exchanges Hellos, derives
 * per-direction AES-GCM keys with ECDH and HKDF, checks a pairing code, and returns a
 * HandshakeResult. After an Ok result, Start launches a send thread, a receive thread and a
 * one-second heartbeat. Send and SendBulk feed two queues guarded by _qGate; SendLoop drains them
 * into sealed, length-prefixed frames, and RecvLoop opens frames, answers pings and raises
 * Message. Seal and Open each advance a per-direction counter that forms the GCM nonce, so both
 * sides must seal and open frames in the same order. Close runs only once, tears down the socket
 * and queues, and raises Disconnected.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Many.Core;

/// <summary>
/// One authenticated, encrypted link to a peer.
///
/// Handshake (runs once over the raw socket):
///   1. Both sides send a Hello and read the other's.
///   2. ECDH P-256 over the two ephemeral public keys.
///   3. Keys are derived from the shared secret and a hash of both Hellos, the main's first.
///      The direction is bound into HKDF's `info`, which stops either side from reflecting
///      its own frames back as valid traffic.
///   4. Each side sends its device name sealed under those keys. It is only used as a label.
///   5. The pairing code is stretched with PBKDF2 (salt = the main's device id) and mixed into
///      a second derivation; both sides prove it by encrypting a fixed token with the result,
///      the dialling side first: the accepting side sends its proof only once that one opens.
///      A wrong code fails here (GCM can't be opened).
///
/// Transport: 4-byte length-prefixed frames, AES-256-GCM with a per-direction 64-bit
/// counter as the nonce. Because TCP and GCM both guarantee order, a replayed frame
/// decrypts to the WRONG counter and is rejected; an attacker who can only record past
/// traffic gains nothing from it.
/// </summary>
public sealed class SecureLink : IDisposable
{
    /// <summary>
    /// Both sides must carry the same value; the Handshake refuses a peer whose Hello reports any
    /// other number.
    /// </summary>
    public const int Version = 2;
    /// <summary>
    /// Upper bound on a sealed record, including its 16-byte tag, that RecvLoop accepts; a larger
    /// length prefix throws IOException and closes the link.
    /// </summary>
    private const int MaxFrame = 1024 * 1024;

    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    /// <summary>
    /// Both are null until the pairing proof keys exist; Seal and Open dereference them without
    /// checks, so neither may run before that point.
    /// </summary>
    private AesGcm? _tx, _rx;
    /// <summary>
    /// GCM nonce counters, one per direction. Each starts at 0 for the handshake proof and keeps
    /// counting through the record stream.
    /// </summary>
    private long _txCounter, _rxCounter;
    private Thread? _sendThread, _recvThread;
    private Timer? _heart;
    public Hello? Peer { get; private set; }
    /// <summary>
    /// Stays -1 until the first Pong arrives; after that it holds the round trip of the latest
    /// echoed ping in milliseconds.
    /// </summary>
    public int RttMs { get; private set; } = -1;
    public string CloseReason { get; private set; } = "";
    public DateTime Since { get; } = DateTime.Now;
    public IPEndPoint Remote { get; }
    public bool Outgoing { get; }

    public event Action<SecureLink, byte[]>? Message;
    public event Action<SecureLink>? Disconnected;

    /// <summary>
    /// Sent in place of a sealed proof when no code is available; the other side compares the raw
    /// frame against it before trying to open it.
    /// </summary>
    private static readonly byte[] NoPair = Encoding.ASCII.GetBytes("NOPAIR");
    private static readonly byte[] AuthToken = Encoding.ASCII.GetBytes("MANY1");
    /// <summary>
    /// Idle limit for the heartbeat: the link closes when no frame has been opened for longer than
    /// this many milliseconds.
    /// </summary>
    public static int TimeoutMs = 6000;
    /// <summary>PBKDF2 for the pairing code costs 60k iterations and runs on every
    /// handshake, so the result is cached on the main's id and the code: re-pairing
    /// against the same peer must not put that cost back on the admission path.</summary>
    private static readonly ConcurrentDictionary<string, byte[]> PinKeyCache = new();

    /// <summary>
    /// Tunes the socket before taking its stream, so every later read and write uses these options.
    /// </summary>
    public SecureLink(TcpClient tcp, bool outgoing)
    {
        _tcp = tcp;
        Outgoing = outgoing;
        Remote = (IPEndPoint)tcp.Client.RemoteEndPoint!;
        Tune(tcp.Client);
        _stream = tcp.GetStream();
    }

    /// <summary>
    /// NoDelay sends small input frames immediately instead of letting them wait to be coalesced.
    /// </summary>
    public static void Tune(Socket s)
    {
        s.NoDelay = true;
        s.SendBufferSize = 128 * 1024;
        s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        // Windows defaults to ~2 HOURS before a half-open TCP (peer rebooted, cable pulled)
        // notices, during which our ping timer happily keeps writing into the kernel buffer
        // and the session sits there looking alive while carrying nothing. These knobs are
        // platform specific, so they are allowed to refuse.
        try
        {
            // These values are in seconds: 3 s idle before the first probe, then probes 1 s apart,
            // and 5 failures drop the connection, roughly eight seconds in all.
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 3);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1);
            s.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 5);
        }
        catch { }
    }

    /// <summary>
    /// Runs on a worker thread and BLOCKS until keys are agreed. The peer's Hello ends up in Peer.
    /// `codeFor` is consulted once the peer's role, id and name are known; returning null
    /// or empty sends NOPAIR and ends the attempt with NeedPairing.
    /// </summary>
    public HandshakeResult Handshake(Settings me, Func<Hello, string?> codeFor, out string detail)
    {
        // Results: Failed for a non-Many port, a version mismatch or a late error; SameRole;
        // NeedPairing when either side has no code; WrongCode; Retry for errors before the peer's
        // Hello or the keys are in place; Ok.
        detail = "";
        try
        {
            // Bounded reads while still on the raw socket: a stalled connector or a peer
            // withholding its Hello fails only this attempt, and the fresh ECDH keys make a
            // timed-out attempt impossible to confuse with the next. NEVER keep these
            // timeouts on the encrypted record stream: there an expired read is undecidable.
            _stream.ReadTimeout = 5000;
            _stream.WriteTimeout = 5000;
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            // Random bytes that only change the serialized Hello, and so the transcript hash, for
            // each attempt.
            byte[] nonce = RandomNumberGenerator.GetBytes(16);
            var mine = new Hello(Protocol.Magic, Version, me.DeviceId, "", me.Role,
                                 Convert.ToBase64String(ecdh.PublicKey.ExportSubjectPublicKeyInfo()),
                                 Convert.ToBase64String(nonce));
            byte[] mineBytes = JsonSerializer.SerializeToUtf8Bytes(mine);
            WriteFrame(mineBytes);

            // Both sides write their Hello before reading, so neither blocks waiting for the other
            // to speak first; 4096 bytes bounds what a Hello may take.
            byte[] theirBytes = ReadFrame(4096);
            var theirs = JsonSerializer.Deserialize<Hello>(theirBytes);
            // A null result or a missing magic value ends the attempt before Peer is set.
            if (theirs == null || theirs.MachineName != Protocol.Magic)
            {
                detail = "this port is not a Many peer";
                return HandshakeResult.Failed;
            }
            Peer = theirs;
            // Peer is already set here, so an exception from now on is reported as Failed rather
            // than Retry.
            if (theirs.Version != Version)
            {
                detail = $"protocol {theirs.Version} from a Many build for protocol {Version}; install the same Many on both PCs";
                return HandshakeResult.Failed;
            }
            if (theirs.role == me.Role)
            {
                // Two mains (or two assistants) cannot share a screen; refusing here also
                // guarantees the key order below is decided, instead of equal.
                detail = "both PCs are set to the same role";
                return HandshakeResult.SameRole;
            }

            // Imports the peer's key only to feed the agreement; a malformed key throws and is
            // handled by the outer catch.
            using var peer = ECDiffieHellman.Create();
            peer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(theirs.PublicKey), out _);
            // Raw agreement with no KDF applied; HKDF below turns it into keys.
            byte[] shared = ecdh.DeriveRawSecretAgreement(peer.PublicKey);

            // Hash both Hellos with the main's first, so both sides agree on the salt, and put
            // the direction into `info`: each direction gets its own key, so no nonce is
            // reused under one key and a reflected frame fails authentication.
            byte[] mainWire = me.Role == Role.MainPc ? mineBytes : theirBytes;
            byte[] relayWire = me.Role == Role.MainPc ? theirBytes : mineBytes;
            var infoOut = Encoding.ASCII.GetBytes(me.Role == Role.MainPc ? "main->assistant" : "assistant->main");
            var infoIn = Encoding.ASCII.GetBytes(me.Role == Role.MainPc ? "assistant->main" : "main->assistant");

            // First argument is the HASH, not the salt. With no salt the extract step
            // skips HMAC entirely and uses the raw IKM as the PRK, which is a shared secret
            // being fed to a MAC as though it were a key.
            byte[] prk = HKDF.Extract(HashAlgorithmName.SHA256, shared, SHA256.HashData([.. mainWire, .. relayWire]));
            byte[] outKey = HKDF.Expand(HashAlgorithmName.SHA256, prk, 32, infoOut);
            byte[] inKey = HKDF.Expand(HashAlgorithmName.SHA256, prk, 32, infoIn);
            // The raw secret and PRK are wiped once both direction keys exist; they are not needed
            // again.
            CryptographicOperations.ZeroMemory(shared);
            CryptographicOperations.ZeroMemory(prk);

            // ---- device-name exchange ----
            // Each side seals its name under its own direction key, once, with a zero nonce.
            // Until the code is proven the name is not authenticated: only ever a label.
            WriteFrame(SealOnce(outKey, Encoding.UTF8.GetBytes(me.DeviceName)));
            {
                // Only the first 512 bytes of a name frame are accepted. A frame that fails to
                // open throws and ends the handshake.
                var nameBytes = OpenOnce(inKey, ReadFrame(512));
                string peerName = Encoding.UTF8.GetString(nameBytes);
                // An empty name or one longer than 64 characters falls back to the peer's id, so
                // Peer.name is never empty at this point.
                Peer = theirs with { name = peerName.Length > 0 && peerName.Length <= 64 ? peerName : theirs.id };
                theirs = Peer;
            }

            // The callback sees the peer's role, id and label, but the label is unproven until the
            // proof exchange succeeds.
            string? code = codeFor(theirs);
            if (string.IsNullOrEmpty(code))
            {
                WriteFrame(NoPair);
                detail = "not paired with this PC yet";
                return HandshakeResult.NeedPairing;
            }
            // Both sides pick the main's id, so the cache key and the PBKDF2 salt agree on either
            // end.
            string mainId = me.Role == Role.MainPc ? me.DeviceId : theirs.id;
            // The NUL separator keeps an id/code pair from colliding with another whose
            // concatenation is the same.
            byte[] pinKey = PinKeyCache.GetOrAdd(mainId + "\u0000" + code,
                _ => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes("many:pin:" + mainId), 60_000, HashAlgorithmName.SHA256, 32));

            // Recomputes the same agreement, since the first copy was zeroed above.
            byte[] shared2 = ecdh.DeriveRawSecretAgreement(peer.PublicKey);
            byte[] th2 = SHA256.HashData([.. mainWire, .. relayWire]);
            // The input key material is the ECDH secret followed by the stretched code, so these
            // keys match only when both sides used the same code.
            byte[] prk2 = HKDF.Extract(HashAlgorithmName.SHA256, [.. shared2, .. pinKey], th2);
            byte[] pinMain = HKDF.Expand(HashAlgorithmName.SHA256, prk2, 32, Encoding.ASCII.GetBytes("ok:main->asst"));
            byte[] pinAsst = HKDF.Expand(HashAlgorithmName.SHA256, prk2, 32, Encoding.ASCII.GetBytes("ok:asst->main"));
            // The main sends with pinMain and the assistant receives with it; the same holds for
            // pinAsst in the other direction. These keys also carry all later traffic.
            _tx = new AesGcm(me.Role == Role.MainPc ? pinMain : pinAsst, 16);
            _rx = new AesGcm(me.Role == Role.MainPc ? pinAsst : pinMain, 16);
            CryptographicOperations.ZeroMemory(shared2);
            CryptographicOperations.ZeroMemory(prk2);

            // Only the dialler speaks first, so its proof uses tx counter 0 and the acceptor opens
            // it with rx counter 0.
            if (Outgoing) WriteFrame(Seal(AuthToken));
            byte[] proof = ReadFrame(256);
            // NOPAIR is checked before decryption because it is a plain frame that would fail
            // authentication.
            if (proof.AsSpan().SequenceEqual(NoPair))
            {
                detail = "rejected by this PC";
                return HandshakeResult.NeedPairing;
            }
            byte[] got;
            // A failed open still advanced _rxCounter, but the attempt ends right after, so the
            // counter is never used again.
            try { got = Open(proof); }
            catch (Exception)
            {
                // The dialler is answered with a frame no code opens, so it still learns its code was wrong.
                if (!Outgoing) try { WriteFrame(RandomNumberGenerator.GetBytes(AuthToken.Length + 16)); } catch { }
                detail = "wrong pairing code"; return HandshakeResult.WrongCode;
            }
            // Opening with the right key yet a different plaintext is also treated as a wrong
            // code.
            if (!got.AsSpan().SequenceEqual(AuthToken)) { detail = "wrong pairing code"; return HandshakeResult.WrongCode; }
            // The acceptor answers only after the dialler's proof has opened, so it does not
            // reveal a proof to a dialler holding a wrong code.
            if (!Outgoing) WriteFrame(Seal(AuthToken));
            // AEAD is proven, so move to long, untimed reads for the record stream.
            _stream.ReadTimeout = Timeout.Infinite;
            _stream.WriteTimeout = 5000;
            return HandshakeResult.Ok;
        }
        catch (Exception e)
        {
            detail = e is IOException || e is SocketException ? "connection dropped during pairing" : e.Message;
            // Retry covers failures before both the Hello and the keys are in place; anything
            // later is Failed.
            return Peer == null || _tx == null ? HandshakeResult.Retry : HandshakeResult.Failed;
        }
    }

    /// <summary>
    /// Must run only after Handshake returned Ok, since the loops seal and open with _tx and _rx.
    /// </summary>
    public void Start()
    {
        // Resets the idle clock so that time spent in the handshake does not count toward the
        // heartbeat timeout.
        _lastRx = Environment.TickCount64;
        _sendThread = new Thread(SendLoop) { IsBackground = true, Name = "Many send", Priority = ThreadPriority.AboveNormal };
        _recvThread = new Thread(RecvLoop) { IsBackground = true, Name = "Many recv", Priority = ThreadPriority.AboveNormal };
        _sendThread.Start();
        _recvThread.Start();
        // The first tick comes one second after start and then every second; each tick either
        // closes the link for idleness or sends a ping.
        _heart = new Timer(_ =>
        {
            if (_closed) return;
            // With TimeoutMs at 6000, a link whose last opened frame is 6001 ms old closes with
            // "no traffic for 6 s".
            if (Environment.TickCount64 - Interlocked.Read(in _lastRx) > TimeoutMs)
            {
                Close($"no traffic for {TimeoutMs / 1000} s");
                return;
            }
            // The ping carries the local tick count, which the peer echoes in a Pong for RttMs.
            Send(MessageCodec.Ping(Environment.TickCount64));
        }, null, 1000, 1000);
    }

    // ---- outbound -------------------------------------------------------------

    private readonly object _qGate = new();
    /// <summary>
    /// Drained completely on every pass of SendLoop, ahead of any bulk frame.
    /// </summary>
    private readonly List<byte[]> _queue = new();            // input + control
    private readonly AutoResetEvent _qSignal = new(false);

    // Files and clipboards share the record stream but NOT the input queue: megabytes
    // of bulk data must not make input frames wait behind them.
    //
    // Two queues with a byte cap decide their own order: control traffic drains ahead of
    // bulk, bulk may wait behind input but never through a burst of it, and the cap gives
    // a producer backpressure instead of an unbounded queue.
    private readonly Queue<byte[]> _bulk = new();
    /// <summary>
    /// Sum of message lengths waiting in _bulk; SendBulk blocks on it and SendLoop subtracts as it
    /// dequeues.
    /// </summary>
    private long _bulkBytes;
    private long _lastInput, _lastBulk;          // unit: ms (Environment.TickCount64)
    /// <summary>
    /// SendBulk waits only while the total is strictly above this, so one message may push the
    /// queue past 2 MiB.
    /// </summary>
    private const long BulkCap = 2 * 1024 * 1024;

    /// <summary>
    /// Queue an input or control frame. Non-blocking.
    /// A pending Move is superseded by the next Move instead of queued behind it: if the
    /// socket is slow, the operator wants to be at the LATEST position, not walked through
    /// every one they passed. This bounds memory without dropping anything that matters.
    /// </summary>
    public void Send(byte[] msg)
    {
        // After Close, frames are dropped silently rather than queued.
        if (_closed) return;
        // Only a MoveAbs that directly follows another at the tail replaces it; a MoveAbs behind
        // any other frame is appended, keeping clicks between positions.
        lock (_qGate)
        {
            // Coalesce pointer motion ONLY: a MouseDown must be followed by its MouseUp.
            if (msg[0] == (byte)Msg.MoveAbs && _queue.Count > 0 && _queue[^1][0] == (byte)Msg.MoveAbs)
                _queue[^1] = msg;
            else
                _queue.Add(msg);
        }
        // Signalled outside the lock, which wakes SendLoop if it is waiting.
        _qSignal.Set();
    }

    /// <summary>
    /// Only these four types count as input for bulk pacing; Ping, Pong and other control frames do
    /// not.
    /// </summary>
    private static bool IsInput(byte t) =>
        t == (byte)Msg.Key || t == (byte)Msg.MoveAbs || t == (byte)Msg.Button || t == (byte)Msg.Wheel;
    /// <summary>Bulk: the shared folder's file content. Capped; waits for room rather than growing.</summary>
    public bool SendBulk(byte[] msg)
    {
        // Blocks the caller, rechecking every 500 ms or on a pulse from SendLoop or Close, and
        // returns false if the link closes while it waits.
        lock (_qGate)
        {
            while (!_closed && _bulkBytes > BulkCap) Monitor.Wait(_qGate, 500);
            if (_closed) return false;
            _bulk.Enqueue(msg);
            _bulkBytes += msg.Length;
        }
        _qSignal.Set();
        return true;
    }

    /// <summary>
    /// Reads under the lock so the value matches what SendLoop has dequeued.
    /// </summary>
    public long BulkQueued { get { lock (_qGate) return _bulkBytes; } }
    /// <summary>
    /// Written by RecvLoop and read by the heartbeat timer, hence the Interlocked access.
    /// </summary>
    private long _lastRx = Environment.TickCount64;

    /// <summary>
    /// Sole caller of Seal after the handshake, so _txCounter only advances on this thread and
    /// nonces follow the write order.
    /// </summary>
    private void SendLoop()
    {
        var batch = new List<byte[]>();
        var wire = new MemoryStream();
        byte[] hdr = new byte[4];
        try
        {
            // The loop also ends on an exception, which closes the link.
            while (!_closed)
            {
                bool pending;
                lock (_qGate) { pending = _queue.Count > 0 || _bulk.Count > 0; }
                // Waits up to 500 ms for work, so a closed flag is seen within that time even
                // without a signal.
                if (!pending) _qSignal.WaitOne(500);
                long now = Environment.TickCount64;
                lock (_qGate)
                {
                    // Takes the whole input queue at once; later Sends land in a fresh list on the
                    // next pass.
                    batch.AddRange(_queue);
                    _queue.Clear();
                    // Sent input stamps _lastInput, as RecvLoop does for received input, so
                    // activity in either direction slows bulk.
                    foreach (var m in batch) if (IsInput(m[0])) _lastInput = now;
                    // Input and control drain to EMPTY first. Then at most ONE bulk frame
                    // goes, and while input is active only one every 25 ms.
                    bool input = now - Interlocked.Read(ref _lastInput) < 400;
                    // With input seen 100 ms ago and the last bulk frame 10 ms ago, no bulk goes
                    // this pass; at 25 ms one frame is added. Without recent input, one bulk frame
                    // goes every pass.
                    if (_bulk.Count > 0 && (!input || now - _lastBulk >= 25))
                    {
                        // Bulk bytes are released here, before sealing, so a producer may refill
                        // while this batch is written.
                        var b = _bulk.Dequeue(); _bulkBytes -= b.Length; _lastBulk = now;
                        batch.Add(b);
                        // Wakes producers blocked in SendBulk now that there may be room.
                        Monitor.PulseAll(_qGate);
                    }
                }
                // The short sleep keeps the loop from spinning while bulk is held back by pacing.
                if (batch.Count == 0) { Thread.Sleep(5); continue; }   // nothing to send yet
                wire.SetLength(0);
                foreach (var m in batch)
                {
                    // Sealing happens in batch order, matching the order the frames are written,
                    // which the receiver's counter relies on.
                    byte[] sealedFrame = Seal(m);
                    BinaryPrimitives.WriteInt32LittleEndian(hdr, sealedFrame.Length);
                    wire.Write(hdr);
                    wire.Write(sealedFrame);
                }
                batch.Clear();
                // One write per batch; for example a 10-byte message becomes a 26-byte sealed
                // frame plus a 4-byte header, 30 bytes on the wire.
                _stream.Write(wire.GetBuffer(), 0, (int)wire.Length);
            }
        }
        catch (Exception e) { Close("send: " + e.Message); }
    }

    /// <summary>
    /// Sole caller of Open after the handshake; any read, length or authentication failure closes
    /// the link.
    /// </summary>
    private void RecvLoop()
    {
        try
        {
            while (!_closed)
            {
                // Open throws on a frame that fails authentication under the expected counter,
                // which ends the loop.
                byte[] m = Open(ReadFrame(MaxFrame));
                // Any frame that opens counts as traffic, including empty ones and pongs.
                Interlocked.Exchange(ref _lastRx, Environment.TickCount64);
                // Empty frames only refresh the idle clock; they carry no type byte to dispatch.
                if (m.Length == 0) continue;
                if (IsInput(m[0])) Interlocked.Exchange(ref _lastInput, Environment.TickCount64);
                switch ((Msg)m[0])
                {
                    // Echoes the sender's tick value unchanged, so the round trip is measured on
                    // the sender's own clock.
                    case Msg.Ping: Send(MessageCodec.Pong(MessageCodec.ReadLong(m))); break;
                    // For example, a ping stamped at tick 10000 returning at tick 10042 sets RttMs
                    // to 42.
                    case Msg.Pong: RttMs = (int)(Environment.TickCount64 - MessageCodec.ReadLong(m)); break;
                    default:
                        // An exception here must not look like a broken connection: the peer
                        // would sever a perfectly good link over one bad message. Log it and
                        // keep reading.
                        try { Message?.Invoke(this, m); } catch (Exception e) { Log.Error($"handler msg {(Msg)m[0]}: {e}"); }
                        break;
                }
            }
        }
        catch (Exception e) { Close(e is CryptographicException ? "authentication failed (corrupt or forged frame), closed" : "recv: " + e.Message); }
    }

    // ---- crypto ---------------------------------------------------------------

    /// <summary>Single-message seal with a zero nonce; the tag follows the ciphertext.</summary>
    private static byte[] SealOnce(byte[] key, byte[] plain)
    {
        // The key is used for exactly one seal per direction, so a fixed zero nonce never repeats
        // under it.
        using var g = new AesGcm(key, 16);
        var frame = new byte[plain.Length + 16];
        // Output layout: ciphertext of the same length as the input, followed by the 16-byte tag.
        g.Encrypt(new byte[12], plain, frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length));
        return frame;
    }
    private static byte[] OpenOnce(byte[] key, byte[] frame)
    {
        using var g = new AesGcm(key, 16);
        // Splits the frame as SealOnce built it: the last 16 bytes are the tag.
        var plain = new byte[frame.Length - 16];
        g.Decrypt(new byte[12], frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length), plain);
        return plain;
    }

    /// <summary>
    /// Callers must seal frames in the order they will be written; the counter is advanced with no
    /// lock.
    /// </summary>
    private byte[] Seal(byte[] plain)
    {
        Span<byte> nonce = stackalloc byte[12];
        // The first four nonce bytes stay zero and the counter fills the last eight: counter 5
        // gives bytes 4 to 11 as 05 followed by seven zeros.
        BinaryPrimitives.WriteInt64LittleEndian(nonce[4..], _txCounter++);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        _tx!.Encrypt(nonce, plain, cipher, tag);
        var frame = new byte[plain.Length + 16];
        cipher.CopyTo(frame, 0);
        tag.CopyTo(frame, plain.Length);
        return frame;
    }

    /// <summary>
    /// Expects frames in seal order: the counter advances even when decryption fails.
    /// </summary>
    private byte[] Open(byte[] frame)
    {
        // A frame shorter than a tag cannot hold one, so it is rejected before the counter moves.
        if (frame.Length < 16) throw new CryptographicException("short frame");
        Span<byte> nonce = stackalloc byte[12];
        BinaryPrimitives.WriteInt64LittleEndian(nonce[4..], _rxCounter++);
        var plain = new byte[frame.Length - 16];
        _rx!.Decrypt(nonce, frame.AsSpan(0, plain.Length), frame.AsSpan(plain.Length), plain);
        return plain;
    }

    // ---- framing --------------------------------------------------------------

    private void WriteFrame(byte[] payload)
    {
        // Header and payload go out in one write, so the prefix is not sent separately.
        var buf = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buf, payload.Length);
        payload.CopyTo(buf, 4);
        _stream.Write(buf);
    }

    /// <summary>
    /// The max check comes before allocation, so a hostile length cannot force a large buffer.
    /// </summary>
    private byte[] ReadFrame(int max)
    {
        Span<byte> hdr = stackalloc byte[4];
        // ReadExactly throws when the stream ends mid-frame, which ends the handshake or RecvLoop.
        _stream.ReadExactly(hdr);
        int len = BinaryPrimitives.ReadInt32LittleEndian(hdr);
        // Negative lengths are refused as well, since the prefix is read as a signed 32-bit value.
        if (len < 0 || len > max) throw new IOException($"bad frame length {len}");
        var buf = new byte[len];
        _stream.ReadExactly(buf);
        return buf;
    }

    // ---- teardown -------------------------------------------------------------

    private volatile bool _closed;
    /// <summary>
    /// Volatile so that the loops and timer see Close's flag without taking the lock.
    /// </summary>
    public bool Closed => _closed;

    /// <summary>
    /// Safe to call from any thread; the first call wins and later calls return at once.
    /// </summary>
    public void Close(string reason)
    {
        // Setting the flag under _qGate orders it with SendBulk's wait check, so a waiting
        // producer sees it on the pulse below.
        lock (_qGate) { if (_closed) return; _closed = true; }
        CloseReason = reason;
        try { _heart?.Dispose(); } catch { }
        // Shutting the socket unblocks RecvLoop's pending read, whose own Close call then returns
        // early.
        try { _tcp.Client.Shutdown(SocketShutdown.Both); } catch { }
        try { _tcp.Close(); } catch { }
        // Wakes SendLoop so it sees the flag instead of sleeping out its 500 ms wait.
        _qSignal.Set();
        // Pending bulk is discarded, and any SendBulk caller wakes and returns false.
        lock (_qGate) { _bulk.Clear(); _bulkBytes = 0; Monitor.PulseAll(_qGate); }
        // Only links that completed key setup are logged, so failed handshakes stay quiet here.
        if (Peer != null && _tx != null)
            Log.Info($"disconnected {Peer.name} ({Remote.Address}) {reason}");
        // Handler exceptions are swallowed, so a faulty subscriber cannot stop teardown.
        try { Disconnected?.Invoke(this); } catch { }
    }

    /// <summary>
    /// Dispose is the same as Close with the reason "shutdown".
    /// </summary>
    public void Dispose() => Close("shutdown");
}
