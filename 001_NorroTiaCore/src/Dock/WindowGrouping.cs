namespace NorroTia.Core.Dock;

/// <summary>
/// Shared path rules for grouping windows and processes by the executable that runs them.
/// </summary>
public static class WindowGrouping
{
    private const string ExtendedPathPrefix = @"\\?\";
    private const string ExtendedUncPrefix = @"\\?\UNC\";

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
