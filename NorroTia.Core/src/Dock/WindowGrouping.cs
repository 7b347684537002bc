namespace NorroTia.Core.Dock;

/// <summary>
/// Shared path rules for grouping windows and processes by the executable that runs them.
/// </summary>
public static class WindowGrouping
{
    private const string ExtendedPathPrefix = @"\\?\";
    private const string ExtendedUncPrefix = @"\\?\UNC\";

    /// <summary>
    /// Groups windows by app, in the order each app's first window appears: by app ID when the
    /// window has one ("aumid:" plus the ID, the form <see cref="DockPinRules.IdentityKey"/> gives),
    /// otherwise by executable ("exe:" plus the normalized path). Windows with neither are left out.
    /// </summary>
    public static IReadOnlyList<WindowGroup> Group(IReadOnlyList<TrackedWindow> windows)
    {
        ArgumentNullException.ThrowIfNull(windows);
        var order = new List<string>();
        var byKey = new Dictionary<string, List<TrackedWindow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var window in windows)
        {
            var key = !string.IsNullOrWhiteSpace(window.AppUserModelId)
                ? "aumid:" + window.AppUserModelId.Trim()
                : !string.IsNullOrWhiteSpace(window.ExecutablePath)
                    ? "exe:" + NormalizeExecutablePath(window.ExecutablePath)
                    : null;
            if (key is null)
            {
                continue;
            }

            if (!byKey.TryGetValue(key, out var members))
            {
                byKey[key] = members = [];
                order.Add(key);
            }

            members.Add(window);
        }

        return order.Select(key =>
        {
            var members = byKey[key];
            var executable = members.Select(window => window.ExecutablePath)
                .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path));
            var name = AppDisplayNameRules.Normalize(null, executable)
                ?? (string.IsNullOrWhiteSpace(executable) ? members[0].Title : Path.GetFileNameWithoutExtension(executable));
            return new WindowGroup(key, name, members);
        }).ToArray();
    }

    /// <summary>
    /// One spelling per executable: trimmed, unquoted, environment variables expanded, the \\?\
    /// prefix removed and, for fully qualified paths, made absolute with the platform separator.
    /// Case is kept, so callers compare the result without case. Blank input gives an empty string.
    /// </summary>
    public static string NormalizeExecutablePath(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return string.Empty;
        }

        var path = executablePath.Trim().Trim('"').Trim();
        if (path.Contains('%'))
        {
            path = Environment.ExpandEnvironmentVariables(path);
        }

        // "\\?\UNC\server\share" becomes "\\server\share"; "\\?\C:\x" becomes "C:\x".
        if (path.StartsWith(ExtendedUncPrefix, StringComparison.OrdinalIgnoreCase))
        {
            path = @"\\" + path[ExtendedUncPrefix.Length..];
        }
        else if (path.StartsWith(ExtendedPathPrefix, StringComparison.Ordinal))
        {
            path = path[ExtendedPathPrefix.Length..];
        }

        if (Path.DirectorySeparatorChar != Path.AltDirectorySeparatorChar)
        {
            path = path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
        }

        if (Path.IsPathFullyQualified(path))
        {
            try
            {
                // Resolves "." and ".." segments and collapses doubled separators.
                path = Path.GetFullPath(path);
            }
            catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException)
            {
                // The path is kept as written when it cannot be resolved.
            }
        }

        return path;
    }
}
