/*
 * Reads the first case-insensitive "## Version:" header from TOC text and returns its trimmed
 * value for display, plus a four-part Version.
 */
using System.Text.RegularExpressions;

namespace ElvoVan;

internal sealed record AddonVersion(string Display, Version Number)
{
    public static AddonVersion? FromToc(string source)
    {
        foreach (var line in source.Split('\n'))
        {
            var match = Regex.Match(line.Trim(), @"^##\s*Version:\s*(.+)$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var display = match.Groups[1].Value.Trim();
                var number = Regex.Match(display, @"^(\d+)\.(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:[-+][\w.-]+)?$");
                if (!number.Success)
                {
                    // The first matching header decides: a malformed value returns null without
                    // checking later lines.
                    return null;
                }

                var parsed = Version.TryParse(string.Join(".", Enumerable.Range(1, 4).Select(index =>
                    number.Groups[index].Success ? number.Groups[index].Value : "0")), out var version);
                return parsed ? new AddonVersion(display, version!) : null;
            }
        }
        return null;
    }
}
