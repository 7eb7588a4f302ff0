using System.Runtime.InteropServices;

namespace Many.Core;

/// <summary>
/// Plays on this PC the input that the main sends, and remembers what it holds down so that
/// ReleaseAll can let go of it.
/// </summary>
public sealed class Injector
{
    private static readonly int InputSize = Marshal.SizeOf<Native.INPUT>();
    // Down and up flags and mouseData for MainEngine's buttons: 0 left, 1 right, 2 middle, 3 and 4 the X buttons.
    private static readonly (uint down, uint up, uint data)[] Buttons =
    [
        (Native.MOUSEEVENTF_LEFTDOWN, Native.MOUSEEVENTF_LEFTUP, 0),
        (Native.MOUSEEVENTF_RIGHTDOWN, Native.MOUSEEVENTF_RIGHTUP, 0),
        (Native.MOUSEEVENTF_MIDDLEDOWN, Native.MOUSEEVENTF_MIDDLEUP, 0),
        (Native.MOUSEEVENTF_XDOWN, Native.MOUSEEVENTF_XUP, 1),
        (Native.MOUSEEVENTF_XDOWN, Native.MOUSEEVENTF_XUP, 2),
    ];

    private readonly object _gate = new();
    private readonly HashSet<byte> _buttonsDown = [];
    private readonly Dictionary<ushort, (ushort scan, bool extended)> _keysDown = [];
    private bool _refused;

    /// <summary>Raised in words when Windows refuses the input, once until it is taken again.</summary>
    public event Action<string>? Problem;

    /// <summary>Moves the pointer to (x, y) in this PC's virtual-desktop pixels.</summary>
    public void MoveTo(int x, int y)
    {
        int left = Native.GetSystemMetrics(Native.SM_XVIRTUALSCREEN), top = Native.GetSystemMetrics(Native.SM_YVIRTUALSCREEN);
        int w = Math.Max(1, Native.GetSystemMetrics(Native.SM_CXVIRTUALSCREEN)), h = Math.Max(1, Native.GetSystemMetrics(Native.SM_CYVIRTUALSCREEN));
        // Absolute coordinates run 0…65535 over the virtual desktop; rounding up lands on the pixel itself.
        Mouse(Native.MOUSEEVENTF_MOVE | Native.MOUSEEVENTF_ABSOLUTE | Native.MOUSEEVENTF_VIRTUALDESK, 0,
            (int)(((long)(x - left) * 65536 + w - 1) / w), (int)(((long)(y - top) * 65536 + h - 1) / h));
    }

    public void Button(byte which, bool down)
    {
        if (which >= Buttons.Length) return;
        lock (_gate) { if (down) _buttonsDown.Add(which); else _buttonsDown.Remove(which); }
        var b = Buttons[which];
        Mouse(down ? b.down : b.up, b.data);
    }

    public void Wheel(short delta, bool horizontal) =>
        Mouse(horizontal ? Native.MOUSEEVENTF_HWHEEL : Native.MOUSEEVENTF_WHEEL, unchecked((uint)delta));

    public void Key(ushort vk, ushort scan, bool extended, bool up)
    {
        lock (_gate) { if (up) _keysDown.Remove(vk); else _keysDown[vk] = (scan, extended); }
        Send(new Native.INPUT
        {
            type = Native.INPUT_KEYBOARD,
            u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = (extended ? Native.KEYEVENTF_EXTENDEDKEY : 0) | (up ? Native.KEYEVENTF_KEYUP : 0) } },
        });
    }

    /// <summary>Lets go of every key and button this injector holds down.</summary>
    public void ReleaseAll()
    {
        List<byte> buttons;
        List<KeyValuePair<ushort, (ushort scan, bool extended)>> keys;
        lock (_gate) { buttons = [.. _buttonsDown]; keys = [.. _keysDown]; }
        foreach (var k in keys) Key(k.Key, k.Value.scan, k.Value.extended, up: true);
        foreach (var b in buttons) Button(b, down: false);
    }

    private void Mouse(uint flags, uint data, int dx = 0, int dy = 0) => Send(new Native.INPUT
    {
        type = Native.INPUT_MOUSE,
        u = new() { mi = new() { dx = dx, dy = dy, mouseData = data, dwFlags = flags } },
    });

    private void Send(Native.INPUT input)
    {
        var ok = Native.SendInput(1, [input], InputSize) == 1;
        if (ok) { _refused = false; return; }
        if (_refused) return;
        _refused = true;
        Problem?.Invoke($"Windows refused the input (error {Marshal.GetLastPInvokeError()}); a window running as administrator or the sign-in screen blocks it");
    }
}
