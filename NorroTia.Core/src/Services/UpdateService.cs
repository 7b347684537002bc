/*
 * Declares immutable records describing an update check's outcome, a release and its installer
 * asset, plus an exception type for download failures.
 */
namespace NorroTia.Core.Services;

public sealed record UpdateAsset(string Name, Uri DownloadUrl, long Size, string Sha256, Uri? FallbackDownloadUrl = null);

/// <summary>A published release plus its selected installer.</summary>
public sealed record UpdateRelease(Version Version, string Notes, Uri PageUrl, UpdateAsset Installer);

/// <summary>
/// RetryAfterUtc defaults to null, so callers can leave it out.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateRelease? Release,
    string? ErrorMessage,
    DateTimeOffset? RetryAfterUtc = null);

public sealed class UpdateDownloadException(string message) : Exception(message);
