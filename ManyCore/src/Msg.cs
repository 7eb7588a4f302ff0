namespace Many.Core;

/// <summary>
/// Wire messages; the first byte of every record says which.
///   1–3   ping / pong / screens
///   4     enter (x, y)
///   5     leave
///   6     move (x, y)
///   7     button (which, down)
///   8     wheel (delta, horizontal)
///   9     key (vk, scan, extended, up)
///   10    text (utf8)
///   11    release-all
///   12    status (utf8)
///   13    config — peer receives input on/off
///   14    file offer (JSON: a piece of the shared folder's files; an empty piece ends the offer)
///   15    file chunk (name, time, size, offset, bytes)
/// </summary>
public enum Msg : byte
{
    /// <summary>
    /// Values travel on the wire and each follows the one before, so inserting a member renumbers
    /// every later one.
    /// </summary>
    Ping = 1, Pong, Screens,
    Enter, Leave, MoveAbs, Button, Wheel, Key, Text, ReleaseAll, Status, Config,
    FileOffer, FileChunk,
}
