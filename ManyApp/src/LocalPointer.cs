using System;
using Many.Core;

namespace Many.App;

/// <summary>
/// While being controlled, sets this machine's own pointer speed. The original
/// speed is remembered on first change and put back by Restore.
/// </summary>
public static class LocalPointer
{
    const uint SPI_GETMOUSESPEED = 0x70, SPI_SETMOUSESPEED = 0x71, SPIF_SENDCHANGE = 0x2;
    static int _original;

    public static int Current()
    {
        var speed = 10;
        Native.SystemParametersInfoGet(SPI_GETMOUSESPEED, 0, ref speed, 0);
        return speed;
    }

    /// <summary>
    /// Sets the Windows pointer speed (1…20); zero or less restores the original speed.
    /// </summary>
    public static void Apply(int speed)
    {
        // Zero means not yet captured, because valid speeds are 1…20. The original is captured
        // once, so later calls never record an already changed speed.
        if (_original == 0) _original = Current();
        // For example, 25 becomes 20 and 0 restores the original.
        int value = speed <= 0 ? _original : Math.Clamp(speed, 1, 20);
        Native.SystemParametersInfoSet(SPI_SETMOUSESPEED, 0, value, SPIF_SENDCHANGE);
    }

    public static void Restore()
    {
        if (_original != 0) Native.SystemParametersInfoSet(SPI_SETMOUSESPEED, 0, _original, SPIF_SENDCHANGE);
    }
}
