using System.Collections.Concurrent;

namespace Many.Core;

/// <summary>A node heard by discovery or met in a handshake.</summary>
public sealed class SeenPeer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Role Role { get; set; }
    public int Port { get; set; }
    /// <summary>Address → when it was last heard from there.</summary>
    public ConcurrentDictionary<string, DateTime> Addresses { get; } = new();
    public DateTime LastSeen { get; set; }
    public string? LastGoodAddress { get; set; }
    /// <summary>Environment.TickCount64 before which the node is not dialled again.</summary>
    public long NextTry { get; set; }
    public HandshakeResult LastResult { get; set; }
    public string LastDetail { get; set; } = "";
}
