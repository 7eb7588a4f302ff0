using System.Buffers.Binary;
using System.Text;

namespace Many.Core;

/// <summary>Byte layouts shared by both peers. Little-endian, no alignment surprises.</summary>
public static class MessageCodec
{
    /// <summary>
    /// Layout is 9 bytes: the tag, then the Int64 at offset 1, which ReadLong reads back.
    /// </summary>
    public static byte[] Ping(long t)
    {
        var b = new byte[9];
        b[0] = (byte)Msg.Ping;
        BinaryPrimitives.WriteInt64LittleEndian(b.AsSpan(1), t);
        return b;
    }

    /// <summary>
    /// Same 9-byte layout as Ping with only the tag changed, so ReadLong decodes either.
    /// </summary>
    public static byte[] Pong(long t) { var b = Ping(t); b[0] = (byte)Msg.Pong; return b; }

    public static byte[] PositionMessage(Msg m, int x, int y)
    {
        var b = new byte[9];
        b[0] = (byte)m;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), x);
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(5), y);
        return b;
    }

    public static byte[] Button(byte btn, bool down) => [(byte)Msg.Button, btn, (byte)(down ? 1 : 0)];

    public static byte[] Wheel(short delta, bool horizontal)
    {
        var b = new byte[4];
        b[0] = (byte)Msg.Wheel;
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(1), delta);
        b[3] = (byte)(horizontal ? 1 : 0);
        return b;
    }

    public static byte[] Key(ushort vk, ushort scan, bool extended, bool up)
    {
        var b = new byte[6];
        b[0] = (byte)Msg.Key;
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(1), vk);
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(3), scan);
        // Bit 0 marks an extended key and bit 1 a key release; an extended key going up gives 3.
        b[5] = (byte)((extended ? 1 : 0) | (up ? 2 : 0));
        return b;
    }

    public static byte[] Simple(Msg m) => [(byte)m];

    public static byte[] Text(Msg m, string s)
    {
        var u = Encoding.UTF8.GetBytes(s);
        var b = new byte[1 + u.Length];
        b[0] = (byte)m;
        u.CopyTo(b, 1);
        return b;
    }

    /// <summary>
    /// Skips the tag byte; a record holding only the tag decodes to an empty string.
    /// </summary>
    public static string Text(ReadOnlySpan<byte> b) => Encoding.UTF8.GetString(b[1..]);

    public static byte[] Screens(IReadOnlyList<RectI> mons)
    {
        // A 2-byte header (tag and count) plus 16 bytes per rectangle; three monitors give 2 + 48
        // = 50 bytes.
        var b = new byte[2 + mons.Count * 16];
        b[0] = (byte)Msg.Screens;
        b[1] = (byte)mons.Count;
        for (var i = 0; i < mons.Count; i++)
        {
            var o = 2 + i * 16;
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o), mons[i].Left);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o + 4), mons[i].Top);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o + 8), mons[i].Right);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(o + 12), mons[i].Bottom);
        }
        return b;
    }

    public static List<RectI> ReadScreens(ReadOnlySpan<byte> b)
    {
        var n = b[1];
        var o = new List<RectI>();
        // Stops at the declared count or the last whole 16-byte rectangle, whichever comes first,
        // so a short record yields fewer rectangles.
        for (var i = 0; i < n && 2 + (i + 1) * 16 <= b.Length; i++)
        {
            var s = b[(2 + i * 16)..];
            o.Add(new(
                BinaryPrimitives.ReadInt32LittleEndian(s),
                BinaryPrimitives.ReadInt32LittleEndian(s[4..]),
                BinaryPrimitives.ReadInt32LittleEndian(s[8..]),
                BinaryPrimitives.ReadInt32LittleEndian(s[12..])));
        }
        return o;
    }

    /// <summary>
    /// Expects at least 9 bytes: x at offset 1, y at offset 5.
    /// </summary>
    public static (int X, int Y) ReadXy(ReadOnlySpan<byte> b)
        => (BinaryPrimitives.ReadInt32LittleEndian(b[1..]), BinaryPrimitives.ReadInt32LittleEndian(b[5..]));

    public static long ReadLong(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadInt64LittleEndian(b[1..]);
    public static short ReadShort(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadInt16LittleEndian(b[1..]);
    public static ushort ReadU16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b[at..]);
}
