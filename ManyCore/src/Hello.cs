namespace Many.Core;

/// <summary>
/// Pairing lookups match on id; name is what gets stored as the host name.
/// </summary>
public sealed record Hello(string MachineName, int Version, string id, string name, Role role, string PublicKey, string Nonce);
