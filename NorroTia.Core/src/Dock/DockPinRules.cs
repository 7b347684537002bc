using NorroTia.Core.Models;

namespace NorroTia.Core.Dock;

/// <summary>
/// Identity and matching rules for dock pins.
/// </summary>
public static class DockPinRules
{
    private const string AumidKeyPrefix = "aumid:";
    private const string ExecutableKeyPrefix = "exe:";
    private const string PathKeyPrefix = "path:";
    private const string NameKeyPrefix = "name:";

    /// <summary>
    /// One key per pin, compared without case. An app ID wins ("aumid:" plus the trimmed ID, the
    /// form the background matcher looks up); a folder or document pin is keyed by its target; a
    /// program pin by its normalized executable plus its trimmed arguments, so the same program
    /// pinned with other arguments stays a separate pin.
    /// </summary>
    public static string IdentityKey(DockPinnedApp pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        if (!string.IsNullOrWhiteSpace(pin.AppUserModelId))
        {
            return AumidKeyPrefix + pin.AppUserModelId.Trim();
        }

        if (IsPathPin(pin))
        {
            return PathKeyPrefix + NormalizeTargetPath(pin.TargetPath!);
        }

        if (!string.IsNullOrWhiteSpace(pin.ExecutablePath))
        {
            var key = ExecutableKeyPrefix + WindowGrouping.NormalizeExecutablePath(pin.ExecutablePath);
            return string.IsNullOrWhiteSpace(pin.Arguments) ? key : key + "|" + pin.Arguments.Trim();
        }

        return NameKeyPrefix + (pin.DisplayName ?? string.Empty).Trim();
    }

    /// <summary>
    /// A path pin stands for a folder or document: it has a target but neither an executable nor
    /// an app ID, so it never runs as a process of its own.
    /// </summary>
    public static bool IsPathPin(DockPinnedApp pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        return string.IsNullOrWhiteSpace(pin.ExecutablePath)
               && string.IsNullOrWhiteSpace(pin.AppUserModelId)
               && !string.IsNullOrWhiteSpace(pin.TargetPath);
    }

    /// <summary>
    /// True when the pin's own executable is the given one. A path says nothing for path pins, for
    /// the UWP frame host, or for a browser pinned with an app ID (a web app in the shared browser),
    /// so those never match by path.
    /// </summary>
    public static bool MatchesExecutablePath(DockPinnedApp pin, string? executablePath)
    {
        ArgumentNullException.ThrowIfNull(pin);
        if (string.IsNullOrWhiteSpace(executablePath)
            || string.IsNullOrWhiteSpace(pin.ExecutablePath)
            || IsPathPin(pin)
            || DockFileDropRules.IsFrameHostPath(pin.ExecutablePath)
            || (!string.IsNullOrWhiteSpace(pin.AppUserModelId)
                && DockQuitRules.IsBrowserHostExecutable(pin.ExecutablePath)))
        {
            return false;
        }

        return string.Equals(
            WindowGrouping.NormalizeExecutablePath(pin.ExecutablePath),
            WindowGrouping.NormalizeExecutablePath(executablePath),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A field-by-field copy, so later edits to either pin leave the other unchanged. Unknown JSON
    /// members are copied into a new dictionary.
    /// </summary>
    public static DockPinnedApp Copy(DockPinnedApp pin)
    {
        ArgumentNullException.ThrowIfNull(pin);
        return new DockPinnedApp
        {
            DisplayName = pin.DisplayName,
            ExecutablePath = pin.ExecutablePath,
            AppUserModelId = pin.AppUserModelId,
            TargetPath = pin.TargetPath,
            Arguments = pin.Arguments,
            WorkingDirectory = pin.WorkingDirectory,
            IconFile = pin.IconFile,
            ExtensionData = pin.ExtensionData is null ? null : new(pin.ExtensionData),
        };
    }

    private static string NormalizeTargetPath(string targetPath)
    {
        var normalized = WindowGrouping.NormalizeExecutablePath(targetPath);
        // "C:\Docs\" and "C:\Docs" are one pin; a bare drive root keeps its separator.
        var trimmed = normalized.TrimEnd('\\', '/');
        return trimmed.Length == 0 || trimmed.EndsWith(':') ? normalized : trimmed;
    }
}
