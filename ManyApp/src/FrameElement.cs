/*
 * Base for self-animating elements. While loaded and visible it hooks CompositionTarget.Rendering,
 * sets T to the seconds since it became visible and invalidates itself every frame. Hiding or
 * unloading unhooks it.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Many.App;

/// <summary>Only animates while actually on screen; otherwise the hub's hidden page burns a core.</summary>
public abstract class FrameElement : FrameworkElement
{
    protected double T;
    private bool _hooked;
    private DateTime _t0 = DateTime.Now;

    protected FrameElement()
    {
        IsVisibleChanged += (_, _) => Hook(IsVisible);
        Loaded += (_, _) => Hook(IsVisible);
        Unloaded += (_, _) => Hook(false);
    }

    private void Hook(bool on)
    {
        // Loaded and IsVisibleChanged can both report visible; this guard keeps Tick from being
        // subscribed twice.
        if (on == _hooked) return;
        _hooked = on;
        // T restarts from zero each time the element reappears.
        if (on) { _t0 = DateTime.Now; CompositionTarget.Rendering += Tick; }
        else CompositionTarget.Rendering -= Tick;
    }

    private void Tick(object? s, EventArgs e)
    {
        T = (DateTime.Now - _t0).TotalSeconds;
        InvalidateVisual();
    }
}
