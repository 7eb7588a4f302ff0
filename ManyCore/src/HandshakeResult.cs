/*
 * The possible handshake outcomes; the window shows any result but Ok beside a main.
 */
namespace Many.Core;

public enum HandshakeResult { Ok, Failed, Retry, SameRole, NeedPairing, WrongCode, Replaced }
