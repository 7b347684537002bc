/*
 * Turns raw top-bar inputs into display decisions and text: when a flyout should close after the
 * pointer leaves, how the mouse wheel changes volume, battery and power-mode labels, and
 * link-speed strings. It also turns raw Wi-Fi scan results and audio sessions into deduplicated,
 * ordered lists. Every method is static and pure, so callers supply all state, such as tick counts
 * or raw lists, and methods can be called in any order.
 */
namespace NorroTia.Core.TopBar;

public static class TopBarControlRules
{
    public const int DefaultVolumeWheelStep = 4;
    public const int MaxAudioSessions = 10;
    public const long FlyoutLeaveAutoCloseMs = 1500;

    /// <summary>
    /// Returns true only when the pointer is outside, no interaction is in progress, a leave time
    /// is known, and at least 1500 ms have passed since then. For example, a leave at 10000 closes
    /// the flyout at now 11500 but not at 11499. A null leave time means no leave has been
    /// recorded, so the flyout stays open.
    /// </summary>
    public static bool ShouldAutoCloseFlyoutOnLeave(
        long? leftSinceTickMs,
        long nowTickMs,
        bool pointerInsideFlyoutOrAnchor,
        bool interactionBusy)
    {
        if (pointerInsideFlyoutOrAnchor || interactionBusy || leftSinceTickMs is null)
        {
            return false;
        }

        return nowTickMs - leftSinceTickMs.Value >= FlyoutLeaveAutoCloseMs;
    }

    public static int ClampPercent(int value) => Math.Clamp(value, 0, 100);

    /// <summary>
    /// Each 120 units of delta count as one notch, and any nonzero delta below 120 still counts as
    /// one. A step below 1 becomes 1. For example, current 50, delta -240 and step 4 give 2
    /// notches, so 50 - 8 = 42. A delta of 60 gives 54. The result is always clamped to 0..100,
    /// even when the delta is zero.
    /// </summary>
    public static int AdjustVolumeByWheelDelta(int currentPercent, int wheelDelta, int step = DefaultVolumeWheelStep)
    {
        if (wheelDelta == 0)
        {
            return ClampPercent(currentPercent);
        }

        var normalizedStep = Math.Max(1, step);
        var notches = Math.Max(1, Math.Abs(wheelDelta) / 120);
        var signedDelta = wheelDelta > 0
            ? notches * normalizedStep
            : -(notches * normalizedStep);
        return ClampPercent(currentPercent + signedDelta);
    }

    /// <summary>
    /// Only the two named modes get their own labels; every other value, including out-of-range
    /// enum values, falls back to the third label.
    /// </summary>
    public static string PowerModeLabel(TopBarPowerMode mode) => mode switch
    {
        TopBarPowerMode.BestPowerEfficiency => "最佳能效",
        TopBarPowerMode.BestPerformance => "最佳性能",
        _ => "平衡"
    };

    /// <summary>
    /// Full charge and a negative percent (no battery reading) pick different base labels. The
    /// power-saver suffix is added only when the device is on battery or charging, never when it is
    /// plugged in or the status is unknown.
    /// </summary>
    public static string FormatBatteryHeadline(TopBarBatteryStatus status, int percent, bool isPowerSaver)
    {
        var core = status switch
        {
            TopBarBatteryStatus.Charging => percent >= 100 ? "已充满" : "正在充电",
            TopBarBatteryStatus.PluggedIn => percent < 0 ? "外接电源" : "已接通电源",
            TopBarBatteryStatus.OnBattery => "使用电池",
            _ => "电源状态未知"
        };

        return isPowerSaver && (status == TopBarBatteryStatus.OnBattery || status == TopBarBatteryStatus.Charging)
            ? $"{core} · 省电模式"
            : core;
    }

    public static string FormatBatteryRemaining(
        TopBarBatteryStatus status,
        int percent,
        int? remainingSeconds,
        bool isPowerSaver)
    {
        // This must come before the general plugged-in check below, which would otherwise catch
        // the no-battery case first.
        if (status == TopBarBatteryStatus.PluggedIn && percent < 0)
        {
            return "未检测到电池";
        }

        if (status == TopBarBatteryStatus.Charging)
        {
            return percent >= 100 ? "电池已充满" : "接通电源充电中";
        }

        if (status == TopBarBatteryStatus.PluggedIn)
        {
            return percent >= 100 ? "已充满并接通电源" : "已接通电源";
        }

        // Remaining time is shown only for values above 0 and below 360000 s (100 hours). Other
        // values fall through to the generic on-battery text.
        if (status == TopBarBatteryStatus.OnBattery && remainingSeconds is > 0 and < 360_000)
        {
            // Rounds to whole minutes with a minimum of 1. For example, 3725 s is about 62.08
            // minutes, which rounds to 62 and gives 1 h 2 min. 20 s rounds to 0 and becomes 1
            // minute.
            var minutes = Math.Max(1, (int)Math.Round(remainingSeconds.Value / 60.0));
            var hours = minutes / 60;
            var rest = minutes % 60;
            var text = hours > 0
                ? rest > 0 ? $"预计可用 {hours} 小时 {rest} 分钟" : $"预计可用 {hours} 小时"
                : $"预计可用 {rest} 分钟";

            return isPowerSaver ? $"{text}（省电模式）" : text;
        }

        if (status == TopBarBatteryStatus.OnBattery)
        {
            return isPowerSaver ? "正在使用电池（省电模式）" : "正在计算剩余使用时间";
        }

        return "等待系统汇报电源状态";
    }

    /// <summary>
    /// Returns null for null or non-positive input. Gbps keeps one optional decimal, while Mbps and
    /// Kbps truncate by integer division. For example, 1500000000 gives 1.5 Gbps, 866700000 gives
    /// 866 Mbps, and 999 gives 0 Kbps, which is raised to 1 Kbps.
    /// </summary>
    public static string? FormatLinkSpeed(long? bitsPerSecond)
    {
        if (bitsPerSecond is null or <= 0)
        {
            return null;
        }

        return bitsPerSecond.Value switch
        {
            >= 1_000_000_000 => $"{bitsPerSecond.Value / 1_000_000_000.0:0.#} Gbps",
            >= 1_000_000 => $"{Math.Max(1L, bitsPerSecond.Value / 1_000_000L)} Mbps",
            _ => $"{Math.Max(1L, bitsPerSecond.Value / 1_000L)} Kbps"
        };
    }

    /// <summary>
    /// Entries are keyed by trimmed SSID, security flag and profile name, with an empty string
    /// standing for no profile. Entries with a blank SSID are dropped. When keys repeat, the merged
    /// entry keeps the first entry's other fields and takes the highest signal and the OR of the
    /// connected and saved flags. Different profiles for the same SSID stay as separate entries.
    /// </summary>
    public static IReadOnlyList<TopBarWifiNetwork> DeduplicateAndSortWifiNetworks(
        IEnumerable<TopBarWifiNetwork> raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var bySsidAndSecurity = new Dictionary<(string Ssid, bool IsSecured, string Profile), TopBarWifiNetwork>();

        foreach (var item in raw)
        {
            var ssid = item.Ssid?.Trim();
            if (string.IsNullOrEmpty(ssid))
            {
                continue;
            }

            var profile = string.IsNullOrWhiteSpace(item.ProfileName) ? null : item.ProfileName;
            var key = (ssid, item.IsSecured, profile ?? string.Empty);
            var normalized = item with
            {
                Ssid = ssid,
                ProfileName = profile,
                IsSaved = item.IsSaved && profile is not null,
                SignalQuality = ClampPercent(item.SignalQuality)
            };

            if (!bySsidAndSecurity.TryGetValue(key, out var existing))
            {
                bySsidAndSecurity[key] = normalized;
                continue;
            }

            bySsidAndSecurity[key] = existing with
            {
                SignalQuality = Math.Max(existing.SignalQuality, normalized.SignalQuality),
                IsConnected = existing.IsConnected || normalized.IsConnected,
                IsSaved = existing.IsSaved || normalized.IsSaved
            };
        }

        // Holds the SSID and security pairs that have at least one entry with a profile name. The
        // loop below uses it to drop the matching profile-less entries.
        var savedSsids = bySsidAndSecurity.Keys
            .Where(k => k.Profile.Length > 0)
            .Select(k => (k.Ssid, k.IsSecured))
            .ToHashSet();

        var deduped = new List<TopBarWifiNetwork>(bySsidAndSecurity.Count);
        foreach (var (key, value) in bySsidAndSecurity)
        {
            if (key.Profile.Length == 0 && savedSsids.Contains((key.Ssid, key.IsSecured)))
            {
                continue;
            }

            var quality = value.SignalQuality;
            // A profiled entry takes the signal of its profile-less twin if that signal is higher,
            // so dropping the twin loses no signal reading.
            if (key.Profile.Length > 0 &&
                bySsidAndSecurity.TryGetValue((key.Ssid, key.IsSecured, string.Empty), out var flat))
            {
                quality = Math.Max(quality, flat.SignalQuality);
            }

            deduped.Add(value with { SignalQuality = quality });
        }

        // Ordered connected first, then saved, then strongest signal, then SSID ignoring case.
        return deduped
            .OrderByDescending(network => network.IsConnected)
            .ThenByDescending(network => network.IsSaved)
            .ThenByDescending(network => network.SignalQuality)
            .ThenBy(network => network.Ssid, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Sessions with process id 0 or a blank name are dropped. Duplicates by process id merge into
    /// one: the first name is kept, the volume is the maximum, muted holds only if all duplicates
    /// are muted, and active holds if any is. The result lists active sessions first, then sorts by
    /// name ignoring case, and keeps at most 10.
    /// </summary>
    public static IReadOnlyList<TopBarAudioSession> NormalizeAudioSessions(
        IEnumerable<TopBarAudioSession> raw)
    {
        ArgumentNullException.ThrowIfNull(raw);

        var byProcess = new Dictionary<uint, TopBarAudioSession>();
        foreach (var session in raw)
        {
            if (session.ProcessId == 0)
            {
                continue;
            }

            var name = session.DisplayName?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                continue;
            }

            var normalized = session with
            {
                DisplayName = name,
                VolumePercent = ClampPercent(session.VolumePercent)
            };

            if (!byProcess.TryGetValue(session.ProcessId, out var existing))
            {
                byProcess[session.ProcessId] = normalized;
                continue;
            }

            byProcess[session.ProcessId] = new TopBarAudioSession(
                session.ProcessId,
                existing.DisplayName,
                Math.Max(existing.VolumePercent, normalized.VolumePercent),
                existing.IsMuted && normalized.IsMuted,
                existing.IsActive || normalized.IsActive);
        }

        return byProcess.Values
            .OrderByDescending(session => session.IsActive)
            .ThenBy(session => session.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Take(MaxAudioSessions)
            .ToList();
    }
}
