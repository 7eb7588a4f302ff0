using System.Runtime.InteropServices;

namespace Many.Core;

/// <summary>
/// Low-level mouse and keyboard hooks on a thread of their own, which runs the message loop that
/// Windows calls the hooks from. A handler that returns true swallows the event.
/// </summary>
public sealed class Capture : IDisposable
{
    private const uint WM_REINSTALL = Native.WM_APP + 1;

    public Func<int, Native.MSLLHOOKSTRUCT, bool>? OnMouse;
    public Func<int, Native.KBDLLHOOKSTRUCT, bool>? OnKey;

    // Kept in fields so the delegates outlive every call Windows makes through them.
    private readonly Native.HookProc _mouseProc, _keyProc;
    private nint _mouseHook, _keyHook;
    private Thread? _thread;
    private uint _threadId;
    private long _lastEvent = Environment.TickCount64;

    /// <summary>Environment.TickCount64 of the last event either hook saw.</summary>
    public long LastEventTick => Interlocked.Read(ref _lastEvent);

    public Capture()
    {
        _mouseProc = MouseProc;
        _keyProc = KeyProc;
    }

    public void Start()
    {
        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _threadId = Native.GetCurrentThreadId();
            Hook();
            ready.Set();
            while (Native.GetMessageW(out var m, 0, 0, 0) > 0)
                if (m.message == WM_REINSTALL) { Unhook(); Hook(); }
            Unhook();
        }) { IsBackground = true, Name = "Many hooks", Priority = ThreadPriority.Highest };
        _thread.Start();
        ready.Wait();
    }

    /// <summary>Hooks again, on the hook thread; Windows drops hooks that once answered too slowly.</summary>
    public void Reinstall()
    {
        Log.Info("reinstalling input hooks");
        Native.PostThreadMessageW(_threadId, WM_REINSTALL, 0, 0);
    }

    private void Hook()
    {
        var module = Native.GetModuleHandleW(null);
        _mouseHook = Native.SetWindowsHookExW(Native.WH_MOUSE_LL, _mouseProc, module, 0);
        _keyHook = Native.SetWindowsHookExW(Native.WH_KEYBOARD_LL, _keyProc, module, 0);
        if (_mouseHook == 0 || _keyHook == 0) Log.Error($"input hooks not installed ({Marshal.GetLastPInvokeError()})");
    }

    private void Unhook()
    {
        if (_mouseHook != 0) Native.UnhookWindowsHookEx(_mouseHook);
        if (_keyHook != 0) Native.UnhookWindowsHookEx(_keyHook);
        _mouseHook = _keyHook = 0;
    }

    private nint MouseProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && Handle(() => OnMouse?.Invoke((int)wParam, Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam)))) return 1;
        return Native.CallNextHookEx(0, nCode, wParam, lParam);
    }

    private nint KeyProc(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && Handle(() => OnKey?.Invoke((int)wParam, Marshal.PtrToStructure<Native.KBDLLHOOKSTRUCT>(lParam)))) return 1;
        return Native.CallNextHookEx(0, nCode, wParam, lParam);
    }

    /// <summary>A handler that throws lets the event through: a broken hook must not freeze this PC's input.</summary>
    private bool Handle(Func<bool?> handler)
    {
        Interlocked.Exchange(ref _lastEvent, Environment.TickCount64);
        try { return handler() == true; }
        catch (Exception e) { Log.Error("hook: " + e); return false; }
    }

    public void Dispose()
    {
        if (_thread == null) return;
        Native.PostThreadMessageW(_threadId, Native.WM_QUIT, 0, 0);
        _thread.Join(2000);
        _thread = null;
    }
}
