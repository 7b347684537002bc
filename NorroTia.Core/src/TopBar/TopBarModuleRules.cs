/*
 * Stateless rules that turn raw readings into what the top bar shows: to-do counts, Win32 battery
 * and adapter data, SSID bytes, keyboard layout handles, input-method profiles, audio gain, and
 * peripheral, performance and weather snapshots and the clock. Network choice runs from the
 * substring classifiers through IsUsableNetworkAdapter into SelectActiveNetworkAdapterIndex.
 * DescribeNetwork and FormatNetworkLabel both pass the SSID through SanitizeSsid and
 * FormatWirelessLabel, so the stored label and a relabel agree. Input-method rows get keys from
 * BuildInputMethodKey and are de-duplicated by NormalizeInputMethodOptions, which fills blank tags
 * from FormatInputMethodLanguageTag. The only shared state is one read-only strict UTF-8 encoder.
 */
using System.Globalization;
using System.Text;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.TopBar;

public static class TopBarModuleRules
{
    /// <summary>
    /// Bit 0x08 of the Win32 battery flag marks charging. It is tested only when AC power is
    /// reported online.
    /// </summary>
    private const int BatteryChargingFlag = 0x08;
    /// <summary>
    /// SSIDs longer than this are cut to one character fewer plus an ellipsis, so a shown name
    /// never exceeds this many characters.
    /// </summary>
    public const int MaxNetworkSsidDisplayLength = 14;
    /// <summary>
    /// The native-mode bit of an IME conversion mode. When it is clear, DescribeInputMethod reports
    /// the English-mode label instead of the Chinese one.
    /// </summary>
    public const int ConversionModeNative = 0x0001;

    /// <summary>
    /// Emits no BOM and throws DecoderFallbackException on invalid bytes instead of substituting.
    /// DecodeSsidBytes depends on that exception to reach its ANSI fallback.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>Regular non-empty items that are not completed.</summary>
    public static int CountIncompleteTodos(IEnumerable<TodoWidgetState> widgets)
    {
        // Sums per-widget counts, so no widgets or no items gives 0. Notes and other kinds,
        // completed items and items with blank text are all excluded.
        return widgets.Sum(
            widget => widget.Items.Count(
                item => item.Kind == TodoItemKind.Todo && !item.IsCompleted && !string.IsNullOrWhiteSpace(item.Text)));
    }

    /// <summary>Same-day list count plus carry-over (matches TodoService.BelongsToTodayList).</summary>
    public static int CountIncompleteTodosToday(
        IEnumerable<TodoWidgetState> widgets,
        DateTime? today = null)
    {
        // The time part is dropped, so any moment of a day selects that whole day. Without an
        // argument, the local current date is used.
        var target = (today ?? DateTime.Today).Date;
        return widgets.Sum(
            widget => widget.Items.Count(
                item => item.Kind == TodoItemKind.Todo
                        && !item.IsCompleted
                        && !string.IsNullOrWhiteSpace(item.Text)
                        && TodoService.BelongsToTodayList(item, target, widget.CarryOverIncomplete)));
    }

    public static TodoItemState? NextTimedTodoToday(IEnumerable<TodoItemState> items, DateTime now)
    {
        // Keeps open to-dos due today whose time has not yet passed; a deadline exactly equal to
        // now still counts. Orders them by time and returns the earliest, or null if none. At
        // 14:30 with deadlines 14:00, 15:00 and 16:00, the 15:00 item is returned. OrderBy is
        // stable, so equal times keep input order.
        return items
            .Where(
                item =>
                    item.Kind == TodoItemKind.Todo
                    && !item.IsCompleted
                    && !string.IsNullOrWhiteSpace(item.Text)
                    && item.DeadlineDate?.Date == now.Date
                    && item.DeadlineTime is { } time
                    && now.Date.Add(time.ToTimeSpan()) >= now)
            .OrderBy(item => item.DeadlineTime)
            .FirstOrDefault();
    }

    /// <summary>Native Win32 battery status to the same bucket names used on mac.</summary>
    public static TopBarBatteryStatus ClassifyBattery(int acLineStatus, int batteryFlag)
    {
        // AC status 0 means on battery, and 1 means online, where the charging bit splits Charging
        // from PluggedIn. Any other value, including the Win32 unknown value 255, maps to Unknown.
        // For example, status 1 with flag 0x09 has bit 0x08 set and gives Charging.
        return acLineStatus switch
        {
            0 => TopBarBatteryStatus.OnBattery,
            1 => (batteryFlag & BatteryChargingFlag) != 0
                ? TopBarBatteryStatus.Charging
                : TopBarBatteryStatus.PluggedIn,
            _ => TopBarBatteryStatus.Unknown,
        };
    }

    /// <summary>Device exposes a real 0—100 percentage.</summary>
    public static bool IsBatteryPercentKnown(int lifePercent)
    {
        // Win32 reports 255 when the percentage is unknown, so that value and any negative value
        // fail this range check.
        return lifePercent is >= 0 and <= 100;
    }

    /// <summary>Connected when any interface is up; labelled WLAN when one of those is wireless.</summary>
    public static (bool connected, string label) ClassifyNetwork(IEnumerable<(bool isUp, bool isWireless)> interfaces)
    {
        // Only interfaces that are up matter. The wireless label wins if any of them is wireless,
        // even when a wired one is also up.
        var candidates = interfaces.Where(candidate => candidate.isUp).ToList();
        if (candidates.Count == 0)
        {
            return (false, "未连接");
        }

        return (true, candidates.Any(candidate => candidate.isWireless) ? "WLAN" : "以太网");
    }

    /// <summary>VM/VPN/filter detection by adapter name and driver description.</summary>
    public static bool IsVirtualOrFilterAdapter(string name, string description)
    {
        // A case-insensitive substring test over the name, a space and the description, so a hit
        // in either field counts. Filter and pseudo adapters are included first. The broad
        // "Virtual" and "VPN" substrings also catch many descriptions not listed one by one.
        var joined = name + " " + description;
        return IsFilterOrPseudoAdapter(name, description)
            || joined.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("WSL", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Docker", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("ZeroTier", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("WireGuard", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("TAP-Windows", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Wintun", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("OpenVPN", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Hamachi", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Radmin", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("SoftEther", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Sangfor", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("VNIC", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("VPN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Driver software that wraps real adapters and must not win the connectivity-label election.</summary>
    private static bool IsFilterOrPseudoAdapter(string name, string description)
    {
        // The trailing space in "WFP " limits that match to the token followed by a space. The
        // three WAN Miniport entries are matched by their exact parenthesised forms only.
        var joined = name + " " + description;
        return joined.Contains("WFP ", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("LightWeight Filter", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("QoS Packet Scheduler", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Filter Driver", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("WAN Miniport (IP)", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("WAN Miniport (IPv6)", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("WAN Miniport (Network Monitor)", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Kernel Debug", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Loopback", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("Npcap", StringComparison.OrdinalIgnoreCase)
            || joined.Contains("KM-TEST", StringComparison.OrdinalIgnoreCase)
            // Wi-Fi Direct / Microsoft Wi-Fi Direct Virtual Adapter (often masquerades as wireless).
            || joined.Contains("Wi-Fi Direct", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when this adapter is eligible for the HUD connectivity label (real hardware or Hyper-V internal switch, with a usable default path or address).</summary>
    public static bool IsUsableNetworkAdapter(NetworkAdapterCandidate adapter)
    {
        // Down or loopback/tunnel adapters are rejected before any name test.
        ArgumentNullException.ThrowIfNull(adapter);
        if (!adapter.IsUp || adapter.IsLoopbackOrTunnel)
        {
            return false;
        }

        // Virtual adapters only count when they have speed, a default gateway and a usable address.
        if (IsVirtualOrFilterAdapter(adapter.Name, adapter.Description))
        {
            // Virtual adapters must pass all three checks. A speed of 0 or less, a missing gateway
            // or a missing usable address each rejects them.
            if (adapter.Speed <= 0 || !adapter.HasDefaultGateway || !adapter.HasUsableUnicastIp)
            {
                return false;
            }
            // Filter and pseudo adapters also match IsVirtualOrFilterAdapter. They reach this
            // point and are rejected even when fully configured.
            if (IsFilterOrPseudoAdapter(adapter.Name, adapter.Description))
            {
                return false;
            }
            // Hyper-V internal switch is a normal LAN segment here (e.g. WSL / VM bridge), not a tunnel.
            return adapter.Name.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
                   || adapter.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase);
        }

        // PPP links need both a default gateway and a usable address.
        if (adapter.IsPpp)
        {
            // PPP links skip the speed check and need both a gateway and an address.
            return adapter.HasDefaultGateway && adapter.HasUsableUnicastIp;
        }

        if (adapter.Speed <= 0)
        {
            return false;
        }

        // A physical adapter with positive speed needs only one of the two: a gateway, or a usable
        // address.
        return adapter.HasDefaultGateway || adapter.HasUsableUnicastIp;
    }

    /// <summary>
    /// Selects which interface to label in the HUD: prefer wired with a default gateway, then Wi-Fi with a
    /// default gateway, then other Wi-Fi, then other wired, then virtual adapters.
    /// Earlier entries win within each tier.
    /// </summary>
    public static int SelectActiveNetworkAdapterIndex(IReadOnlyList<NetworkAdapterCandidate> adapters)
    {
        // Each tier slot holds the first qualifying index and -1 means unset. The order of the
        // checks after the loop sets the priority between tiers.
        ArgumentNullException.ThrowIfNull(adapters);
        var wired = -1;
        var wireless = -1;
        var wiredFallback = -1;
        var wirelessFallback = -1;
        var virtualFallback = -1;

        for (var index = 0; index < adapters.Count; index += 1)
        {
            var adapter = adapters[index];
            if (!IsUsableNetworkAdapter(adapter))
            {
                continue;
            }

            // Usable virtual adapters are kept only as the last resort, whatever their gateway
            // state.
            if (IsVirtualOrFilterAdapter(adapter.Name, adapter.Description))
            {
                if (virtualFallback < 0)
                {
                    virtualFallback = index;
                }
                continue;
            }

            if (!adapter.IsWireless)
            {
                // A second wired adapter with a gateway, arriving after the gateway slot is taken,
                // falls into the fallback slot if that is still empty.
                if (adapter.HasDefaultGateway && wired < 0)
                {
                    wired = index;
                }
                else if (wiredFallback < 0)
                {
                    wiredFallback = index;
                }
                continue;
            }

            if (adapter.HasDefaultGateway && wireless < 0)
            {
                wireless = index;
            }
            else if (wirelessFallback < 0)
            {
                wirelessFallback = index;
            }
        }

        if (wired >= 0)
        {
            return wired;
        }

        if (wireless >= 0)
        {
            return wireless;
        }

        // Wireless without a gateway ranks above wired without one. For adapters [Wi-Fi no
        // gateway, Ethernet no gateway], index 0 is returned.
        if (wirelessFallback >= 0)
        {
            return wirelessFallback;
        }

        if (wiredFallback >= 0)
        {
            return wiredFallback;
        }

        // Returns -1 when nothing is usable, including for an empty list.
        return virtualFallback;
    }

    /// <summary>Decodes a NUL-terminated SSID payload with UTF-8 first, then ANSI fallback for drivers with non-UTF-8 stacks.</summary>
    public static string? DecodeSsidBytes(
        ReadOnlySpan<byte> rawBytes,
        Func<ReadOnlySpan<byte>, string?>? ansiFallback = null)
    {
        // The payload ends at the first NUL byte; with none, the whole span is used. An empty
        // payload, such as a leading NUL, gives null.
        var terminator = rawBytes.IndexOf((byte)0);
        var payload = terminator >= 0 ? rawBytes[..terminator] : rawBytes;
        if (payload.IsEmpty)
        {
            return null;
        }

        try
        {
            // Valid UTF-8 is decoded and sanitized. A string that is blank after control
            // characters are removed still becomes null.
            return SanitizeSsid(StrictUtf8.GetString(payload));
        }
        catch (DecoderFallbackException)
        {
            // With no fallback delegate, invalid UTF-8 gives null. Fallback text that is blank or
            // contains U+FFFD, the replacement character, is rejected as a lossy decode.
            var decoded = ansiFallback?.Invoke(payload);
            if (string.IsNullOrWhiteSpace(decoded) || decoded.Contains('\uFFFD'))
            {
                return null;
            }

            return SanitizeSsid(decoded);
        }
    }

    public static TopBarNetworkStatus DescribeNetwork(
        bool connected,
        bool isWireless,
        string? wifiSsid = null,
        int? signalQuality = null,
        bool showWifiName = false)
    {
        // The disconnected and wired cases carry no SSID or signal. Their label and tooltip are
        // fixed strings.
        if (!connected)
        {
            return new TopBarNetworkStatus(false, false, "未连接", null, null, "网络未连接");
        }

        if (!isWireless)
        {
            return new TopBarNetworkStatus(true, false, "以太网", null, null, "以太网");
        }

        var cleanSsid = SanitizeSsid(wifiSsid);
        // Signal quality is clamped to 0–100 but kept null when unknown. For example, 130 becomes
        // 100 and -5 becomes 0.
        var clampedQuality = signalQuality is { } quality ? Math.Clamp(quality, 0, 100) : (int?)null;
        var label = FormatWirelessLabel(cleanSsid, showWifiName);

        // The tooltip has four forms, depending on whether the sanitized SSID and the signal are
        // present. The SSID arm is tested first for each signal case.
        var tooltip = clampedQuality switch
        {
            { } q when cleanSsid is { } ssid => $"WLAN：{ssid}（信号 {q}%）",
            { } q => $"WLAN（信号 {q}%）",
            _ when cleanSsid is { } ssid => $"WLAN：{ssid}",
            _ => "WLAN",
        };

        // The stored SSID is the sanitized one, so a control-only SSID is stored as null.
        return new TopBarNetworkStatus(true, true, label, cleanSsid, clampedQuality, tooltip);
    }

    /// <summary>
    /// Display label for the network HUD item. When <paramref name="iconOnly"/> is true the label is empty so the
    /// item shows its state glyph alone.
    /// </summary>
    public static string FormatNetworkLabel(
        TopBarNetworkStatus status,
        bool showWifiName,
        bool iconOnly = false)
    {
        // Icon-only mode returns empty before any status check, so even the disconnected state has
        // no text.
        if (iconOnly)
        {
            return string.Empty;
        }

        if (!status.Connected)
        {
            return "未连接";
        }

        if (!status.IsWireless)
        {
            return "以太网";
        }

        // Sanitizes again so a status built elsewhere gets the same wireless label as
        // DescribeNetwork would produce.
        return FormatWirelessLabel(SanitizeSsid(status.Ssid), showWifiName);
    }

    private static string FormatWirelessLabel(string? cleanSsid, bool showWifiName)
    {
        if (showWifiName && cleanSsid is not null)
        {
            // A 20-character SSID keeps its first 13 characters plus the ellipsis, 14 in all. An
            // SSID of exactly 14 characters is shown whole.
            return cleanSsid.Length > MaxNetworkSsidDisplayLength
                ? cleanSsid[..(MaxNetworkSsidDisplayLength - 1)] + "…"
                : cleanSsid;
        }

        // showWifiName=false OR SSID unavailable (driver didn't expose it). Either way fall back to
        // "WLAN" so the user still sees a meaningful Wi-Fi indicator instead of an empty pill.
        return "WLAN";
    }

    /// <summary>Maps a signal percentage to one of 4 bars. Unknown signal counts as full bars.</summary>
    public static int WifiSignalBars(int? signalQuality)
    {
        // A null signal shows full bars rather than an empty indicator.
        if (signalQuality is not { } quality)
        {
            return 4;
        }

        // Bars step every 25 points: 24 gives 1, 25 gives 2, 74 gives 3 and 75 gives 4. Negative
        // input clamps to 0 and gives 1 bar.
        var clamped = Math.Clamp(quality, 0, 100);
        return clamped switch
        {
            < 25 => 1,
            < 50 => 2,
            < 75 => 3,
            _ => 4,
        };
    }

    private static string? SanitizeSsid(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Control characters are removed anywhere in the string before trimming. For example,
        // "\tCafe\n" becomes "Cafe"; a result with nothing left is null.
        var clean = new string(raw.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>Extracts the primary LANGID from an HKL (which packs the device ID in the upper word for IME layouts).</summary>
    public static ushort ExtractLanguageId(nint keyboardLayout)
    {
        // The cast to int keeps the low 32 bits of the handle, and the mask keeps the low word.
        // For example, 0xE0200804 gives 0x0804.
        return (ushort)((int)keyboardLayout & 0xFFFF);
    }

    public static IReadOnlyList<string> FormatLayoutRegistryCandidates(nint keyboardLayout)
    {
        // A null handle yields no registry keys.
        if (keyboardLayout == 0)
        {
            return Array.Empty<string>();
        }

        // Uses the low 32 bits of the handle. Three eight-digit hex forms are built: the whole
        // value, the high word alone and the low word alone.
        var raw = unchecked((uint)(nuint)keyboardLayout);
        var fullKlid = raw.ToString("X8");
        var deviceLanguageKlid = ((raw >> 16) & 0xFFFF).ToString("X8");
        var languageOnlyKlid = (raw & 0xFFFF).ToString("X8");

        // Candidates are ordered from most to least specific, and duplicates are dropped.
        // 0xE0200804 gives "E0200804", "0000E020", "00000804". 0x04090409 gives only "04090409"
        // and "00000409", because both words are equal.
        var candidates = new List<string>(3) { fullKlid };
        if (deviceLanguageKlid != fullKlid)
        {
            candidates.Add(deviceLanguageKlid);
        }

        if (languageOnlyKlid != fullKlid && languageOnlyKlid != deviceLanguageKlid)
        {
            candidates.Add(languageOnlyKlid);
        }

        return candidates;
    }

    public static bool IsLegacyImeLayout(nint keyboardLayout)
    {
        // The high word of the low 32 bits is treated as the device id, and only values 0xE000
        // through 0xEFFF count.
        var deviceId = unchecked((uint)(nuint)keyboardLayout >> 16) & 0xFFFF;
        return deviceId >= 0xE000 && deviceId < 0xF000;
    }

    /// <summary>Resolves the friendly name Windows shows for the active TSF profile (Chinese full-width, Microsoft IME, …).</summary>
    public static string? ResolveInputMethodDisplayName(
        string? inputProcessorName,
        nint keyboardLayout,
        string? layoutText,
        ushort? inputProcessorLanguageId = null)
    {
        if (!string.IsNullOrWhiteSpace(inputProcessorName))
        {
            // A language of 0 stands for an absent layout or an unknown processor language. In
            // either case the processor name is accepted.
            var layoutLanguageId = keyboardLayout != 0 ? ExtractLanguageId(keyboardLayout) : (ushort)0;
            var matchesLanguage = layoutLanguageId == 0
                || inputProcessorLanguageId is null or 0
                || inputProcessorLanguageId == layoutLanguageId;

            // A known mismatch, such as processor 0x0409 against layout 0x0804, skips the
            // processor name and tries the layout text.
            if (matchesLanguage)
            {
                return inputProcessorName.Trim();
            }
        }

        // Layout text is used only for handles in the legacy IME range. The generic keyboard
        // placeholder is excluded, the same literal DescribeInputMethod and LanguageCode return.
        // Otherwise the result is null.
        if (IsLegacyImeLayout(keyboardLayout) && !string.IsNullOrWhiteSpace(layoutText)
            && !string.Equals(layoutText.Trim(), "键盘", StringComparison.Ordinal))
        {
            return layoutText.Trim();
        }

        return null;
    }

    /// <summary>Short HUD abbreviation for a TSF profile LANGID (中/繁 or the ISO language code).</summary>
    public static string FormatInputMethodLanguageTag(ushort languageId)
    {
        // 0x0804 and 0x1004 are the simplified Chinese LANGIDs. 0x0404, 0x0C04 and 0x1404 are the
        // traditional ones. Every other id goes through CultureInfo.
        return languageId switch
        {
            0x0804 or 0x1004 => "中",
            0x0404 or 0x0C04 or 0x1404 => "繁",
            _ => LanguageCode(languageId),
        };
    }

    /// <summary>Stable key so Windows TSF profiles (中文（简体） vs 中文（简体）– 全半角切换) show as separate menu rows.</summary>
    public static string BuildInputMethodKey(
        bool isInputProcessor,
        ushort languageId,
        Guid clsid,
        Guid profileGuid,
        nint keyboardLayout)
    {
        // Layout keys combine the LANGID with the low 32 bits of the handle, for example
        // "hkl:0804:08040804". Processor keys add both GUIDs in 32-digit form without hyphens, so
        // two profiles of one processor get different keys.
        if (!isInputProcessor)
        {
            return $"hkl:{languageId:X4}:{unchecked((uint)keyboardLayout):X8}";
        }

        return $"tip:{languageId:X4}:{clsid:N}:{profileGuid:N}";
    }

    /// <summary>De-dupe by key; prefer the active profile row when a layout appears more than once.</summary>
    public static IReadOnlyList<TopBarInputMethodOption> NormalizeInputMethodOptions(
        IEnumerable<TopBarInputMethodOption> options)
    {
        var list = new List<TopBarInputMethodOption>();
        // Keys are compared case-insensitively, so keys differing only in hex letter case merge.
        var indexByKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var option in options)
        {
            // Rows with a blank key or a blank display name are dropped entirely.
            if (string.IsNullOrWhiteSpace(option.Key) || string.IsNullOrWhiteSpace(option.DisplayName))
            {
                continue;
            }

            // Copies the record with a trimmed name. A blank tag is filled from the LANGID, so "中"
            // is derived for 0x0804.
            var normalized = option with
            {
                DisplayName = option.DisplayName.Trim(),
                LanguageTag = string.IsNullOrWhiteSpace(option.LanguageTag)
                    ? FormatInputMethodLanguageTag(option.LanguageId)
                    : option.LanguageTag.Trim(),
            };

            // The first occurrence keeps its list position. A later active duplicate replaces it
            // in place, and any other duplicate is ignored.
            if (indexByKey.TryGetValue(normalized.Key, out var existingIndex))
            {
                if (normalized.IsActive && !list[existingIndex].IsActive)
                {
                    list[existingIndex] = normalized;
                }

                continue;
            }

            indexByKey[normalized.Key] = list.Count;
            list.Add(normalized);
        }

        return list;
    }

    /// <summary>Chinese IMEs use the conversion mode for 中/繁 and 英; other layouts show the language code.</summary>
    public static string DescribeInputMethod(nint keyboardLayout, int? conversionMode)
    {
        // A null handle gets the generic keyboard placeholder.
        if (keyboardLayout == 0)
        {
            return "键盘";
        }

        var languageId = ExtractLanguageId(keyboardLayout);
        var isTraditionalChinese = languageId == 0x0404;
        var isChinese = languageId == 0x0804 || isTraditionalChinese;
        // Shifting the full handle tests every bit above the low word. A conversion mode is needed
        // as well; with null mode the language code is shown.
        var isImeDevice = (keyboardLayout >> 16) != 0;

        // Only 0x0804 and 0x0404 count as Chinese here. For example, handle 0xE0200804 with mode 0
        // gives the English-mode label, and mode 1 gives "中".
        if (isChinese && isImeDevice && conversionMode is { } mode)
        {
            var isNative = (mode & ConversionModeNative) != 0;
            if (!isNative)
            {
                return "英";
            }

            return isTraditionalChinese ? "繁" : "中";
        }

        return LanguageCode(languageId);
    }

    private static string LanguageCode(ushort languageId)
    {
        try
        {
            // An id with no known culture throws CultureNotFoundException and falls back to the
            // placeholder. Known ids give an upper-case two-letter ISO code, so 0x0409 gives "EN".
            var culture = new CultureInfo(languageId);
            return culture.TwoLetterISOLanguageName.ToUpperInvariant();
        }
        catch (CultureNotFoundException)
        {
            return "键盘";
        }
    }

    /// <summary>Resolved render-gain mapped to a 0–100 scalar for the dropdown slider.</summary>
    public static int VolumePercentFromScalar(float scalar)
    {
        // NaN and negative gains give 0.
        if (float.IsNaN(scalar) || scalar < 0f)
        {
            return 0;
        }

        // Math.Round uses banker's rounding, and values above 1 are clamped. For example, 0.456
        // gives 46, 0.005 gives 0 and 1.2 gives 100.
        return Math.Clamp((int)Math.Round(scalar * 100.0), 0, 100);
    }

    public static string FormatVolumeLabel(int? percent, bool muted, TopBarVolumeStyle style = TopBarVolumeStyle.IconAndPercent)
    {
        // A muted state shows no text, like icon-only style; the tooltip still carries the level.
        if (muted || style == TopBarVolumeStyle.IconOnly)
        {
            return string.Empty;
        }

        // An unknown level shows a dash.
        return percent is { } value ? $"{value}%" : "—";
    }

    public static string FormatVolumeTooltip(int? percent, bool muted)
    {
        if (muted)
        {
            return percent is { } value ? $"音量：静音（{value}%）" : "音量：静音";
        }

        return percent is { } loud ? $"音量：{loud}%" : "音量";
    }

    public static string FormatBatteryLabel(int percent, TopBarBatteryStyle style = TopBarBatteryStyle.IconAndPercent)
    {
        if (style == TopBarBatteryStyle.IconOnly)
        {
            return string.Empty;
        }

        // Any negative percent shows a dash. Other values are printed as given.
        return percent >= 0 ? $"{percent}%" : "—";
    }

    public static string FormatBatteryTooltip(int percent, TopBarBatteryStatus status)
    {
        // A negative percent leaves only the bare label, whatever the power status.
        if (percent < 0)
        {
            return "电量";
        }

        return status switch
        {
            TopBarBatteryStatus.PluggedIn => $"电量：{percent}%（已接通电源）",
            TopBarBatteryStatus.Charging => $"电量：{percent}%（充电中）",
            _ => $"电量：{percent}%",
        };
    }

    /// <summary>Connected peripherals to show; none while loading, disabled or with Bluetooth off.</summary>
    public static IReadOnlyList<PeripheralDevice> ShownPeripherals(PeripheralBatterySnapshot? snapshot)
    {
        // A null snapshot or any of the three listed statuses gives an empty list. Every other
        // status, including Stale, lists the connected devices.
        if (snapshot is null || snapshot.Status is PeripheralBatteryStatus.Loading or PeripheralBatteryStatus.Disabled or PeripheralBatteryStatus.BluetoothOff)
        {
            return Array.Empty<PeripheralDevice>();
        }

        return snapshot.Devices.Where(device => device.Connected).ToList();
    }

    public static string FormatPeripheralPercent(int percent)
    {
        // Values outside 0–100 print as a dash.
        return percent is >= 0 and <= 100 ? $"{percent}%" : "—";
    }

    public static string PeripheralConnectionLabel(PeripheralDevice device)
    {
        if (!device.Connected)
        {
            return "已断开";
        }

        // Asleep takes precedence over charging. A device that is both reports the sleep label.
        return device.Asleep ? "休眠" : device.Charging ? "充电中" : "已连接";
    }

    public static string FormatPeripheralBatteryTooltip(PeripheralBatterySnapshot? snapshot)
    {
        // Loading, unconfigured and unavailable sources each give a single fixed line.
        if (snapshot is null || snapshot.Status == PeripheralBatteryStatus.Loading)
        {
            return "外设电量：暂无设备数据";
        }

        if (snapshot.Status == PeripheralBatteryStatus.NotConfigured)
        {
            return "外设电量：尚未配置 BatteryHub";
        }

        if (snapshot.Status == PeripheralBatteryStatus.SourceUnavailable)
        {
            return "外设电量：BatteryHub 暂不可用";
        }

        // A stale snapshot changes only the header line. Every device, connected or not, then gets
        // its own line.
        var lines = new List<string>
        {
            snapshot.Status == PeripheralBatteryStatus.Stale
                ? "外设电量（更新失败，显示上次数据）"
                : "外设电量",
        };

        foreach (var device in snapshot.Devices)
        {
            lines.Add($"{device.Name}：{FormatPeripheralPercent(device.Percent)}（{PeripheralConnectionLabel(device)}）");
        }

        // Lines are joined with a bare "\n", so the tooltip lists the header and then the devices
        // in snapshot order.
        return string.Join("\n", lines);
    }

    public static string FormatPerformanceLabel(
        PerformanceSnapshot? snapshot,
        TopBarPerformanceStyle style = TopBarPerformanceStyle.Full)
    {
        // Before the first sample, only Full style keeps its prefix word before the ellipsis.
        if (snapshot is null)
        {
            return style == TopBarPerformanceStyle.Full ? "性能 …" : "…";
        }

        // Compact shows CPU and download, and CpuOnly shows CPU alone. Any other style value takes
        // the full four-figure form.
        return style switch
        {
            TopBarPerformanceStyle.Compact =>
                $"CPU {PerformanceSamplingRules.FormatPercent(snapshot.CpuPercent)}  " +
                $"↓{PerformanceSamplingRules.FormatRate(snapshot.DownloadBytesPerSecond)}",
            TopBarPerformanceStyle.CpuOnly =>
                $"CPU {PerformanceSamplingRules.FormatPercent(snapshot.CpuPercent)}",
            _ =>
                $"CPU {PerformanceSamplingRules.FormatPercent(snapshot.CpuPercent)}  " +
                $"内存 {PerformanceSamplingRules.FormatPercent(snapshot.MemoryPercent)}  " +
                $"↑{PerformanceSamplingRules.FormatRate(snapshot.UploadBytesPerSecond)} " +
                $"↓{PerformanceSamplingRules.FormatRate(snapshot.DownloadBytesPerSecond)}",
        };
    }

    public static string FormatPerformanceTooltip(PerformanceSnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return "性能（点击打开任务管理器）";
        }

        return $"CPU：{PerformanceSamplingRules.FormatPercent(snapshot.CpuPercent)}\n" +
               $"内存：{PerformanceSamplingRules.FormatPercent(snapshot.MemoryPercent)}\n" +
               $"上传：{PerformanceSamplingRules.FormatRate(snapshot.UploadBytesPerSecond)}\n" +
               $"下载：{PerformanceSamplingRules.FormatRate(snapshot.DownloadBytesPerSecond)}";
    }

    public static string FormatWeatherLabel(
        WeatherSnapshot? snapshot,
        TopBarWeatherStyle style = TopBarWeatherStyle.Full)
    {
        if (snapshot is null)
        {
            // A missing snapshot and the needs-location status give different placeholders for
            // Full and for the other styles.
            return style == TopBarWeatherStyle.Full ? "天气 —" : "—";
        }

        if (snapshot.Status == WeatherModuleStatus.NeedsLocation)
        {
            return style == TopBarWeatherStyle.Full ? "天气 未设置" : "未设城市";
        }

        // Each style tries its temperature arm first and falls to condition-only text when there
        // is no temperature. Math.Round rounds halves to even, so 22.5 shows 22° and 23.5 shows
        // 24°.
        return style switch
        {
            TopBarWeatherStyle.Compact when snapshot.TemperatureCelsius is { } temp =>
                $"{Math.Round(temp):0}°",
            TopBarWeatherStyle.Compact =>
                snapshot.Condition,
            TopBarWeatherStyle.TempAndCondition when snapshot.TemperatureCelsius is { } temp =>
                $"{Math.Round(temp):0}° {snapshot.Condition}",
            TopBarWeatherStyle.TempAndCondition =>
                snapshot.Condition,
            _ when snapshot.TemperatureCelsius is { } tempFull =>
                $"{WeatherSnapshot.CompactLocation(snapshot.City)} {Math.Round(tempFull):0}° {snapshot.Condition}",
            _ => $"{WeatherSnapshot.CompactLocation(snapshot.City)} {snapshot.Condition}",
        };
    }

    public static string FormatClock(
        DateTime now,
        bool use24HourClock,
        bool showDate = true,
        bool showLunarDate = false,
        TopBarClockStyle style = TopBarClockStyle.Full)
    {
        // 24-hour time ignores culture. 12-hour time takes its AM/PM designator from the current
        // culture.
        var time = use24HourClock
            ? now.ToString("HH:mm", CultureInfo.InvariantCulture)
            : now.ToString("hh:mm tt", CultureInfo.CurrentCulture);
        if (!showDate)
        {
            return time;
        }

        // DayOfWeek runs from Sunday as 0 to Saturday as 6, so it indexes the seven-character
        // string directly; Tuesday (2) picks its third character.
        var weekday = $"周{"日一二三四五六"[(int)now.DayOfWeek]}";
        if (style == TopBarClockStyle.Compact)
        {
            return $"{weekday} {time}";
        }

        // For 3 March, a Tuesday at 14:05 in 24-hour mode, this gives "3月3日 周二" before the time.
        // Two spaces separate the date from the time.
        var solarDate = $"{now.Month}月{now.Day}日 {weekday}";
        // Lunar text is added only in Full style with the option on and a non-empty result. Null
        // or empty lunar text falls through to the solar date.
        if (style == TopBarClockStyle.Full && showLunarDate
            && LunarDayText.ShortMonthDay(now) is { Length: > 0 } lunarDate)
        {
            return $"{solarDate} {lunarDate}  {time}";
        }

        return solarDate + "  " + time;
    }

    /// <summary>Physical NIC fields for label election.</summary>
    public sealed record NetworkAdapterCandidate(
        bool IsUp,
        bool IsWireless,
        bool IsLoopbackOrTunnel,
        bool IsPpp,
        string Name,
        string Description,
        long Speed,
        bool HasDefaultGateway,
        bool HasUsableUnicastIp);
}
