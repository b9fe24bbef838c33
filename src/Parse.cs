using System.Globalization;

namespace HeadHunter2;

/// <summary>
/// Invariant-culture numbers, so "0.25" parses the same whatever culture the game is running in.
/// </summary>
internal static class Parse
{
    public static bool F(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    public static bool I(string s, out int v) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
}
