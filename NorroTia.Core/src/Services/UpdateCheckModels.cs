/*
 * Data shapes for an update check: the outcome status, a release with its version, notes, page and
 * installer asset, and an exception for failed downloads.
 */
namespace NorroTia.Core.Services;

public enum UpdateCheckStatus { Success, UpToDate, NoWindowsInstaller, Failed, RateLimited, NotModified, NoReleases }

public sealed record UpdateAsset(string Name, Uri DownloadUrl, long Size, string? Sha256);

public sealed record UpdateRelease(Version Version, string? Notes, Uri PageUrl, UpdateAsset Installer);

public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    UpdateRelease? Release,
    string? ErrorMessage,
    DateTimeOffset? RetryAfterUtc = null);

public sealed class UpdateDownloadException(string message) : Exception(message);
