namespace SolvaRo.Core;

/// <summary>
/// Version comparison close enough to SemVer {https://semver.org}: MAJOR.MINOR.PATCH with an
/// optional pre-release tail. Build metadata is ignored (NuGet compares "1.2.3+r.5456" equal
/// to "1.2.3"); a pre-release sorts BELOW its release.
/// </summary>
public static class SemVer
{
    public static int Compare(string a, string b)
    {
        Split(a, out var an, out var ap);
        Split(b, out var bn, out var bp);
        for (var i = 0; i < 3; i++)
        {
            // The numeric core decides first, so a pre-release tail only matters between equal
            // cores.
            if (an[i] != bn[i]) return an[i].CompareTo(bn[i]);
        }
        if (ap == bp) return 0;
        // "1.2.0" ranks above "1.2.0-rc.1".
        if (ap.Length == 0) return 1;   // no pre-release > pre-release
        if (bp.Length == 0) return -1;
        var ax = ap.Split('.');
        var bx = bp.Split('.');
        for (var i = 0; i < Math.Min(ax.Length, bx.Length); i++)
        {
            var an_ = int.TryParse(ax[i], out var n1);
            var bn_ = int.TryParse(bx[i], out var n2);
            // Numeric identifiers compare as numbers ("rc.2" < "rc.10") and rank below
            // alphanumeric ones ("1" < "alpha").
            var c = an_ && bn_ ? n1.CompareTo(n2)
                    : an_ ? -1
                    : bn_ ? 1
                    : string.CompareOrdinal(ax[i], bx[i]);
            if (c != 0) return c;
        }
        // If all shared fields are equal, the longer tail wins: "alpha.1" > "alpha".
        return ax.Length.CompareTo(bx.Length);
    }

    public static bool Newer(string a, string b) => Compare(a, b) > 0;

    private static void Split(string v, out int[] nums, out string pre)
    {
        v = (v ?? "").Trim().TrimStart('v', 'V');
        var plus = v.IndexOf('+');
        if (plus >= 0) v = v[..plus];
        var dash = v.IndexOf('-');
        pre = dash >= 0 ? v[(dash + 1)..] : "";
        var core = (dash >= 0 ? v[..dash] : v).Split('.');
        nums = new int[3];
        // Missing or unparsable parts stay 0, so "1.2" equals "1.2.0". Parts past the third are
        // ignored.
        for (var i = 0; i < 3 && i < core.Length; i++) int.TryParse(core[i], out nums[i]);
    }
}
