namespace NorroTia.Core.Models;

/// <summary>
/// Screen keys and display identity for the per-screen profiles. A null screen key always means
/// the primary (root) desktop.
/// </summary>
public static class MultiScreenRules
{
    /// <summary>Stored key that names the primary desktop explicitly.</summary>
    private const string PrimaryScreenKey = "primary";

    /// <summary>
    /// Null, blank and "primary" (any case) give null, meaning the primary desktop. Any other key
    /// is only trimmed: keys are device paths compared ordinally, so case is kept.
    /// </summary>
    public static string? NormalizeScreenKey(string? screenKey)
    {
        if (string.IsNullOrWhiteSpace(screenKey))
        {
            return null;
        }

        var trimmed = screenKey.Trim();
        return string.Equals(trimmed, PrimaryScreenKey, StringComparison.OrdinalIgnoreCase)
            ? null
            : trimmed;
    }

    /// <summary>
    /// The EDID model id (three letters of manufacturer plus four hex digits of product) found in
    /// a hardware id, a device interface path or a bare id, in upper case.
    /// "MONITOR\GSM5B08" and "\\?\DISPLAY#GSM5B08#5&amp;1a2b&amp;0&amp;UID4352#{…}" both give "GSM5B08";
    /// "\\.\DISPLAY1", blank or null give null.
    /// </summary>
    public static string? ExtractHardwareModelId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        foreach (var segment in value.Split(['\\', '/', '#'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (IsModelId(segment))
            {
                return segment.ToUpperInvariant();
            }
        }

        return null;
    }

    /// <summary>Trims and collapses inner runs of blanks; blank or null gives null.</summary>
    public static string? NormalizeFriendlyName(string? friendlyName)
    {
        if (string.IsNullOrWhiteSpace(friendlyName))
        {
            return null;
        }

        return string.Join(' ', friendlyName.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// The experience of a screen nobody has set up yet: every component exists with its default
    /// settings and placement, but none is shown.
    /// </summary>
    public static DesktopExperienceState CreateBlankExperience()
    {
        var experience = DesktopExperienceRules.CreateDefault();
        foreach (var component in experience.Components)
        {
            component.IsVisible = false;
        }

        return experience;
    }

    /// <summary>
    /// A new secondary profile with a blank experience and the default quick places. The identity
    /// values are stored as given.
    /// </summary>
    public static ScreenProfileState CreateBlankProfile(
        string monitorKey,
        string? deviceName,
        string? displayLabel) =>
        new()
        {
            MonitorKey = monitorKey,
            LastKnownDeviceName = deviceName,
            DisplayLabel = displayLabel,
            Experience = CreateBlankExperience(),
            QuickPlaces = QuickPlaceRules.CreateDefaults(),
        };

    private static bool IsModelId(string segment)
    {
        if (segment.Length != 7)
        {
            return false;
        }

        for (var i = 0; i < 3; i++)
        {
            if (!char.IsAsciiLetter(segment[i]))
            {
                return false;
            }
        }

        for (var i = 3; i < 7; i++)
        {
            if (!char.IsAsciiHexDigit(segment[i]))
            {
                return false;
            }
        }

        return true;
    }
}
