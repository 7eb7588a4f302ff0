/*
 * Record of a peer's identity, presence, monitor rectangles and round-trip milliseconds.
 */
namespace Many.Core;

public sealed record ScreenView(
    string Id,
    string Name,
    bool IsThisPc,
    bool Online,
    List<RectI> GlobalMonitors,
    int RttMs);
