using System.Windows.Media;

namespace NorroTia.App.Services;

/// <summary>
/// Fonts installed on this machine, looked up by family name in any of its languages (e.g. both
/// "Microsoft YaHei" and "微软雅黑").
/// </summary>
internal static class InstalledFontCatalog
{
    /// <summary>The installed family's own name for <paramref name="name"/>, or null when no installed family carries it.</summary>
    internal static string? Resolve(string name)
    {
        var wanted = name.Trim();
        foreach (var family in Fonts.SystemFontFamilies)
        {
            if (string.Equals(family.Source, wanted, StringComparison.OrdinalIgnoreCase) ||
                family.FamilyNames.Values.Any(familyName =>
                    string.Equals(familyName, wanted, StringComparison.OrdinalIgnoreCase)))
                return family.Source;
        }
        return null;
    }

    internal static FontFamily Create(string resolvedName) => new(resolvedName);
}
