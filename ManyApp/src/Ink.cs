/*
 * Shared palette: fixed colours, a cyan→blue→violet ramp, an alpha override and a diagonal
 * gradient brush built from the same three colours.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Many.App;

/// <summary>The Many visual language: cyan → blue → violet departing signal on pale ice.</summary>
internal static class Ink
{
    public static readonly Color Cyan   = Color.FromRgb(34, 211, 238);
    public static readonly Color Blue   = Color.FromRgb(59, 130, 246);
    public static readonly Color Violet = Color.FromRgb(139, 92, 246);
    public static readonly Color Slate  = Color.FromRgb(148, 163, 184);
    public static readonly Color Line   = Color.FromRgb(226, 232, 240);

    /// <summary>
    /// Each channel is interpolated and then cast, which truncates. Halfway from 34 to 59 gives 46.
    /// </summary>
    public static Color Lerp(Color a, Color b, double t) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * t), (byte)(a.R + (b.R - a.R) * t),
        (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Two halves: 0–0.5 runs cyan to blue and 0.5–1 runs blue to violet. At(0.5) is exactly Blue.
    /// </summary>
    public static Color At(double t) => t < .5 ? Lerp(Cyan, Blue, t * 2) : Lerp(Blue, Violet, (t - .5) * 2);

    /// <summary>
    /// Alpha is clamped to 0..1 and scaled, so 0.5 gives 127 and 1.4 gives 255.
    /// </summary>
    public static Color A(Color c, double a) => Color.FromArgb((byte)(Math.Clamp(a, 0, 1) * 255), c.R, c.G, c.B);

    public static Brush Grad(Rect r)
    {
        var stops = new GradientStopCollection
        {
            new GradientStop(Cyan, 0), new GradientStop(Blue, .5), new GradientStop(Violet, 1),
        };
        // Absolute mapping makes the ramp span the given rectangle in drawing coordinates, from
        // cyan at the top-left to violet at the bottom-right.
        return new LinearGradientBrush(stops, new Point(r.Left, r.Top), new Point(r.Right, r.Bottom))
        { MappingMode = BrushMappingMode.Absolute };
    }
}
