using System.Globalization;

namespace SFML.Game.Framework.Update;

/// <summary>
/// Compares dotted version strings such as "1.2.2.0".
/// </summary>
public static class RuntimeVersionUtil
{
    /// <summary>
    /// Compares two dotted numeric versions part by part; missing parts count as 0.
    /// A malformed version (empty or with a non-numeric part) sorts below every well-formed one.
    /// </summary>
    /// <returns>Less than 0 when <paramref name="a"/> is older, 0 when equal, greater than 0 when newer.</returns>
    public static int CompareVersions(string a, string b)
    {
        int[]? left = Parse(a);
        int[]? right = Parse(b);

        if (left == null || right == null)
            return (left == null ? 0 : 1) - (right == null ? 0 : 1);

        for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
        {
            int cmp = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
            if (cmp != 0)
                return cmp;
        }

        return 0;
    }

    private static int[]? Parse(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
            return null;

        string[] parts = version.Trim().Split('.');
        int[] numbers = new int[parts.Length];

        for (int i = 0; i < parts.Length; i++)
        {
            // NumberStyles.None accepts digits only. A sign, inner spaces, an empty part as in
            // "1..2", or a part above int.MaxValue makes the version malformed.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        }

        return numbers;
    }
}
