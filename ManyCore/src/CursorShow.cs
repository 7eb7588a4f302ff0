using System.Runtime.InteropServices;

namespace Many.Core;

/// <summary>
/// Windows hides the pointer on a PC with no mouse of its own. While this PC is driven, Mouse Keys
/// is switched on, which makes Windows show the pointer; once it is released the user's own Mouse
/// Keys setting is put back. That setting is kept in a file in the folder handed in, so that it is
/// put back even after a crash.
/// </summary>
public sealed class CursorShow : IDisposable
{
    private readonly string _saved;
    private readonly object _gate = new();

    public CursorShow(string dir) => _saved = Path.Combine(dir, "mousekeys.saved");

    public void Update(bool controlled)
    {
        lock (_gate)
        {
            try
            {
                var mk = Read();
                if (controlled)
                {
                    if ((mk.dwFlags & Native.MKF_MOUSEKEYSON) != 0) return;
                    if (!File.Exists(_saved))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(_saved)!);
                        File.WriteAllText(_saved, mk.dwFlags.ToString());
                    }
                    mk.dwFlags |= Native.MKF_MOUSEKEYSON | Native.MKF_AVAILABLE;
                    Write(mk);
                }
                else if (File.Exists(_saved))
                {
                    mk.dwFlags = uint.Parse(File.ReadAllText(_saved));
                    Write(mk);
                    File.Delete(_saved);
                }
            }
            catch (Exception e) { Log.Warn("pointer visibility: " + e.Message); }
        }
    }

    private static Native.MOUSEKEYS Read()
    {
        var mk = new Native.MOUSEKEYS { cbSize = (uint)Marshal.SizeOf<Native.MOUSEKEYS>() };
        Native.SystemParametersInfoMouseKeys(Native.SPI_GETMOUSEKEYS, mk.cbSize, ref mk, 0);
        return mk;
    }

    private static void Write(Native.MOUSEKEYS mk) =>
        Native.SystemParametersInfoMouseKeys(Native.SPI_SETMOUSEKEYS, mk.cbSize, ref mk, Native.SPIF_SENDCHANGE);

    public void Dispose() => Update(false);
}
