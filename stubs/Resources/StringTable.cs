/*
 * Each getter returns angle-bracketed text built only from its own number, so callers see that
 * number instead of real wording.
 */
namespace Resources;

/// <summary>
/// Stand-in for the program's hidden string table: every string is a placeholder that only names
/// its number. The real table is not part of this repository.
/// </summary>
public static class StringTable
{
    private static string Placeholder(int n) => $"<string {n}>";

    public static string GetString9() => Placeholder(9);
    public static string GetString21() => Placeholder(21);
    public static string GetString37() => Placeholder(37);
    public static string GetString161() => Placeholder(161);
    public static string GetString162() => Placeholder(162);
    public static string GetString163() => Placeholder(163);
    public static string GetString164() => Placeholder(164);
    public static string GetString165() => Placeholder(165);
    public static string GetString166() => Placeholder(166);
    public static string GetString167() => Placeholder(167);
    public static string GetString168() => Placeholder(168);
    public static string GetString169() => Placeholder(169);
    public static string GetString170() => Placeholder(170);
    public static string GetString171() => Placeholder(171);
    public static string GetString172() => Placeholder(172);
    public static string GetString173() => Placeholder(173);
    public static string GetString174() => Placeholder(174);
    public static string GetString175() => Placeholder(175);
    public static string GetString176() => Placeholder(176);
    public static string GetString177() => Placeholder(177);
    public static string GetString178() => Placeholder(178);
    public static string GetString179() => Placeholder(179);
    public static string GetString180() => Placeholder(180);
    public static string GetString242() => Placeholder(242);
    public static string GetString243() => Placeholder(243);
    public static string GetString244() => Placeholder(244);
    public static string GetString245() => Placeholder(245);
    public static string GetString334() => Placeholder(334);
    public static string GetString335() => Placeholder(335);
    public static string GetString336() => Placeholder(336);
    public static string GetString337() => Placeholder(337);
    public static string GetString338() => Placeholder(338);
    public static string GetString339() => Placeholder(339);
    public static string GetString340() => Placeholder(340);
    public static string GetString341() => Placeholder(341);
    public static string GetString342() => Placeholder(342);
    public static string GetString343() => Placeholder(343);
    public static string GetString344() => Placeholder(344);
    public static string GetString345() => Placeholder(345);
}
