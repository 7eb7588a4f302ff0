using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Many.Core;

namespace Many.App;

public sealed class LayoutCanvas : FrameworkElement
{
    // Wind-style, light, colorful: cyan->blue->violet, soft glass cards, gentle motion.
    static readonly Color Cyan = Color.FromRgb(34, 211, 238), Blue = Color.FromRgb(59, 130, 246), Violet = Color.FromRgb(139, 92, 246);
    static readonly Brush Accent  = Freeze(new LinearGradientBrush(new GradientStopCollection {
        new GradientStop(Cyan, 0), new GradientStop(Blue, .5), new GradientStop(Violet, 1)}, new Point(0, 0), new Point(1, 1)));
    static readonly Brush LocalFill = Freeze(new LinearGradientBrush(Color.FromRgb(240, 251, 255), Color.FromRgb(244, 241, 255), 45));
    static readonly Brush HoverFill = Freeze(new LinearGradientBrush(Color.FromRgb(245, 252, 255), Color.FromRgb(247, 245, 255), 45));
    static readonly Brush Ink = Freeze(new SolidColorBrush(Color.FromRgb(15, 23, 42))),
        Ink2 = Freeze(new SolidColorBrush(Color.FromRgb(71, 85, 105))),
        Ink3 = Freeze(new SolidColorBrush(Color.FromRgb(148, 163, 184))),
        Dots = Freeze(new SolidColorBrush(Color.FromRgb(238, 241, 246))),
        ZoneFill = Freeze(new SolidColorBrush(Color.FromArgb(20, 59, 130, 246))),
        ZoneHot  = Freeze(new LinearGradientBrush(Color.FromArgb(56, 34, 211, 238), Color.FromArgb(56, 139, 92, 246), 0));
    static readonly Pen ZonePen = FreezePen(new Pen(new SolidColorBrush(Color.FromArgb(85, 59, 130, 246)), 1.2){ DashStyle = new DashStyle(new[]{3.0,3.0},0) }),
        GhostPen = FreezePen(new Pen(new SolidColorBrush(Blue), 1.8){ DashStyle = new DashStyle(new[]{4.0,3.0},0) });
    static readonly Typeface Semi = new(new FontFamily("Segoe UI Variable Display, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly Typeface Regular = new("Segoe UI");
    static readonly string[] SideNames = { "Left", "Right", "Above", "Below" };
    /// <summary>
    /// Frozen so the shared static brushes and pens cannot change and need no change tracking.
    /// </summary>
    static Brush Freeze(Brush b) { b.Freeze(); return b; }
    static Pen FreezePen(Pen p) { p.Freeze(); return p; }

    List<ScreenView> _views = new();
    double _scale = 0.1, _tScale = 0.1, _ox, _oy, _tOx, _tOy;
    bool _hasView;

    string? _dragId;             // PC being dragged on the map
    Point _grabModel, _lastMouse;
    double _dragDx, _dragDy;     // total model-space movement to apply
    (int dx, int dy)? _snap;     // final snapped offset (what will be committed)
    int _side = -1;              // which side of the target the screen would land on (0 left,1 right,2 above,3 below)
    string? _targetId;           // which PC it would snap to
    public string? ActiveId { get; set; }
    string? _hoverId;            // draggable PC under the cursor
    string? _settleId;           // PC that just landed (short settle animation)
    double _settleX, _settleY;
    public event Action<string, int, int>? Moved;
    /// <summary>
    /// Becoming visible only repaints; the render loop is hooked again only by a change of views,
    /// size or drag.
    /// </summary>
    public LayoutCanvas() { ClipToBounds = true; Focusable = true; IsVisibleChanged += (_, _) => {
        if (IsVisible) InvalidateVisual(); else Hook(false); }; Unloaded += (_, _) => Hook(false); }

    // The map is only worth animating while something is actually moving; hooking on/off when
    // idle stops the render loop from spinning the GPU forever in the background.
    bool _hooked;
    void Hook(bool on)
    {
        // Without this guard a second subscription would run Tick twice per frame, and one unhook
        // would leave a copy running.
        if (on == _hooked) return;
        _hooked = on;
        if (on) CompositionTarget.Rendering += Tick; else CompositionTarget.Rendering -= Tick;
    }

    // Ease toward the fit-to-screen view (a changing monitor count / arrangement / resize
    // glides to its new place instead of snapping) and settle a released PC into position.
    void Tick(object? s, EventArgs e)
    {
        var busy = false;
        // Track the viewport LIVE, not only once. The app launches maximized and WPF reports
        // the real map size a few layout passes late—if the fit was computed once against a
        // stale size, the map kept it, showing the middle of the arrangement clipped.
        ComputeFit();
        // Non-short-circuit | so all three values step on every frame; with || the offsets would
        // freeze until the scale had settled.
        busy |= Approach(ref _scale, _tScale, .0004) | Approach(ref _ox, _tOx, .3) | Approach(ref _oy, _tOy, .3);
        if (_dragId is not null) FollowMouse();
        if (_settleId is not null)
        {
            _settleX *= .72; _settleY *= .72;
            // The stop test is in screen pixels (model units times scale), so the settle ends once
            // the remaining motion is under a third of a pixel at any zoom.
            if (Math.Abs(_settleX) * _scale < .3 && Math.Abs(_settleY) * _scale < .3) { _settleX = _settleY = 0; _settleId = null; }
            else busy = true;
        }
        InvalidateVisual();
        // The loop stays hooked for the whole drag, because the fit follows the held screen.
        if (!busy && _dragId is null) Hook(false);
    }
    static bool Approach(ref double v, double target, double eps)
    {
        if (Math.Abs(v - target) <= eps) { v = target; return false; }
        // Each frame closes a quarter of the remaining gap, for example 100 -> 75 -> 56.25.
        v += (target - v) * .25;
        return true;
    }

    public void SetViews(List<ScreenView> v)
    {
        // An update that arrives mid-drag is dropped, not queued.
        if (_dragId is not null) return;                       // never yank the map out from under a drag
        _views = v; Hook(true);                                // recompute fit (smoothly) on next render
    }

    /// <summary>
    /// Aggregate throws on an empty sequence, so this needs at least one rectangle.
    /// </summary>
    static RectI Bounds(IEnumerable<RectI> r) => r.Aggregate((a, b) => a.Union(b));

    void ComputeFit()
    {
        var all = _views.SelectMany(v => v.GlobalMonitors).ToList();
        // An empty or unmeasured map leaves _hasView false, so OnRender retries the fit on a later
        // frame.
        if (all.Count == 0 || ActualWidth < 10) return;
        if (_dragId is not null)
        {
            var moving = _views.FirstOrDefault(v => v.Id == _dragId)?.GlobalMonitors ?? new();
            // The held and snapped positions join the fit, so the map zooms out to keep both in
            // view. The casts truncate toward zero.
            all.AddRange(moving.Select(m => m.Offset((int)_dragDx, (int)_dragDy)));
            if (_snap is var sn and not null) all.AddRange(moving.Select(m => m.Offset(sn.Value.dx, sn.Value.dy)));
        }
        var b = Bounds(all);

        // Scale the whole arrangement by one number so the layout keeps its physical proportions.
        // Blank room around the edge of the map is relative: a small arrangement must read as small
        // next to a bigger one, not be padded out to look alone in the middle of a huge window.
        int bigW = 0, bigH = 0;
        foreach (var v in _views.Where(v => !v.IsThisPc && v.GlobalMonitors.Count > 0))
        { var vb = Bounds(v.GlobalMonitors); bigW = Math.Max(bigW, vb.Width); bigH = Math.Max(bigH, vb.Height); }
        // The fallback covers the case where only this PC has monitors.
        if (bigW == 0) { bigW = 1920; bigH = 1080; }
        // The padding comes from the largest other PC, not this arrangement. With a 1920x1080
        // neighbour that is 672 by 378 on each side, so one small PC still appears small.
        var padX = bigW * 0.35;             // large, so a small layout can't hit the upper clamp
        var padY = bigH * 0.35;

        double overallW = b.Width + 2 * padX, overallH = b.Height + 2 * padY;
        const double margin = 24;
        // The scale is capped at 0.22, and 30 px are kept clear at the bottom for the hint pill.
        // For example, a width of 1000 and overallW of 3264 give about 0.29, which is capped to
        // 0.22.
        _tScale = Math.Min(0.22, Math.Min((ActualWidth - margin * 2) / Math.Max(1, overallW), (ActualHeight - margin * 2 - 30) / Math.Max(1, overallH)));
        _tOx = (ActualWidth - b.Width * _tScale) / 2 - b.Left * _tScale;
        _tOy = (ActualHeight - 30 - b.Height * _tScale) / 2 - b.Top * _tScale;
        if (!_hasView) { _scale = _tScale; _ox = _tOx; _oy = _tOy; _hasView = true; }  // first view snaps
    }

    Rect ToScreen(RectI r) => new(_ox + r.Left * _scale, _oy + r.Top * _scale, r.Width * _scale, r.Height * _scale);
    Rect ToScreen(double l, double t, double w, double h) => new(_ox + l * _scale, _oy + t * _scale, w * _scale, h * _scale);

    protected override void OnRender(DrawingContext dc)
    {
        // Clean flat background with a soft dot grid suggesting "map of screens".
        dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
        for (var x = 12.0; x < ActualWidth; x += 24) for (var y = 12.0; y < ActualHeight; y += 24)
                dc.DrawEllipse(Dots, null, new Point(x, y), 1.1, 1.1);

        // The fit is normally computed in Tick so layout transitions glide. Compute it
        // synchronously here too (once, guarded by _hasView) so the very first frame
        // always has a valid scale.
        if (!_hasView) ComputeFit();
        if (_views.Count == 0) return;

        var dpi = VisualTreeHelper.GetDpi(this);
        double dpiScale = dpi.PixelsPerDip;

        // While dragging, show the four sides of the target the screen can land on.
        if (_dragId is not null && _targetId is not null)
        {
            var target = _views.FirstOrDefault(v => v.Id == _targetId);
            var moving = _views.FirstOrDefault(v => v.Id == _dragId);
            if (target is not null && moving is not null && target.GlobalMonitors.Count > 0)
            {
                var tb = Bounds(target.GlobalMonitors);
                var mb = Bounds(moving.GlobalMonitors);
                // Each zone is half the smaller of the two screens deep.
                double depth = Math.Min(mb.Width, tb.Width) * .5, thickSide = Math.Min(mb.Height, tb.Height) * .5;
                var zones = new[] {
                    ToScreen(tb.Left - depth, tb.Top, depth, tb.Height),                         // 0 Left
                    ToScreen(tb.Right, tb.Top, depth, tb.Height),                                // 1 Right
                    ToScreen(tb.Left, tb.Top - thickSide, tb.Width, thickSide),                  // 2 Above
                    ToScreen(tb.Left, tb.Bottom, tb.Width, thickSide),                           // 3 Below
                };
                for (var s = 0; s < 4; s++)
                {
                    var z = zones[s]; z.Inflate(-4, -4);
                    // A zone under 4 px after the inset is skipped, and its label is drawn only if
                    // it fits.
                    if (z.Width < 4 || z.Height < 4) continue;
                    bool hot = s == _side;
                    dc.DrawRoundedRectangle(hot ? ZoneHot : ZoneFill, hot ? new Pen(Accent, 1.6) : ZonePen, z, 10, 10);
                    var zl = Text(SideNames[s], 12, hot ? Ink : Ink2, dpiScale, Semi);
                    if (zl.Width < z.Width - 6 && zl.Height < z.Height - 4) dc.DrawText(zl, new(z.Left + (z.Width - zl.Width) / 2, z.Top + (z.Height - zl.Height) / 2));
                }
            }
        }

        // Draw PCs; the one being dragged goes last so it floats above everything.
        foreach (var v in _views.OrderBy(v => v.Id == _dragId ? 2 : !v.IsThisPc ? 1 : 0))
        {
            bool dragging = v.Id == _dragId;
            var dx = dragging ? _dragDx : (v.Id == _settleId ? _settleX : 0);
            var dy = dragging ? _dragDy : (v.Id == _settleId ? _settleY : 0);
            // The ghost is drawn before the tiles so the held screen covers it.
            if (dragging && _snap is { } s0) foreach (var m in v.GlobalMonitors)        // where it will land
                { var g = ToScreen(m.Offset(s0.dx, s0.dy)); g.Inflate(-3, -3); dc.DrawRoundedRectangle(null, GhostPen, g, 10, 10); }

            bool hovered = v.Id == _hoverId && _dragId is null;
            int mi = 0;
            foreach (var m in v.GlobalMonitors)
            {
                var r = ToScreen(m.Left + dx, m.Top + dy, m.Width, m.Height);
                r.Inflate(-3, -3);
                bool active = v.Id == ActiveId;
                bool interactive = v.IsThisPc || v.Online;
                var border = new Pen(interactive ? Accent : Ink3, active || hovered || dragging ? 2.6 : 1.6);   // soft border, gradient online
                if (!interactive) border.DashStyle = DashStyles.Dash;

                if (dragging)   // a soft shadow so the lifted screen reads as "picked up"
                {
                    var sh = r; sh.Offset(0, 6);
                    dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(34, 30, 41, 59)), null, sh, 12, 12);
                    // Every PushOpacity here is matched by the Pop below for the same monitor;
                    // both must stay under the same condition.
                    dc.PushOpacity(0.92);
                }
                dc.DrawRoundedRectangle(v.IsThisPc ? LocalFill : hovered ? HoverFill : Brushes.White, border, r, 10, 10);
                if (mi == 0)
                {
                    // The PC's name goes on its first monitor only; each tile shows its resolution at the bottom.
                    var label = v.Name + (v.IsThisPc ? "  (this PC)" : interactive ? "" : "  (offline)");
                    var nm = Text(label, 13, Ink, dpiScale, Semi);
                    nm.MaxTextWidth = Math.Max(20, r.Width - 20);
                    nm.MaxLineCount = 2;
                    nm.Trimming = TextTrimming.CharacterEllipsis;
                    dc.DrawText(nm, new Point(r.Left + 12, r.Top + 10));
                }
                var res = Text($"{m.Width} × {m.Height}", 11, Ink3, dpiScale, Regular);
                res.MaxTextWidth = Math.Max(20, r.Width - 20);
                res.MaxLineCount = 1;
                if (r.Height > 46) dc.DrawText(res, new Point(r.Left + 12, r.Bottom - 22));
                if ((hovered || dragging) && r.Width > 60 && r.Height > 60) DrawGrip(dc, new Point(r.Left + r.Width / 2, r.Top + r.Height / 2));
                if (dragging) dc.Pop();
                mi++;
            }
        }

        // Show the touching seam(s) during a drag.
        if (_dragId is not null && _snap is { } sn)
        {
            var moved = _views.First(v => v.Id == _dragId).GlobalMonitors.Select(m => m.Offset(sn.dx, sn.dy)).ToList();
            var others = _views.Where(o => o.Id != _dragId).SelectMany(o => o.GlobalMonitors).ToList();
            // Seams are computed at the snapped position, not where the cursor holds the screen.
            foreach (var a in moved) foreach (var b in others)
                if (Touch(a, b) is { } seg)
                {
                    var (x1, y1, x2, y2) = seg;
                    var from = new Point(_ox + x1 * _scale, _oy + y1 * _scale);
                    var to   = new Point(_ox + x2 * _scale, _oy + y2 * _scale);
                    dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(64, 59, 130, 246)), 9) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, from, to);
                    dc.DrawLine(new Pen(Accent, 3.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, from, to);
                }
        }

        var hint = Text(_dragId is not null
            ? (_side >= 0 && _targetId is not null ? "Release to put it " + SideWord(_side) + " " + _views.FirstOrDefault(v => v.Id == _targetId)?.Name : "Release to place it")
            : _views.Count > 1 ? "Drag a PC to the left, right, above or below. The pointer crosses where screens touch." : "Your other PCs will appear here when they connect.", 12.5, Ink2, dpiScale, Regular);
        var pill = new Rect((ActualWidth - hint.Width) / 2 - 14, ActualHeight - 36, hint.Width + 28, 26);
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(240, 255, 255, 255)), new Pen(new SolidColorBrush(Color.FromRgb(226, 232, 240)), 1), pill, 13, 13);
        dc.DrawText(hint, new Point(pill.Left + 14, pill.Top + (26 - hint.Height) / 2));
    }

    /// <summary>
    /// Indices match SideNames and _side: 0 left, 1 right, 2 above, 3 below.
    /// </summary>
    static string SideWord(int s) => s switch { 0 => "left of", 1 => "right of", 2 => "above", _ => "below" };

    static FormattedText Text(string s, double size, Brush b, double dpi, Typeface tf)
        => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, tf, size, b, dpi);

    static void DrawGrip(DrawingContext dc, Point c)   // move affordance: circle with a four-way cross
    {
        dc.DrawEllipse(Brushes.White, new Pen(Accent, 1.4), c, 15, 15);
        var arm = new Pen(new SolidColorBrush(Color.FromRgb(59, 130, 246)), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawLine(arm, new Point(c.X - 8, c.Y), new Point(c.X + 8, c.Y));
        dc.DrawLine(arm, new Point(c.X, c.Y - 8), new Point(c.X, c.Y + 8));
        foreach (var (sx, sy) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })   // arrowheads
        { var tip = new Point(c.X + sx * 8, c.Y + sy * 8); dc.DrawLine(arm, tip, new Point(tip.X - sx * 3 - sy * 3, tip.Y - sy * 3 - sx * 3)); dc.DrawLine(arm, tip, new Point(tip.X - sx * 3 + sy * 3, tip.Y - sy * 3 + sx * 3)); }
    }

    // ---- Dragging ------------------------------------------------------------

    ScreenView? HitPc(Point p)
    {
        foreach (var v in _views.OrderBy(v => v.IsThisPc ? 1 : 0))   // prefer other PCs on overlap, then this one
            foreach (var m in v.GlobalMonitors)
            { var r = ToScreen(m); r.Inflate(6, 6); if (r.Contains(p)) return v; }
        return null;
    }

    // A PC with nothing to attach to can't be independently dragged — there's no screen to put it next to.
    bool CanDrag(ScreenView v) => _views.Count > 1;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // Following happens only while the button is down; otherwise the move falls through to
        // hover handling.
        if (_dragId is not null && e.LeftButton == MouseButtonState.Pressed) { _lastMouse = p; FollowMouse(); InvalidateVisual(); return; }
        var hit = HitPc(p);
        var id = hit is not null && CanDrag(hit) ? hit.Id : null;     // no hover "press me" on a lone screen
        Cursor = id is not null ? Cursors.SizeAll : Cursors.Arrow;    // 4-way cursor on draggable screens
        if (id != _hoverId) { _hoverId = id; InvalidateVisual(); }
    }
    protected override void OnMouseLeave(MouseEventArgs e) { if (_hoverId is not null && _dragId is null) { _hoverId = null; InvalidateVisual(); } }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var v = HitPc(e.GetPosition(this));
        if (v is null || !CanDrag(v)) return;       // a lone screen shouldn't hint that it can be pulled apart
        var m = e.GetPosition(this);
        _dragId = v.Id; _lastMouse = m;
        // The grab point is stored in model units so it survives any zoom or pan during the drag.
        _grabModel = new Point((m.X - _ox) / _scale, (m.Y - _oy) / _scale);
        _dragDx = _dragDy = 0; _settleId = null; _hoverId = null;
        UpdateSnap();
        // Keyboard focus, so Escape reaches OnKeyDown and cancels the drag.
        CaptureMouse(); Focus(); Hook(true); e.Handled = true;
    }
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => EndDrag(commit: true);
    protected override void OnLostMouseCapture(MouseEventArgs e) => EndDrag(commit: true);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Zeroing the drag first gives the revert a settle offset of zero, so a cancelled screen
        // jumps straight home with no glide.
        if (e.Key == Key.Escape && _dragId is not null) { _dragDx = _dragDy = 0; _snap = (0, 0); EndDrag(commit: false); }
    }

    // Let go. Everything still applies the instant you release (nothing moves mid-drag),
    // and the screen settles briefly into its place on a single slower pass.
    void EndDrag(bool commit)
    {
        if (_dragId is null) return;
        var id = _dragId;
        var snap = _snap ?? (0, 0);
        // The landing offset is the gap between where the screen was held and where it snapped.
        // Tick shrinks it by .72 per frame, so with a held offset of 500 and a snap of 420 the
        // screen starts 80 units away, then 57.6, 41.5 and so on.
        double settleX = _dragDx - snap.dx, settleY = _dragDy - snap.dy;   // start offset = distance from the snapped spot

        // _dragId is cleared before ReleaseMouseCapture because releasing capture raises
        // OnLostMouseCapture, which calls EndDrag again; the null guard at the top then makes that
        // second call return at once.
        _dragId = null; _snap = null; _side = -1; _targetId = null;
        if (IsMouseCaptured) ReleaseMouseCapture();

        // A snap of (0,0) counts as no move whether it was computed or defaulted, so nothing is
        // reported and the screen only settles back.
        if (!commit || (snap.dx == 0 && snap.dy == 0))
        {
            // Nothing (or a cancelled drag): settle back over a couple of frames.
            _settleId = id; _settleX = _dragDx; _settleY = _dragDy;
            Hook(true);
            return;
        }

        // Apply the position right away, in one step.
        _views = _views.Select(v => v.Id != id ? v : v with { GlobalMonitors = v.GlobalMonitors.Select(m => m.Offset(snap.dx, snap.dy)).ToList() }).ToList();
        _settleId = id; _settleX = settleX; _settleY = settleY;    // tiny per-screen settle
        Hook(true);

        // Dragging this PC moves nothing of its own in what is reported: every other PC is
        // reported moved by the opposite offset instead, so this PC stays the fixed origin.
        if (_views.First(v => v.Id == id).IsThisPc)
            foreach (var v in _views.Where(v => !v.IsThisPc)) Moved?.Invoke(v.Id, -snap.dx, -snap.dy);
        else Moved?.Invoke(id, snap.dx, snap.dy);
    }

    void FollowMouse()
    {
        // Recomputed from the current view each frame, so the grabbed point stays under the cursor
        // while the map glides to a new scale or offset.
        _dragDx = (_lastMouse.X - _ox) / _scale - _grabModel.X;
        _dragDy = (_lastMouse.Y - _oy) / _scale - _grabModel.Y;
        UpdateSnap();
    }

    void UpdateSnap()
    {
        var v = _views.First(x => x.Id == _dragId);
        var mine = v.GlobalMonitors;
        if (mine.Count == 0) { _snap = null; return; }
        var mb = Bounds(mine);
        double cx = mb.Left + mb.Width / 2 + _dragDx, cy = mb.Top + mb.Height / 2 + _dragDy;   // the screen's centre
        var others = _views.Where(o => o.Id != v.Id && o.GlobalMonitors.Count > 0).ToList();
        if (others.Count == 0) { _snap = null; return; }

        // 1) The PC closest to the screen's centre decides which neighbour we'd attach to.
        var target = others.OrderBy(o => DistToRect(Bounds(o.GlobalMonitors), cx, cy)).First();
        var tb = Bounds(target.GlobalMonitors);
        _targetId = target.Id;

        // 2) Which side of that PC is the screen nearest? (so it attaches right where it's heading)
        double ux = (cx - (tb.Left + tb.Width / 2.0)) / ((tb.Width + mb.Width) / 2.0);
        double uy = (cy - (tb.Top + tb.Height / 2.0)) / ((tb.Height + mb.Height) / 2.0);
        _side = Math.Abs(ux) >= Math.Abs(uy) ? (ux < 0 ? 0 : 1) : (uy < 0 ? 2 : 3);

        // 3) Put it flush against that side, lined up where it's close.
        var otherMonitors = others.SelectMany(o => o.GlobalMonitors).ToList();
        var pos = PlaceAt(mb, tb, _side, mb.Left + _dragDx, mb.Top + _dragDy);

        // 4) If that spot is somehow taken, use the nearest free one of the four.
        if (mine.Any(a => otherMonitors.Any(b => Overlaps(a.Offset(pos.dx, pos.dy), b))))
        {
            var free = Enumerable.Range(0, 4).Where(s => s != _side)
                .Select(s => (side: s, off: PlaceAt(mb, tb, s, mb.Left + _dragDx, mb.Top + _dragDy)))
                .Where(c => !mine.Any(a => otherMonitors.Any(b => Overlaps(a.Offset(c.off.dx, c.off.dy), b))))
                .OrderBy(c => Math.Pow(c.off.dx - _dragDx, 2) + Math.Pow(c.off.dy - _dragDy, 2)).ToList();
            if (free.Count > 0) { _side = free[0].side; pos = free[0].off; }
            else { pos = Snap(v, (int)_dragDx, (int)_dragDy); _side = -1; }
        }

        _snap = pos;
    }

    // Where to put a screen `d` so it sits against target `t` on `side`: edges flush, and
    // lined up with whatever edge or centre it's nearest.
    (int dx, int dy) PlaceAt(RectI d, RectI t, int side, double wantLeft, double wantTop)
    {
        // Converts 14 screen pixels to model units; at scale 0.1 that is 140 units. The floor on
        // scale avoids dividing by zero.
        double align = 14 / Math.Max(_scale, 0.001);                     // ~14 screen px counts as lined up
        // For example, a 1280-wide screen next to a 1920-wide one must keep 200 units of edge
        // shared.
        int snap = Math.Min(Math.Min(d.Width, t.Width), 200);       // how much of the edge must stay shared
        int snapV = Math.Min(Math.Min(d.Height, t.Height), 200);

        if (side is 0 or 1)
        {
            int x = side == 0 ? t.Left - d.Width : t.Right;              // flush against the chosen edge
            double y = wantTop;
            // Keeps at least snapV units of the moving screen beside the target's edge. The range
            // is never inverted, because snapV is at most both heights.
            y = Math.Clamp(y, t.Top - d.Height + snapV, t.Bottom - snapV);   // keep it adjacent-ish
            // The first match wins in this order: tops, then centres, then bottoms.
            foreach (int a in new[] { t.Top, t.Top + (t.Height - d.Height) / 2, t.Bottom - d.Height })
                if (Math.Abs(y - a) < align) { y = a; break; }           // tops / centres / bottoms line up
            return (x - d.Left, (int)Math.Round(y) - d.Top);
        }
        else   // above / below
        {
            int y = side == 2 ? t.Top - d.Height : t.Bottom;
            double x = wantLeft;
            x = Math.Clamp(x, t.Left - d.Width + snap, t.Right - snap);
            foreach (int a in new[] { t.Left, t.Left + (t.Width - d.Width) / 2, t.Right - d.Width })
                if (Math.Abs(x - a) < align) { x = a; break; }
            return ((int)Math.Round(x) - d.Left, y - d.Top);
        }
    }

    // Squared distance from a point to the nearest point on a screen's footprint.
    static double DistToRect(RectI r, double x, double y)
    {
        // Zero when the point is inside the rectangle.
        double dx = Math.Max(Math.Max(r.Left - x, 0), x - r.Right);
        double dy = Math.Max(Math.Max(r.Top - y, 0), y - r.Bottom);
        return dx * dx + dy * dy;
    }

    // Pick the free position closest to where the screen actually sits.
    (int dx, int dy) Snap(ScreenView v, int dx, int dy)
    {
        var others = _views.Where(o => o.Id != v.Id).SelectMany(o => o.GlobalMonitors).ToList();
        var mine = v.GlobalMonitors;
        (int, int)? best = null; double bestD = double.MaxValue;
        foreach (var m in mine)
        {
            var mm = m.Offset(dx, dy);
            foreach (var o in others)
            {
                // Moves that put edges flush against each other.
                var cands = new (int, int)[] {
                    (o.Right - m.Left, Clamp(mm.Top, o.Top - m.Height + 40, o.Bottom - 40) - m.Top),
                    (o.Left - m.Right, Clamp(mm.Top, o.Top - m.Height + 40, o.Bottom - 40) - m.Top),
                    (Clamp(mm.Left, o.Left - m.Width + 40, o.Right - 40) - m.Left, o.Bottom - m.Top),
                    (Clamp(mm.Left, o.Left - m.Width + 40, o.Right - 40) - m.Left, o.Top - m.Bottom),
                };
                foreach (var (ox, oy) in cands)
                {
                    if (mine.Any(a => others.Any(b => Overlaps(a.Offset(ox, oy), b)))) continue;   // must end up free
                    double d = Math.Pow(ox - dx, 2) + Math.Pow(oy - dy, 2);
                    if (d < bestD) { bestD = d; best = (ox, oy); }
                }
            }
        }
        // (0,0) means no free flush spot was found, and the drag commits nothing.
        return best ?? (0, 0);
    }

    // The shared edge between a and b (diagonal touches ignored), if any.
    static (int, int, int, int)? Touch(RectI a, RectI b)
    {
        int ot = Math.Max(a.Top, b.Top), ob = Math.Min(a.Bottom, b.Bottom);
        int ol = Math.Max(a.Left, b.Left), or = Math.Min(a.Right, b.Right);
        // Edges must match exactly in integer model units, and the overlap along them must be
        // positive, so corner-only contact yields no seam.
        if ((a.Right == b.Left || b.Right == a.Left) && ob > ot) { int x = a.Right == b.Left ? a.Right : a.Left; return (x, ot, x, ob); }
        if ((a.Bottom == b.Top || b.Bottom == a.Top) && or > ol) { int y = a.Bottom == b.Top ? a.Bottom : a.Top; return (ol, y, or, y); }
        return null;
    }

    /// <summary>
    /// Unlike Math.Clamp, an inverted range returns lo instead of throwing; this happens in Snap
    /// for monitors under 40 units tall or wide.
    /// </summary>
    static int Clamp(int v, int lo, int hi) => lo > hi ? lo : Math.Min(Math.Max(v, lo), hi);
    /// <summary>
    /// Strict comparisons mean screens that only share an edge do not overlap; flush placements
    /// depend on this to count as free.
    /// </summary>
    static bool Overlaps(RectI a, RectI b) => a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    // Refit immediately on resize (Tick then chases the new target smoothly).
    protected override void OnRenderSizeChanged(SizeChangedInfo s) { base.OnRenderSizeChanged(s); _hasView = false; Hook(true); }
}
