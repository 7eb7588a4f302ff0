/*
 * Draws the hero illustration of two monitors joined by a link, animated from the clock T that
 * FrameElement supplies. The same file holds a Spinner and a Pulse drawn in the same style.
 * OnRender lays out both screens from the actual size, then paints in layers: dotted table, link,
 * mode effects for Searching, Connected and Controlling, link endpoints, screens, cursor and
 * captions. Mode, RemoteOnLeft and the names are plain properties that do not invalidate the
 * element. The per-frame redraw picks up changes while the element is visible. All colours come
 * from Ink.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Many.App;

/// <summary>Our two screens facing each other with one shared cursor moving between them —
/// visual place in either onboarding flow and the dashboard's hero.</summary>
public sealed class ConnectionHero : FrameElement
{
    public HeroMode Mode { get; set; }
    public bool RemoteOnLeft { get; set; }
    public string LocalName { get; set; } = "This PC";
    public string RemoteName { get; set; } = "";

    public ConnectionHero() => ClipToBounds = true;

    /// <summary>
    /// An unconstrained width gives 520 and an unconstrained height gives 210. A bounded height is
    /// capped at 230, so 400 available yields 230.
    /// </summary>
    protected override Size MeasureOverride(Size s) =>
        new(double.IsInfinity(s.Width) ? 520 : s.Width, double.IsInfinity(s.Height) ? 210 : Math.Min(s.Height, 230));

    protected override void OnRender(DrawingContext dc)
    {
        var W = ActualWidth; var H = ActualHeight;
        // Below 50 px in either direction nothing is drawn.
        if (W < 50 || H < 50) return;

        // Each screen is 32% of the width, capped at 190, with a height of 0.62 of that. For
        // W=520: sw=166.4 and sh≈103.2.
        double sw = Math.Min(190, W * .32), sh = sw * .62;
        double cy = H * .42;
        // The gap fills what is left after both screens and 40 px, but never drops under 80. For
        // W=520 the gap is 147.2 and x0=20. For W=200 the gap is clamped to 80, so x0=-4 and
        // ClipToBounds trims the overflow.
        double gap = Math.Max(80, W - sw * 2 - 40);
        double x0 = (W - (sw * 2 + gap)) / 2;
        // RemoteOnLeft swaps which slot each screen takes. The local screen moves to the right
        // slot.
        var localR = new Rect(RemoteOnLeft ? x0 + sw + gap : x0, cy - sh / 2, sw, sh);
        var remoteR = new Rect(RemoteOnLeft ? x0 : x0 + sw + gap, cy - sh / 2, sw, sh);
        // Connected and Controlling draw a solid link and a full remote screen. Every other mode
        // draws it dashed and pulsing.
        bool solidRemote = Mode is HeroMode.Connected or HeroMode.Controlling;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        // the table between the monitors
        var tableBrush = new SolidColorBrush(Ink.A(Ink.Slate, 0.22));
        // A dot every 18 px from x=12, placed 34 px below the screens' bottoms.
        for (double x = 12; x < W; x += 18)
            dc.DrawEllipse(tableBrush, null, new Point(x, cy + sh / 2 + 34), .9, .9);

        // The link runs between the two screens' facing edges, starting at the local one.
        double sx = RemoteOnLeft ? localR.Left : localR.Right;
        double ex = RemoteOnLeft ? remoteR.Right : remoteR.Left;
        var p0 = new Point(sx, cy); var p1 = new Point(ex, cy);
        var link = new Pen(solidRemote ? Ink.Grad(new Rect(p0, p1)) : new SolidColorBrush(Ink.Line),
            solidRemote ? 1.6 : 1.4);
        // The offset grows with T, so the dashes appear to march along the link.
        if (!solidRemote) link.DashStyle = new DashStyle(new[] { 3.0, 4 }, -T * 6);
        dc.DrawLine(link, p0, p1);

        // discovery beacon rippling from our monitor
        if (Mode == HeroMode.Searching)
            for (int i = 0; i < 2; i++)
            {
                // Two rings half a cycle apart, repeating every 1/0.7≈1.43 s. Each grows from 6 to
                // 36 px while its alpha falls from 0.6 to 0.
                double p = (T * .7 + i / 2.0) % 1;
                double rr = 6 + p * 30;
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(Ink.A(Ink.At(p * .5), (1 - p) * .6)), 1.3),
                    p0, rr, rr);
            }

        // cursor crossing between
        if (Mode == HeroMode.Searching)
        {
            // Smoothstep easing over a 1/0.6≈1.67 s cycle. p=0.25 gives e≈0.156 and p=0.5 gives
            // 0.5.
            double p = T * .6 % 1; var e = p * p * (3 - 2 * p);
            for (int i = 0; i < 10; i++)
            {
                // Ten dots, each lagging 0.018 further behind the head, clamped at the local end.
                double tt = Math.Max(0, e - i * .018);
                var pt = new Point(p0.X + (p1.X - p0.X) * tt, cy);
                // The sine envelope fades the whole trail in and back out. It reaches zero by
                // p≈0.91 and stays hidden until the cycle wraps.
                double a = (1 - i / 10.0) * Math.Sin(Math.PI * Math.Min(1, p * 1.1));
                // Colour follows screen position rather than direction: cyan on the left and
                // violet on the right, whichever side the remote is on.
                dc.DrawEllipse(new SolidColorBrush(Ink.A(Ink.At(RemoteOnLeft ? 1 - tt : tt), a * (i == 0 ? 1 : .45))),
                    null, pt, i == 0 ? 3 : 2.2 - i * .12, i == 0 ? 3 : 2.2 - i * .12);
            }
        }

        // the signal streaming while controlling
        if (solidRemote)
            for (int i = 0; i < 4; i++)
            {
                // Four dots a quarter cycle apart. Odd indices run reversed, so two travel out and
                // two come back.
                double p = (T * .45 + i / 4.0) % 1;
                double q = i % 2 == 1 ? 1 - p : p;   // out, then back — the pointer really is over there
                var pt = new Point(p0.X + (p1.X - p0.X) * q, cy);
                var c = Ink.At(RemoteOnLeft ? 1 - q : q);
                dc.DrawEllipse(new SolidColorBrush(Ink.A(c, 0.18)), null, pt, 7, 7);
                dc.DrawEllipse(new SolidColorBrush(c), null, pt, 2.6, 2.6);
            }

        // The local endpoint ring always uses the gradient. The remote one uses it only when
        // connected.
        foreach (var tp in new[] { p0, p1 })
            dc.DrawEllipse(Brushes.White, new Pen(solidRemote || tp == p0 ? Ink.Grad(new Rect(p0, p1)) : new SolidColorBrush(Ink.Line), 1.6), tp, 5, 5);

        DrawScreen(dc, localR, true, true, dpi);
        // The unconnected remote screen breathes between 0.2 and 0.9 opacity. The matching Pop
        // below must follow its draw.
        if (!solidRemote) dc.PushOpacity(.55 + .35 * Math.Sin(T * 2.2));
        DrawScreen(dc, remoteR, false, solidRemote, dpi);
        if (!solidRemote) dc.Pop();

        if (Mode == HeroMode.Controlling)
        {
            // the streak should read as "that's my pointer on their screen", not motion blur:
            // a comet (bright head, fading tail) flung outward and settling near the middle,
            // then a pointer that holds and fades to let a new throw happen.
            double edgeX = RemoteOnLeft ? remoteR.Right : remoteR.Left;

            // electric trail through the shared gap
            for (int k = 3; k >= 1; k--)
                dc.DrawLine(new Pen(new SolidColorBrush(Ink.A(Ink.Blue, .1 * k * (.55 + .45 * Math.Sin(T * 4)))), k * 3.2)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    new Point(edgeX, remoteR.Top + 8), new Point(edgeX, remoteR.Bottom - 8));

            // Cycle of 1/0.35≈2.86 s with a cubic ease-out: p=0.5 already gives e=0.875.
            double p = T * .35 % 1;
            double e = 1 - Math.Pow(1 - p, 3);   // out quickly, then settles
            double bx = RemoteOnLeft ? remoteR.Right - 10 : remoteR.Left + 10;
            double endX = RemoteOnLeft ? remoteR.Left + remoteR.Width * .35 : remoteR.Right - remoteR.Width * .35;
            // The pointer starts 10 px inside the remote's near edge and travels to 35% of the
            // width from its far edge.
            double lx = bx + (endX - bx) * e;
            // The vertical position rises from 62% to 37% of the screen height as e goes 0→1.
            double ly = remoteR.Top + remoteR.Height * (.62 - .25 * e);

            // comet tail
            for (int i = 1; i <= 6; i++)
            {
                // Tail points lag by 0.035 each and are clamped at 0, so they bunch at the start
                // of a throw.
                double tt = Math.Max(0, e - i * .035);
                double tx = bx + (endX - bx) * tt, ty = remoteR.Top + remoteR.Height * (.62 - .25 * tt);
                dc.DrawEllipse(new SolidColorBrush(Ink.A(Ink.At(.5 + i * .06), .35 - i * .05)), null, new Point(tx, ty), 2.2, 2.2);
            }
            // Alpha stays 1 until p=0.85, then falls linearly to 0 at p=1. For example, p=0.925
            // gives 0.5.
            DrawCursor(dc, new Point(lx, ly), 1 - Math.Max(0, (p - .85) / .15));
        }
        else if (Mode == HeroMode.Connected)
        {
            // In Connected mode the cursor wanders on the local screen, about ±18 px horizontally
            // and ±8 px vertically.
            DrawCursor(dc, new Point(localR.Left + localR.Width * .55 + Math.Sin(T * 1.3) * 18, localR.Top + localR.Height * .5 + Math.Cos(T * 1.1) * 8), 1);
        }

        // names and states
        Caption(dc, LocalName, localR, dpi, true);
        // Searching shows a placeholder instead of the name. The remote caption is bold only when
        // connected.
        Caption(dc, Mode == HeroMode.Searching ? "Looking for your other PC…" : RemoteName, remoteR, dpi, solidRemote);
    }

    /// <summary>
    /// A solid screen gets a gradient rim and a tinted fill. Otherwise it gets a dashed slate rim
    /// on white. Both draw a 12 px neck and a 44 px base beneath.
    /// </summary>
    private void DrawScreen(DrawingContext dc, Rect r, bool isLocal, bool solid, double dpi)
    {
        var edge = solid ? Ink.Grad(r) : new SolidColorBrush(Ink.Slate);
        var pen = new Pen(edge, 1.8);
        if (!solid) pen.DashStyle = new DashStyle(new[] { 2.5, 3.0 }, 0);

        dc.DrawRoundedRectangle(solid ? new SolidColorBrush(Color.FromArgb(255, 251, 253, 255)) : Brushes.White,
            pen, r, 10, 10);
        // Inflate(-7,-7) shrinks the rectangle by 7 px on every side to make the bezel line.
        var inner = r; inner.Inflate(-7, -7);
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Ink.A(solid ? Ink.Blue : Ink.Slate, .18)), 1), inner, 6, 6);
        var mid = r.Left + r.Width / 2;
        var sp = new Pen(edge, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(sp, new Point(mid, r.Bottom), new Point(mid, r.Bottom + 12));
        dc.DrawLine(sp, new Point(mid - 22, r.Bottom + 13), new Point(mid + 22, r.Bottom + 13));

        // The keyboard sits 22 px below the screen with seven key dividers, and the mouse sits 12
        // px to its right. Both clear the caption drawn at 44 px.
        if (isLocal)   // keyboard as the other anchor of "my desk"
        {
            var kb = new Rect(r.Left + r.Width * .12, r.Bottom + 22, r.Width * .58, 11);
            dc.DrawRoundedRectangle(null, new Pen(Ink.Grad(kb), 1.4), kb, 3, 3);
            for (int k = 1; k < 8; k++)
                dc.DrawLine(new Pen(new SolidColorBrush(Ink.A(Ink.Blue, .25)), 1),
                    new Point(kb.Left + kb.Width * k / 8, kb.Top + 3), new Point(kb.Left + kb.Width * k / 8, kb.Bottom - 3));
            var ms = new Rect(kb.Right + 12, kb.Top - 2, 10, 15);
            dc.DrawRoundedRectangle(null, new Pen(Ink.Grad(ms), 1.4), ms, 5, 5);
        }
    }

    /// <summary>
    /// The arrow is defined at the origin and moved by the pushed transform. The two pushes are
    /// undone by the two pops.
    /// </summary>
    private static void DrawCursor(DrawingContext dc, Point p, double alpha)
    {
        // filled white arrow with a colored rim — Fluent's own cursor vocabulary
        var geo = Geometry.Parse("M0,0 L0,15 L4,11.5 L7,18 L9.5,17 L6.6,10.6 L12,10.6 Z");
        dc.PushTransform(new TranslateTransform(p.X, p.Y));
        dc.PushOpacity(Math.Clamp(alpha, 0, 1));
        // The gradient box is given in the arrow's own coordinates, before the translation takes
        // effect.
        dc.DrawGeometry(Brushes.White, new Pen(Ink.Grad(new Rect(0, 0, 12, 18)), 1.4) { LineJoin = PenLineJoin.Round }, geo);
        dc.Pop(); dc.Pop();
    }

    private void Caption(DrawingContext dc, string text, Rect r, double dpi, bool strong)
    {
        // Empty text is skipped, so the default empty RemoteName draws no caption.
        if (string.IsNullOrEmpty(text)) return;
        var ft = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal,
                strong ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
            12.5, new SolidColorBrush(strong ? Color.FromRgb(15, 23, 42) : Ink.Slate), dpi)
        { MaxTextWidth = r.Width + 60, TextAlignment = TextAlignment.Center, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
        // The text box is 60 px wider than the screen and starts 30 px to its left, so centred
        // text lines up with the screen centre. It keeps one line with an ellipsis.
        dc.DrawText(ft, new Point(r.Left - 30, r.Bottom + 44));  // centered under the screen
    }
}

/// <summary>
/// A square of side Size: a faint full ring with an 18-segment arc that sweeps around it.
/// </summary>
public sealed class Spinner : FrameElement
{
    public double Size { get; set; } = 18;
    protected override Size MeasureOverride(Size s) => new(Size, Size);
    protected override void OnRender(DrawingContext dc)
    {
        double r = Size / 2 - 1.5; var c = new Point(Size / 2, Size / 2);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Ink.A(Ink.Line, 1)), 2), c, r, r);
        // The head advances 6 rad/s while the arc length breathes between 1.6 and 2.8 rad.
        double start = T * 6, span = 2.2 + Math.Sin(T * 3) * .6;
        for (int i = 0; i < 18; i++)
        {
            // Segments step backwards from the head. Colour shifts and alpha fades toward the
            // tail.
            double a1 = start - span * i / 18, a2 = start - span * (i + 1) / 18;
            dc.DrawLine(new Pen(new SolidColorBrush(Ink.A(Ink.At(i / 18.0), 1 - i / 18.0)), 2.2)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)),
                new Point(c.X + r * Math.Cos(a2), c.Y + r * Math.Sin(a2)));
        }
    }
}

/// <summary>Expanding concentric ripples — the tray "active" emblem, and the discovery beacon.</summary>
public sealed class Pulse : FrameElement
{
    /// <summary>
    /// Three rings a third of a cycle apart on a 2 s period. Each grows from 25% to 100% of half
    /// the smaller side while fading out.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        double max = Math.Min(ActualWidth, ActualHeight) / 2;
        for (int i = 0; i < 3; i++)
        {
            double p = (T * .5 + i / 3.0) % 1;
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Ink.A(Ink.At(p), (1 - p) * .5)), 1.3), c, max * (.25 + p * .75), max * (.25 + p * .75));
        }
    }
}
