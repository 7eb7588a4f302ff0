/*
 * Declares the Win32 calls, structs and constants used to read the pointer and keys through
 * low-level hooks, inject input with SendInput, and read the monitor layout. The structs use
 * sequential layout and INPUT overlays the mouse and keyboard data, so field order and types must
 * stay as Windows defines them or marshalled calls read the wrong bytes. Monitors is the only
 * managed helper: it enumerates the displays synchronously and turns each one into a RectI.
 */
using System.Runtime.InteropServices;

namespace Many.Core;

/// <summary>The Win32 calls, structs and constants that the engines, the hooks and the injector use.</summary>
public static class Native
{
    private const string User32 = "user32", Kernel32 = "kernel32", WinMM = "winmm";

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; public uint lPrivate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    /// <summary>
    /// Both members start at offset 0, so INPUT.type decides which one Windows reads, and
    /// SendInput's size argument must be the size of a whole INPUT.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint type; public INPUTUNION u; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEKEYS { public uint cbSize, dwFlags, iMaxSpeed, iTimeToMaxSpeed, iCtrlSpeed, dwReserved1, dwReserved2; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Bits of KBDLLHOOKSTRUCT.flags: LLKHF_EXT marks an extended key and LLKHF_UP a release.
    /// </summary>
    public const uint LLKHF_EXT = 0x01, LLKHF_UP = 0x80;
    public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    /// <summary>
    /// WM_QUIT posted with PostThreadMessageW makes GetMessageW return 0, which ends a message loop
    /// on that thread.
    /// </summary>
    public const uint WM_QUIT = 0x0012, WM_APP = 0x8000;
    public const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202,
        WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205, WM_MBUTTONDOWN = 0x0207, WM_MBUTTONUP = 0x0208,
        WM_MOUSEWHEEL = 0x020A, WM_XBUTTONDOWN = 0x020B, WM_XBUTTONUP = 0x020C, WM_MOUSEHWHEEL = 0x020E;
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    /// <summary>
    /// With ABSOLUTE and VIRTUALDESK together, dx and dy are normalised from 0 to 65535 across the
    /// whole virtual desktop instead of the primary monitor.
    /// </summary>
    public const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
        MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010, MOUSEEVENTF_MIDDLEDOWN = 0x0020,
        MOUSEEVENTF_MIDDLEUP = 0x0040, MOUSEEVENTF_XDOWN = 0x0080, MOUSEEVENTF_XUP = 0x0100,
        MOUSEEVENTF_WHEEL = 0x0800, MOUSEEVENTF_HWHEEL = 0x1000, MOUSEEVENTF_VIRTUALDESK = 0x4000,
        MOUSEEVENTF_ABSOLUTE = 0x8000;
    public const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;
    public const int SM_XVIRTUALSCREEN = 76, SM_YVIRTUALSCREEN = 77, SM_CXVIRTUALSCREEN = 78, SM_CYVIRTUALSCREEN = 79;
    public const uint SPI_GETMOUSEKEYS = 0x0036, SPI_SETMOUSEKEYS = 0x0037, SPIF_SENDCHANGE = 0x2;
    public const uint MKF_MOUSEKEYSON = 0x1, MKF_AVAILABLE = 0x2;
    /// <summary>
    /// A pseudo-handle for SetProcessDpiAwarenessContext; under per-monitor awareness, cursor and
    /// monitor coordinates are physical pixels.
    /// </summary>
    public const nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    /// <summary>
    /// Native code calls this delegate, so the instance handed to SetWindowsHookExW must stay
    /// referenced while the hook is installed, or the collector may free it.
    /// </summary>
    public delegate nint HookProc(int nCode, nint wParam, nint lParam);
    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint data);

    [DllImport(User32, SetLastError = true)] public static extern bool SetCursorPos(int x, int y);
    [DllImport(User32)] public static extern bool GetCursorPos(out POINT p);
    [DllImport(User32, SetLastError = true)] public static extern nint SetWindowsHookExW(int idHook, HookProc proc, nint hMod, uint threadId);
    [DllImport(User32)] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport(User32)] public static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);
    [DllImport(User32)] public static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport(User32)] public static extern bool PostThreadMessageW(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport(User32, SetLastError = true)] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport(User32)] public static extern int GetSystemMetrics(int index);
    [DllImport(User32)] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint data);
    /// <summary>
    /// Three declarations of SystemParametersInfoW that differ only in pvParam: an int by reference
    /// for reads, a pointer-sized value for writes, and MOUSEKEYS by reference, whose cbSize must
    /// hold the struct's size.
    /// </summary>
    [DllImport(User32, EntryPoint = "SystemParametersInfoW")] public static extern bool SystemParametersInfoGet(uint action, uint uiParam, ref int pvParam, uint winIni);
    [DllImport(User32, EntryPoint = "SystemParametersInfoW")] public static extern bool SystemParametersInfoSet(uint action, uint uiParam, nint pvParam, uint winIni);
    [DllImport(User32, EntryPoint = "SystemParametersInfoW")] public static extern bool SystemParametersInfoMouseKeys(uint action, uint uiParam, ref MOUSEKEYS pvParam, uint winIni);
    [DllImport(User32)] public static extern bool SetProcessDpiAwarenessContext(nint context);
    [DllImport(Kernel32)] public static extern uint SetThreadExecutionState(uint flags);
    [DllImport(Kernel32)] public static extern uint GetCurrentThreadId();
    [DllImport(Kernel32, CharSet = CharSet.Unicode)] public static extern nint GetModuleHandleW(string? name);
    [DllImport(WinMM)] public static extern uint timeBeginPeriod(uint ms);

    public sealed class Monitor
    {
        public RectI Bounds { get; init; }
        public bool Primary { get; init; }
    }

    /// <summary>Each monitor's bounds in virtual-desktop pixels; the primary one has its corner at (0, 0).</summary>
    public static List<Monitor> Monitors()
    {
        var list = new List<Monitor>();
        // EnumDisplayMonitors calls the lambda for every monitor before it returns, so the list is
        // complete afterwards; returning true continues to the next monitor.
        EnumDisplayMonitors(0, 0, (nint _, nint _, ref RECT r, nint _) =>
        {
            // The primary monitor's top-left is always the virtual desktop's origin, so that
            // corner marks it.
            list.Add(new Monitor { Bounds = new RectI(r.Left, r.Top, r.Right, r.Bottom), Primary = r.Left == 0 && r.Top == 0 });
            return true;
        }, 0);
        return list;
    }
}
