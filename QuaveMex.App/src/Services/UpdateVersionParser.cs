using System.Globalization;

namespace QuaveMex.App.Services;

public static class UpdateVersionParser
{
    /// <summary>
    /// Compares dotted versions part by part as numbers, so "1.10.0" is above "1.9.0". A missing
    /// part counts as 0 ("1.5" equals "1.5.0"), and so does a part that is not a number.
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        var a = Parts(left);
        var b = Parts(right);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var result = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (result != 0)
                return result;
        }

        return 0;
    }

    private static int[] Parts(string? version) =>
        (version ?? string.Empty).Trim().Split('.')
            .Select(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var number) ? number : 0)
            .ToArray();
}
