using System;
using System.Collections.Generic;
using System.Linq;
using NorroTia.Core.Dock;
using NorroTia.Core.Services;

namespace NorroTia.Core.Models;

public static class ScreenProfileAccessor
{
    /// <summary>
    /// Baseline DPI at which one DIP equals one physical pixel; ResolveScale divides by it, so 144
    /// DPI gives a scale of 1.5.
    /// </summary>
    public const double DefaultDpi = 96d;
    public const double MinimumWidgetWidthDip = 226d;
    public const double MinimumWidgetHeightDip = 166d;

    /// <summary>
    /// Blank, whitespace and "primary" keys in any case all count as the root desktop, because
    /// normalization turns each of them into null.
    /// </summary>
    public static bool IsPrimary(string? screenKey)
        => MultiScreenRules.NormalizeScreenKey(screenKey) is null;

    /// <summary>
    /// Returns a new list in input order, so later changes to the source sequence don't reach the
    /// result.
    /// </summary>
    public static IReadOnlyList<FileBoxState> FilterPrimaryFileBoxes(
        IEnumerable<FileBoxState> boxes)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        return boxes.Where(box => IsPrimary(box.ScreenKey)).ToList();
    }

    /// <summary>
    /// A state with no MultiScreen object reads as disabled, so routing stays off until IsEnabled
    /// is set to true.
    /// </summary>
    public static bool IsMultiScreenEnabled(AppState? state)
        => state?.MultiScreen is { IsEnabled: true };

    /// <summary>
    /// Turns the add-on routing on or off. Turning it on for the very first
    /// time materialises the implicit primary root from
    /// <paramref name="primaryMonitorKeyForFirstActivation"/> (the monitor
    /// that was already showing the settings surface), so cards that already
    /// live primary-side stay where they are.
    /// </summary>
    public static bool SetMultiScreenEnabled(
        AppState state,
        bool enabled,
        string? primaryMonitorKeyForFirstActivation = null,
        Action? beforeInitialBind = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Returns false and leaves state untouched when the flag already has the requested value;
        // disabling a state that has no MultiScreen therefore never creates one.
        if (enabled == IsMultiScreenEnabled(state))
        {
            return false;
        }

        // Captured before the ??= below, so the root binding runs only on the very first enable;
        // once a MultiScreenState exists, even a disabled one, later enables leave RootMonitorKey
        // alone.
        bool wasInitialized = state.MultiScreen is not null;
        state.MultiScreen ??= new MultiScreenState();
        if (enabled && !wasInitialized)
        {
            string? key = MultiScreenRules.NormalizeScreenKey(primaryMonitorKeyForFirstActivation);
            if (key is not null)
            {
                // The callback runs only when a usable key was given, and just before the bind
                // attempt, even if BindLegacyRootToScreen then refuses because that screen already
                // has a profile or cards.
                beforeInitialBind?.Invoke();
                BindLegacyRootToScreen(state, key);
            }
        }
        // The flag is set last, so the bind above happens while IsMultiScreenEnabled still reports
        // false.
        state.MultiScreen.IsEnabled = enabled;
        return true;
    }

    /// <summary>
    /// Whether the implicit primary root may be bound to
    /// <paramref name="screenKey"/>: no root is bound yet, and that screen has
    /// neither a profile nor any cards.
    /// </summary>
    public static bool CanBindLegacyRootToScreen(AppState state, string screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Primary keys are rejected because the root itself is what gets bound. A null MultiScreen
        // counts as no root and no profiles, so this can be true before multi-screen is
        // initialized or enabled.
        string? target = MultiScreenRules.NormalizeScreenKey(screenKey);
        return target is not null
            && MultiScreenRules.NormalizeScreenKey(state.MultiScreen?.RootMonitorKey) is null
            && state.MultiScreen?.Screens.ContainsKey(target) != true
            && !HasCardsForScreen(state, target);
    }

    public static bool BindLegacyRootToScreen(AppState state, string screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        // All validation is in CanBindLegacyRootToScreen; the second test only yields the
        // normalized key, so surrounding blanks are not stored.
        if (!CanBindLegacyRootToScreen(state, screenKey)
            || MultiScreenRules.NormalizeScreenKey(screenKey) is not { } target)
        {
            return false;
        }

        state.MultiScreen ??= new MultiScreenState();
        state.MultiScreen.RootMonitorKey = target;
        return true;
    }

    private static bool HasCardsForScreen(AppState state, string screenKey)
        => state.TodoWidgets.Any(todo => MatchesScreen(todo.ScreenKey, screenKey))
            || state.NoteWidgets.Any(note => MatchesScreen(note.ScreenKey, screenKey))
            || state.FileBoxes.Any(box => MatchesScreen(box.ScreenKey, screenKey));

    /// <summary>
    /// Safely retargets a preexisting non-root screen profile to the one
    /// monitor with positive identity evidence from an archived legacy root.
    /// Surface preferences are carried by the reusable user display label.
    /// The target must have no new-model profile, no surface preferences, and
    /// no cards; otherwise the caller keeps the archive only.
    /// </summary>
    public static bool CanBindArchivedProfile(AppState state, string? targetKey)
    {
        // Unlike the legacy-root check, this needs multi-screen to be enabled, and it rejects the
        // current root screen as well as any screen that has a profile, surface preferences or
        // cards.
        string? target = MultiScreenRules.NormalizeScreenKey(targetKey);
        MultiScreenState? screens = state.MultiScreen;
        return target is not null
            && screens is { IsEnabled: true }
            && !MatchesScreen(screens.RootMonitorKey, target)
            && !screens.Screens.ContainsKey(target)
            && !screens.SurfacePreferences.ContainsKey(target)
            && !HasCardsForScreen(state, target);
    }

    public static bool BindArchivedProfile(
        AppState state,
        string? sourceKey,
        MonitorIdentityCandidate target)
    {
        // The archived source key may name the root, a secondary profile or only a
        // surface-preferences entry; anything else, or an unusable target, returns false with no
        // change.
        string? source = MultiScreenRules.NormalizeScreenKey(sourceKey);
        string? destination = MultiScreenRules.NormalizeScreenKey(target.MonitorKey);
        if (source is null
            || destination is null
            || MatchesScreen(source, destination)
            || !CanBindArchivedProfile(state, destination)
            || state.MultiScreen is not { } screens)
        {
            return false;
        }

        // Root case: only the root pointer moves, because the root's experience lives on AppState
        // itself; surface preferences under the source key, if any, follow below.
        if (MatchesScreen(screens.RootMonitorKey, source))
        {
            screens.RootMonitorKey = destination;
        }
        else if (screens.Screens.ContainsKey(source))
        {
            // Profile case: MigrateScreenKey moves the profile, its surface preferences and every
            // card key, and its result is returned directly, so the surface-preference step below
            // is skipped.
            return MigrateScreenKey(
                state,
                source,
                destination,
                target.DeviceName,
                target.DisplayLabel,
                target.HardwareId,
                target.FriendlyName);
        }
        else if (!screens.SurfacePreferences.ContainsKey(source))
        {
            // A source that is neither the root, a profile nor a preferences entry has nothing to
            // carry, so the call reports no change.
            return false;
        }

        // The preferences object is re-keyed, not copied, and its label is replaced by the
        // target's label even when that label is null; the root case returns true even when no
        // preferences existed.
        if (screens.SurfacePreferences.Remove(source, out ScreenSurfacePreferences? preferences))
        {
            preferences.DisplayLabel = target.DisplayLabel;
            screens.SurfacePreferences[destination] = preferences;
        }
        return true;
    }

    public static DesktopExperienceState GetExperience(AppState state, string? screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (MultiScreenRules.NormalizeScreenKey(screenKey) is null)
        {
            // `DesktopExperience` itself is the primary root invariant. Do not
            // normalise (and thereby mutate) the user's active desktop while
            // asking for secondary-screen data.
            return state.DesktopExperience;
        }

        // A secondary screen without a profile gets a newly built blank experience that is not
        // stored in state, so changes made to the returned object are lost; writers go through
        // EnsureScreenProfile instead.
        return state.MultiScreen?.Screens.TryGetValue(MultiScreenRules.NormalizeScreenKey(screenKey)!, out ScreenProfileState? profile) == true
            ? profile.Experience
            : MultiScreenRules.CreateBlankExperience();
    }

    public static ScreenProfileState EnsureScreenProfile(
        AppState state,
        string? monitorKey,
        string? deviceName = null,
        string? displayLabel = null,
        string? hardwareModelId = null,
        string? friendlyName = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Primary keys are refused because the root desktop has no profile entry; callers route
        // null keys to AppState's own fields before reaching this.
        var key = MultiScreenRules.NormalizeScreenKey(monitorKey)
            ?? throw new ArgumentException("Secondary monitor key cannot be empty or primary.", nameof(monitorKey));
        // A supplied hardware id wins; otherwise the model id is taken from the key itself, so a
        // key like "\\?\DISPLAY#GSM5B08#…" yields GSM5B08 even when no hardware id is passed.
        var incomingHardwareModelId = MultiScreenRules.ExtractHardwareModelId(hardwareModelId)
            ?? MultiScreenRules.ExtractHardwareModelId(key);
        var normalizedFriendlyName = MultiScreenRules.NormalizeFriendlyName(friendlyName);
        // Created lazily, so the first secondary profile can be added to a state that never had
        // multi-screen data.
        state.MultiScreen ??= new MultiScreenState();
        if (!state.MultiScreen.Screens.TryGetValue(key, out var profile))
        {
            // Device name and label go in as given; only the branch for an existing profile trims
            // them.
            profile = MultiScreenRules.CreateBlankProfile(key, deviceName, displayLabel);
            // A newly-created binding may be the first point where a verified
            // display identity is known, including the upgrade case where the
            // connected screen and its qualified profile already existed.
            profile.HardwareModelId = incomingHardwareModelId;
            profile.FriendlyName = normalizedFriendlyName;
            state.MultiScreen.Screens[key] = profile;
        }
        else
        {
            // Rewrites the stored key to the normalized dictionary key, so a profile loaded with a
            // differently spaced key is brought in line.
            profile.MonitorKey = key;
            // An unqualified ordinal never erases a previous qualified
            // ownership cache. At the spatial boundary, current Desktop ID plus
            // friendly ownership distinguish an ordinary physical display from
            // a meeting mirror; a cached evidence value alone is diagnostic.
            if (!string.IsNullOrWhiteSpace(deviceName)) profile.LastKnownDeviceName = deviceName.Trim();
            if (!string.IsNullOrWhiteSpace(displayLabel)) profile.DisplayLabel = displayLabel.Trim();
            // Identity values follow the same rule as name and label: a missing value keeps what
            // is stored, a present value replaces it.
            if (incomingHardwareModelId is not null)
            {
                profile.HardwareModelId = incomingHardwareModelId;
            }
            if (normalizedFriendlyName is not null)
            {
                profile.FriendlyName = normalizedFriendlyName;
            }
            // Repairs a profile loaded with a missing or partial experience or list of places, so
            // callers can read components and places directly; new profiles skip this because they
            // are built complete.
            profile.Experience ??= MultiScreenRules.CreateBlankExperience();
            DesktopExperienceRules.Normalize(profile.Experience);
            profile.QuickPlaces = QuickPlaceRules.Normalize(profile.QuickPlaces);
        }
        return profile;
    }

    public static List<QuickPlaceState> GetQuickPlaces(AppState state, string? screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The primary list is returned by reference, so a caller's edits reach AppState; a
        // secondary screen without a profile gets a fresh default list that is not stored.
        if (MultiScreenRules.NormalizeScreenKey(screenKey) is not { } key)
        {
            return state.QuickPlaces;
        }

        return state.MultiScreen?.Screens.TryGetValue(key, out ScreenProfileState? profile) == true
            ? profile.QuickPlaces
            : QuickPlaceRules.CreateDefaults();
    }

    public static void SetQuickPlaces(
        AppState state,
        string? screenKey,
        List<QuickPlaceState> items)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Items are normalized before the branch, so primary and secondary lists obey the same
        // QuickPlaceRules constraints.
        var normalized = QuickPlaceRules.Normalize(items);
        if (MultiScreenRules.NormalizeScreenKey(screenKey) is not { } key)
        {
            state.QuickPlaces = normalized;
            return;
        }

        // Writing places to a secondary screen creates its profile if needed, so this call alone
        // can add a profile entry.
        var profile = EnsureScreenProfile(state, key);
        profile.QuickPlaces = normalized;
    }

    public static Guid? GetPrimaryTodoId(AppState state, string? screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        var normalizedKey = MultiScreenRules.NormalizeScreenKey(screenKey);
        if (normalizedKey is null)
        {
            return state.TodoWidgets.FirstOrDefault(todo => IsPrimary(todo.ScreenKey))?.Id;
        }

        if (state.MultiScreen?.Screens.TryGetValue(normalizedKey, out var profile) == true
            && profile.ParsedPrimaryTodoId is { } registeredId
            && state.TodoWidgets.Any(todo => todo.Id == registeredId
                && MatchesScreen(todo.ScreenKey, normalizedKey)))
        {
            return registeredId;
        }

        // Without a valid registered primary, fall back to the first TODO
        // on this screen.
        return state.TodoWidgets.FirstOrDefault(
            todo => MatchesScreen(todo.ScreenKey, normalizedKey))?.Id;
    }

    public static void SetPrimaryTodoId(AppState state, string? screenKey, Guid? todoId)
    {
        ArgumentNullException.ThrowIfNull(state);
        var normalizedKey = MultiScreenRules.NormalizeScreenKey(screenKey);
        // The primary desktop stores no id because list order decides, and a screen without a
        // profile is left as it is, so this never creates a profile.
        if (normalizedKey is null)
        {
            return;
        }

        if (state.MultiScreen?.Screens.TryGetValue(normalizedKey, out var profile) == true)
        {
            // Guid.Empty and null both clear the registration; any other id is stored in the
            // hyphenated "D" format.
            profile.PrimaryTodoId = todoId is { } id && id != Guid.Empty ? id.ToString("D") : null;
        }
    }

    /// <summary>
    /// Two primary-like keys match each other, e.g. null and " Primary " both normalize to null;
    /// other keys compare ordinally, so keys that differ only in case are different screens.
    /// </summary>
    public static bool MatchesScreen(string? candidateScreenKey, string? targetScreenKey)
        => string.Equals(
            MultiScreenRules.NormalizeScreenKey(candidateScreenKey),
            MultiScreenRules.NormalizeScreenKey(targetScreenKey),
            StringComparison.Ordinal);

    public static IReadOnlyList<TodoWidgetState> GetTodosForScreen(
        AppState state,
        string? screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.TodoWidgets.Where(todo => MatchesScreen(todo.ScreenKey, screenKey)).ToArray();
    }

    public static IReadOnlyList<NoteWidgetState> GetNotesForScreen(
        AppState state,
        string? screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.NoteWidgets.Where(note => MatchesScreen(note.ScreenKey, screenKey)).ToArray();
    }

    public static IReadOnlyList<FileBoxState> GetFileBoxesForScreen(
        AppState state,
        string? screenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.FileBoxes
            .Where(box => MatchesScreen(box.ScreenKey, screenKey))
            .ToArray();
    }

    public static IReadOnlyList<FileBoxState> GetFileBoxGroupMembers(
        AppState state,
        FileBoxState box)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(box);
        // A box without a group, or with an empty group id, is the only member of its own group.
        if (box.GroupId is not { } groupId || groupId == Guid.Empty)
        {
            return [box];
        }

        // Membership ignores screen keys, so a group is returned whole, ordered by TabOrder, even
        // when members carry different screen keys.
        var group = state.FileBoxes
            .Where(candidate => candidate.GroupId == groupId)
            .OrderBy(candidate => candidate.TabOrder)
            .ToList();
        // The list is empty only when the passed box is not itself in FileBoxes; returning the box
        // alone means callers never get an empty group.
        return group.Count > 0 ? group : [box];
    }

    public static PixelRect LocalDipToPhysicalBounds(
        double localLeftDip,
        double localTopDip,
        double widthDip,
        double heightDip,
        PixelRect targetWorkAreaPx,
        uint targetDpi)
    {
        // Size is scaled and rounded first, at least 1 px each way, then capped to the work area;
        // e.g. 226×166 DIP at 144 DPI gives 339×249 px.
        var scale = ResolveScale(targetDpi);
        var desiredWidth = Math.Max(1,
            (int)Math.Round(Math.Max(1, widthDip) * scale));
        var desiredHeight = Math.Max(1,
            (int)Math.Round(Math.Max(1, heightDip) * scale));
        var width = targetWorkAreaPx.HasArea
            ? Math.Min(desiredWidth, targetWorkAreaPx.Width)
            : desiredWidth;
        var height = targetWorkAreaPx.HasArea
            ? Math.Min(desiredHeight, targetWorkAreaPx.Height)
            : desiredHeight;
        // The origin is relative to the work area: 100 DIP at 144 DPI on a work area whose left
        // edge is 1920 px gives 2070 px.
        var left = targetWorkAreaPx.Left + (int)Math.Round(localLeftDip * scale);
        var top = targetWorkAreaPx.Top + (int)Math.Round(localTopDip * scale);
        // Without a work area that has area there is nothing to clamp against, so the scaled
        // rectangle is returned as computed.
        if (!targetWorkAreaPx.HasArea)
        {
            return new PixelRect(left, top, left + width, top + height);
        }

        // The largest origin that keeps the card inside; Math.Max holds it at the work-area edge
        // when the card is as large as the area. With left 1920, right 3840 and a 339 px card, a
        // requested left of 3700 clamps to 3501.
        var maxLeft = Math.Max(targetWorkAreaPx.Left, targetWorkAreaPx.Right - width);
        var maxTop = Math.Max(targetWorkAreaPx.Top, targetWorkAreaPx.Bottom - height);
        // Right and bottom come from the clamped origin plus the capped size, so the result keeps
        // the computed width and height.
        return new(
            Math.Clamp(left, targetWorkAreaPx.Left, maxLeft),
            Math.Clamp(top, targetWorkAreaPx.Top, maxTop),
            Math.Clamp(left, targetWorkAreaPx.Left, maxLeft) + width,
            Math.Clamp(top, targetWorkAreaPx.Top, maxTop) + height);
    }

    /// <summary>
    /// Computes the preset's visible components in physical pixels and their
    /// resolution/target-DPI independent logical counterparts. Physical bounds
    /// are clamped to the monitor; logical positions retain off-screen overflow
    /// in virtual DIP coordinates. The result is the single authority for every
    /// preset operation, including adding a card, switching presets and a
    /// screen-scoped reset.
    /// </summary>
    public static IReadOnlyDictionary<DesktopComponentKind, (WindowPlacement Placement, PixelRect PixelBounds)>
        ComputePresetPlacementsForMonitor(
            DesktopLayoutPreset preset,
            PixelRect targetWorkAreaPx,
            uint targetDpi,
            string? currentLayoutKey = null,
            bool audioSpectrumVisible = false)
    {
        // The preset is laid out on a monitor-local DIP canvas the size of the work area;
        // 2560×1400 px at 144 DPI gives about 1706.7×933.3 DIP, and a work area with no area falls
        // back to 1920×1040 DIP.
        var scale = ResolveScale(targetDpi);
        var width = targetWorkAreaPx.HasArea
            ? Math.Max(1d, targetWorkAreaPx.Width / scale)
            : 1_920;
        var height = targetWorkAreaPx.HasArea
            ? Math.Max(1d, targetWorkAreaPx.Height / scale)
            : 1_040;
        // An origin of 0,0 makes each preset placement local to the monitor;
        // LocalDipToPhysicalBounds adds the work-area offset afterwards.
        var localPlacements = DesktopExperienceRules.PresetPlacements(
            preset,
            0,
            0,
            width,
            height,
            audioSpectrumVisible);

        var result = new Dictionary<DesktopComponentKind, (WindowPlacement, PixelRect)>(localPlacements.Count);
        foreach (var (kind, logical) in localPlacements)
        {
            var physical = LocalDipToPhysicalBounds(
                logical.Left,
                logical.Top,
                logical.Width,
                logical.Height,
                targetWorkAreaPx,
                targetDpi);
            // The stored placement is the clamped pixel rectangle divided by the scale, so its
            // Left and Top include the work area's offset rather than the local values the preset
            // produced.
            var clampedLogical = new WindowPlacement
            {
                Left = physical.Left / scale,
                Top = physical.Top / scale,
                Width = physical.Width / scale,
                Height = physical.Height / scale,
            };
            // Each returned placement carries its own monitor-local snapshot, which
            // ResolveMonitorLocalBounds and GetSourceCardBounds read later.
            RecordMonitorLocalPlacement(clampedLogical, physical, targetWorkAreaPx, targetDpi);
            if (!string.IsNullOrEmpty(currentLayoutKey))
            {
                // A target display that boots in a newly-seen display
                // configuration can rebias already-visible live cards. Preserve
                // the known-good answer at both candidate working-area extents.
                DisplayLayoutRules.Remember(clampedLogical, currentLayoutKey, physical);
            }
            result[kind] = (clampedLogical, physical);
        }

        return result;
    }

    public static (WindowPlacement Placement, PixelRect PixelBounds) ComputeNewWidgetBoundsForMonitor(
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        double defaultLocalLeftDip,
        double defaultLocalTopDip,
        double widthDip,
        double heightDip,
        int existingCountOnScreen,
        string? currentLayoutKey = null)
    {
        var scale = ResolveScale(targetDpi);
        // Keep repeated additions visible when the monitor starts near an edge.
        var cascade = Math.Max(0, existingCountOnScreen) % 8 * 24;
        // The cascade is (count mod 8) × 24 DIP on both axes: a count of 8 starts over at the
        // default spot, a count of 9 is offset 24 DIP, and negative counts act as zero.
        var physical = LocalDipToPhysicalBounds(
            defaultLocalLeftDip + cascade,
            defaultLocalTopDip + cascade,
            widthDip,
            heightDip,
            targetWorkAreaPx,
            targetDpi);
        // Logical values come from the clamped pixels, as in the preset path, so a cascade pushed
        // past an edge is stored where it actually lands.
        var logical = new WindowPlacement
        {
            Left = physical.Left / scale,
            Top = physical.Top / scale,
            Width = physical.Width / scale,
            Height = physical.Height / scale,
        };
        RecordMonitorLocalPlacement(logical, physical, targetWorkAreaPx, targetDpi);
        if (!string.IsNullOrEmpty(currentLayoutKey))
        {
            DisplayLayoutRules.Remember(logical, currentLayoutKey, physical);
        }
        return (logical, physical);
    }

    public static PixelRect ComputeMovedWidgetPixelBounds(
        PixelRect? sourceBoundsPx,
        PixelRect? sourceWorkAreaPx,
        uint sourceDpi,
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        double fallbackWidthDip,
        double fallbackHeightDip)
    {
        // The card keeps its DIP size: source pixels divided by the source scale, or the fallback
        // size when no source rectangle with area is known.
        var sourceScale = ResolveScale(sourceDpi);
        var targetScale = ResolveScale(targetDpi);
        var width = sourceBoundsPx is { HasArea: true } source
            ? source.Width / sourceScale
            : Math.Max(1, fallbackWidthDip);
        var height = sourceBoundsPx is { HasArea: true } sourceHeight
            ? sourceHeight.Height / sourceScale
            : Math.Max(1, fallbackHeightDip);
        double localLeftDip;
        double localTopDip;
        // Position is carried as a 0–1 fraction of the room the card had to move in, then applied
        // to the room on the target. A 400 px card at left 760 in a 1920 px area at 96 DPI has
        // anchor 0.5; on a 2560 px area at 144 DPI the room is about 1306.7 DIP, giving 653.3 DIP,
        // i.e. 980 px past the target's left edge.
        if (sourceBoundsPx is { HasArea: true } actual && sourceWorkAreaPx is { HasArea: true } sourceArea)
        {
            // Math.Max(1, …) avoids a zero divisor when the card is as wide or tall as the source
            // area.
            var sourceRangeX = Math.Max(1, sourceArea.Width - actual.Width);
            var sourceRangeY = Math.Max(1, sourceArea.Height - actual.Height);
            var anchorX = Math.Clamp(
                (actual.Left - sourceArea.Left) / (double)sourceRangeX, 0, 1);
            var anchorY = Math.Clamp(
                (actual.Top - sourceArea.Top) / (double)sourceRangeY, 0, 1);
            // Target room is in DIP and never negative, so a card larger than the target gets
            // offset 0 and is then capped by LocalDipToPhysicalBounds.
            var targetRangeX = Math.Max(0, targetWorkAreaPx.Width / targetScale - width);
            var targetRangeY = Math.Max(0, targetWorkAreaPx.Height / targetScale - height);
            localLeftDip = anchorX * targetRangeX;
            localTopDip = anchorY * targetRangeY;
        }
        else
        {
            // Without both source rectangles, the card lands 92 DIP in from the target's top-left
            // corner.
            localLeftDip = 92;
            localTopDip = 92;
        }

        return LocalDipToPhysicalBounds(
            localLeftDip,
            localTopDip,
            width,
            height,
            targetWorkAreaPx,
            targetDpi);
    }

    /// <summary>
    /// Applies the exact same geometry solution for every currently avilable
    /// (enabled) component on the target display and records a true
    /// monitor-local snapshot. `PresetPlacements` is resolution-independent
    /// and its preview is fully clamped, so the second display is never
    /// miscalculated from one shared virtual-desktop coordinate. Secondary
    /// profiles retain their own preference live state; primary mode and the
    /// TODO widget collection use the same persistent contract.
    /// </summary>
    public static IReadOnlyDictionary<DesktopComponentKind, PixelRect> ApplyPresetToScreen(
        AppState state,
        string? screenKey,
        DesktopLayoutPreset preset,
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        string? currentLayoutKey = null,
        bool preserveGreetingColor = false)
    {
        ArgumentNullException.ThrowIfNull(state);
        var currentScreenKey = MultiScreenRules.NormalizeScreenKey(screenKey);
        // The primary desktop edits AppState.DesktopExperience directly; a secondary screen's
        // profile is created if missing, so applying a preset always leaves a stored experience.
        var experience = currentScreenKey is null
            ? state.DesktopExperience
            : EnsureScreenProfile(state, currentScreenKey).Experience;
        DesktopExperienceRules.Normalize(experience);
        experience.ActivePreset = preset;
        if (!preserveGreetingColor)
        {
            // Unless the caller preserves it, a preset resets the greeting
            // text to white.
            experience.GetComponent(DesktopComponentKind.Greeting).Appearance.TextColor = "#FFFFFF";
        }
        // The visualizer's current visibility is passed on, so the preset layout can depend on
        // whether it is shown.
        var preview = ComputePresetPlacementsForMonitor(
            preset,
            targetWorkAreaPx,
            targetDpi,
            currentLayoutKey,
            experience.GetComponent(DesktopComponentKind.AudioVisualizer).IsVisible);

        var result = new Dictionary<DesktopComponentKind, PixelRect>(preview.Count);
        foreach (var (kind, geometry) in preview)
        {
            var component = experience.GetComponent(kind);
            // Captured before the placement object is replaced, because the assignment below
            // discards the old placement together with its remembered layouts.
            var previousDisplayLayouts = component.Placement.DisplayLayouts;
            if (currentScreenKey is null)
            {
                // A primary component carries no monitor-local snapshot after a preset.
                geometry.Placement.MonitorLocal = null;
            }
            // The preview's placement object itself is assigned, not a copy.
            component.Placement = geometry.Placement;
            // Merges remembered layouts: entries for other layout keys survive, entries for the
            // current key are replaced by the new ones, and only the last six are kept, dropping
            // the oldest first. Five old entries plus two new ones make seven, so the first old
            // entry is removed.
            if (previousDisplayLayouts is not null && previousDisplayLayouts.Count > 0)
            {
                var retainedLayouts = new List<DisplayLayoutPlacement>(
                    previousDisplayLayouts.Count + component.Placement.DisplayLayouts.Count);
                foreach (var previous in previousDisplayLayouts)
                {
                    if (previous is not null && previous.Layout != currentLayoutKey)
                    {
                        retainedLayouts.Add(previous);
                    }
                }

                foreach (var layout in component.Placement.DisplayLayouts)
                {
                    if (layout is not null)
                    {
                        retainedLayouts.Add(layout);
                    }
                }

                while (retainedLayouts.Count > 6)
                {
                    retainedLayouts.RemoveAt(0);
                }

                component.Placement.DisplayLayouts = retainedLayouts;
            }
            result[kind] = geometry.PixelBounds;
        }

        // Place quick launch near the bottom-left edge, reusing its saved size
        // when available.
        var quickLaunch = experience.GetComponent(DesktopComponentKind.QuickLaunch);
        // Only the saved size is reused; an unset width or height falls back to 328×72 DIP.
        var scale = ResolveScale(targetDpi);
        var quickLaunchWidth = quickLaunch.Placement.Width > 0
            ? quickLaunch.Placement.Width
            : 328;
        var quickLaunchHeight = quickLaunch.Placement.Height > 0
            ? quickLaunch.Placement.Height
            : 72;
        // Left is 92 DIP and top is 120 DIP above the work area's bottom but never less than 92
        // DIP; on a work area 1040 DIP tall, the top is 920 DIP.
        var quickLaunchBounds = LocalDipToPhysicalBounds(
            92,
            Math.Max(
                92,
                targetWorkAreaPx.Height / scale - 120),
            quickLaunchWidth,
            quickLaunchHeight,
            targetWorkAreaPx,
            targetDpi);
        // Only Left and Top are written back; the placement keeps its stored width and height even
        // if the pixel rectangle was capped to the work area.
        quickLaunch.Placement.Left = quickLaunchBounds.Left / scale;
        quickLaunch.Placement.Top = quickLaunchBounds.Top / scale;
        // As with the preset components, only secondary screens keep a monitor-local snapshot.
        if (currentScreenKey is not null)
        {
            RecordMonitorLocalPlacement(quickLaunch.Placement, quickLaunchBounds, targetWorkAreaPx, targetDpi);
        }
        else
        {
            quickLaunch.Placement.MonitorLocal = null;
        }
        if (!string.IsNullOrEmpty(currentLayoutKey))
        {
            DisplayLayoutRules.Remember(
                quickLaunch.Placement,
                currentLayoutKey,
                quickLaunchBounds);
        }
        // Overwrites any quick-launch entry from the preset preview, so callers get the
        // bottom-left placement.
        result[DesktopComponentKind.QuickLaunch] = quickLaunchBounds;

        var primaryTodoId = GetPrimaryTodoId(state, currentScreenKey);
        if (primaryTodoId is { } requiredId
            && state.TodoWidgets.FirstOrDefault(todo => todo.Id == requiredId) is { } todo
            && preview.TryGetValue(DesktopComponentKind.Todo, out var todoGeometry))
        {
            // Cloned, so later edits to the widget's placement don't move the component, and the
            // reverse.
            todo.Placement = ClonePlacement(
                experience.GetComponent(DesktopComponentKind.Todo).Placement);
            if (!string.IsNullOrEmpty(currentLayoutKey))
            {
                DisplayLayoutRules.Remember(todo.Placement, currentLayoutKey, todoGeometry.PixelBounds);
            }
        }

        return result;
    }

    public static CopyPrimaryProfileResult CopyPrimaryProfileToScreen(
        AppState state,
        string targetScreenKey,
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        string? deviceName = null,
        string? displayLabel = null,
        string? currentLayoutKey = null)
    {
        // The profile is created or refreshed with the given identity first, so
        // CopyScreenCardSettings writes into an existing entry.
        var profile = EnsureScreenProfile(
            state,
            targetScreenKey,
            deviceName,
            displayLabel);
        // The primary source gets a default work area at 96 DPI; CopyScreenCardSettings refines
        // positions from the source only when the source work area has area.
        var geometry = CopyScreenCardSettings(
            state,
            (null, default, 96),
            (targetScreenKey, targetWorkAreaPx, targetDpi),
            currentLayoutKey);
        return new CopyPrimaryProfileResult(
            profile,
            geometry.Geometry,
            geometry.TargetPrimaryTodo,
            geometry.TargetPrimaryTodo is not null
                && geometry.Geometry.TryGetValue(DesktopComponentKind.Todo, out var todo)
                ? todo
                : null);
    }

    /// <summary>
    /// Copies every eligible card family from <paramref name="source"/> to
    /// <paramref name="target"/>. Destination card content, the live primary
    /// root's ordinary geometry and extension data remain independent; no
    /// referential card ID is exposed or copied.
    /// </summary>
    public static (IReadOnlyDictionary<DesktopComponentKind, PixelRect> Geometry, TodoWidgetState? TargetPrimaryTodo)
        CopyScreenCardSettings(
            AppState state,
            (string? Key, PixelRect WorkArea, uint Dpi) source,
            (string? Key, PixelRect WorkArea, uint Dpi) target,
            string? layoutKey = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Two primary-like keys count as the same screen, so a copy from the primary desktop to
        // itself throws.
        if (MatchesScreen(source.Key, target.Key))
        {
            throw new ArgumentException("Source and target must be different screens.", nameof(target));
        }

        // Either side may be an unstored blank experience when its screen has no profile yet; the
        // target's experience serves only as a template here.
        var sourceExperience = GetExperience(state, source.Key);
        var targetExperience = GetExperience(state, target.Key);
        DesktopExperienceRules.Normalize(sourceExperience);
        DesktopExperienceRules.Normalize(targetExperience);
        // Visibility, style and appearance come from the source components; placement and
        // extension data are taken below from the target's matching component.
        var copiedExperience = new DesktopExperienceState
        {
            ActivePreset = sourceExperience.ActivePreset,
            // Preserve the destination's unknown future fields; all known fields
            // are replaced from the exact source payload below.
            ExtensionData = targetExperience.ExtensionData,
            Components = sourceExperience.Components.Select(CloneComponent).ToList(),
        };
        // Starting from the target's own placements keeps each component's remembered layouts and
        // monitor-local data, which ApplyPresetToScreen then merges with the new geometry.
        foreach (var component in copiedExperience.Components)
        {
            var destination = targetExperience.GetComponent(component.Kind);
            component.Placement = ClonePlacement(destination.Placement);
            component.ExtensionData = destination.ExtensionData;
        }

        // The copy is stored before ApplyPresetToScreen runs, because that method reads the stored
        // experience and positions its components in place. For a primary target the existing
        // object is kept and only its preset and component list are swapped, so its other fields
        // are left as they were.
        if (target.Key is { } resolvedTargetKey)
        {
            EnsureScreenProfile(state, resolvedTargetKey).Experience = copiedExperience;
        }
        else
        {
            targetExperience.ActivePreset = copiedExperience.ActivePreset;
            targetExperience.Components = copiedExperience.Components;
        }

        // Places are copied only onto a target that still has the default list, compared in order;
        // a customized target list is left alone. Each place is copied into a new object, so the
        // two screens share none.
        if (AreQuickPlacesEquivalent(
                QuickPlaceRules.Normalize(GetQuickPlaces(state, target.Key)),
                QuickPlaceRules.CreateDefaults()))
        {
            SetQuickPlaces(
                state,
                target.Key,
                GetQuickPlaces(state, source.Key)
                    .Select(place => new QuickPlaceState
                    {
                        Icon = place.Icon,
                        Name = place.Name,
                        Target = place.Target,
                    })
                    .ToList());
        }

        // preserveGreetingColor keeps the copied greeting text color instead of the preset's
        // white.
        var geometry = new Dictionary<DesktopComponentKind, PixelRect>(
            ApplyPresetToScreen(
                state,
                target.Key,
                copiedExperience.ActivePreset,
                target.WorkArea,
                target.Dpi,
                layoutKey,
                preserveGreetingColor: true));

        // A copied layout remains resolution-independent. The target-adaptive
        // preview above is replaced only when a precise source monitor-local
        // or relative-preset basis resolves safely on the new target.
        if (source.WorkArea.HasArea)
        {
            // Every component with a resolvable source position is refined, hidden ones included;
            // the rest keep the rectangle from the preset preview.
            foreach (var component in copiedExperience.Components)
            {
                var sourcePlacement = sourceExperience
                    .GetComponent(component.Kind)
                    .Placement;
                // Components whose source rectangle can't be resolved or lies outside the source
                // work area are skipped.
                if (GetSourceCardBounds(
                        sourcePlacement,
                        source.WorkArea,
                        source.Dpi,
                        layoutKey) is not { } sourceBounds)
                {
                    continue;
                }

                // The source DIP size is only a fallback; when bounds resolve, size comes from
                // them.
                var pixels = ComputeMovedWidgetPixelBounds(
                    sourceBounds,
                    source.WorkArea,
                    source.Dpi,
                    target.WorkArea,
                    target.Dpi,
                    sourcePlacement.Width,
                    sourcePlacement.Height);
                // Written back as DIP and re-recorded against the target work area, and remembered
                // under the layout key when one is given.
                var scale = ResolveScale(target.Dpi);
                component.Placement.Left = pixels.Left / scale;
                component.Placement.Top = pixels.Top / scale;
                component.Placement.Width = pixels.Width / scale;
                component.Placement.Height = pixels.Height / scale;
                RecordMonitorLocalPlacement(
                    component.Placement,
                    pixels,
                    target.WorkArea,
                    target.Dpi);
                if (!string.IsNullOrEmpty(layoutKey))
                {
                    DisplayLayoutRules.Remember(component.Placement, layoutKey, pixels);
                }
                geometry[component.Kind] = pixels;
            }
        }

        var copiedTodo = copiedExperience.GetComponent(DesktopComponentKind.Todo);
        var targetPrimaryTodoId = GetPrimaryTodoId(state, target.Key);
        if (targetPrimaryTodoId is { } requiredTodoId
            && state.TodoWidgets.FirstOrDefault(
                todo => todo.Id == requiredTodoId) is { } existingTodo)
        {
            // The verified stable TODO id intentionally stays with the monitor,
            // while an automatically-recovered stale component value must not
            // override that persistent profile association.
            existingTodo.Placement = ClonePlacement(copiedTodo.Placement);
        }

        if (!copiedTodo.IsVisible
            || GetTodosForScreen(state, target.Key).Count > 0)
        {
            return (geometry, null);
        }

        var widget = TodoService.CreateDefaultWidget();
        widget.Title = WidgetTitleRules.NextTitle(
            widget.Title,
            state.TodoWidgets.Select(todo => todo.Title));
        // Style fields come from the component, while the widget keeps its own new id and default
        // content.
        widget.ScreenKey = target.Key;
        widget.IsLocked = copiedTodo.IsLocked;
        widget.CornerRadius = copiedTodo.CornerRadius;
        widget.FontScale = copiedTodo.FontScale;
        widget.FontFamily = copiedTodo.FontFamily;
        CopyAppearance(widget.Appearance, copiedTodo.Appearance);
        widget.Placement = ClonePlacement(copiedTodo.Placement);
        state.TodoWidgets.Add(widget);
        // Primary mode reads its latest referential live card directory; a
        // non-primary profile needs an explicit registration for this exact
        // copied TODO.
        SetPrimaryTodoId(state, target.Key, widget.Id);
        return (geometry, widget);
    }

    private static PixelRect? GetSourceCardBounds(
        WindowPlacement placement,
        PixelRect workArea,
        uint dpi,
        string? layoutKey)
    {
        // Sources are tried from most to least precise: a rectangle remembered for this layout key
        // that still overlaps the source work area, then the monitor-local snapshot, then the raw
        // DIP placement scaled to pixels.
        if (!string.IsNullOrEmpty(layoutKey)
            && DisplayLayoutRules.TryRecall(
                placement, layoutKey, out var layoutBounds)
            && layoutBounds.Intersects(workArea))
        {
            // Preserve the most accurate source layout through the full
            // A->B->A round-trip: destination calculations rewrite the logical
            // DIP mirror for each intermediate monitor.
            return layoutBounds;
        }

        if (ResolveMonitorLocalBounds(placement, workArea, dpi)
                is { } monitorLocalBounds)
        {
            return monitorLocalBounds;
        }

        // Raw placement values are treated as absolute DIP; e.g. 0,0 with 300×200 DIP at 144 DPI
        // gives 0,0,450,300 px, used only if it overlaps the source work area.
        var scale = ResolveScale(dpi);
        var bounds = new PixelRect(
            (int)Math.Round(placement.Left * scale),
            (int)Math.Round(placement.Top * scale),
            (int)Math.Round((placement.Left + placement.Width) * scale),
            (int)Math.Round((placement.Top + placement.Height) * scale));
        return bounds.HasArea && bounds.Intersects(workArea) ? bounds : null;
    }

    /// <summary>
    /// Transfers one TODO widget to another known screen, preserving its stable
    /// ID, title and content. It also makes the destination its visible
    /// per-screen primary and adjusts whether the auto-managed main-display
    /// TODO component remains present.
    /// </summary>
    /// <remarks>
    /// A single destination can have only one primary TODO. A transfer from the
    /// main display removes the binding from the transferred ID because the
    /// canonical root is no longer that display. A transfer from another
    /// non-primary monitor deliberately does not leave a replacement or extra
    /// picker entry behind for its source monitor.
    /// </remarks>
    public static PixelRect? MoveTodoToScreen(
        AppState state,
        Guid todoId,
        string? targetScreenKey,
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        PixelRect? sourceBoundsPx = null,
        PixelRect? sourceWorkAreaPx = null,
        uint sourceDpi = 96,
        string? currentLayoutKey = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.TodoWidgets.FirstOrDefault(item => item.Id == todoId) is not { } todo)
        {
            return null;
        }

        var previousScreenKey = MultiScreenRules.NormalizeScreenKey(todo.ScreenKey);
        var destinationScreenKey = MultiScreenRules.NormalizeScreenKey(targetScreenKey);
        if (string.Equals(previousScreenKey, destinationScreenKey, StringComparison.Ordinal))
        {
            return null;
        }

        var pixelBounds = ComputeMovedWidgetPixelBounds(
            sourceBoundsPx,
            sourceWorkAreaPx,
            sourceDpi,
            targetWorkAreaPx,
            targetDpi,
            todo.Placement.Width,
            todo.Placement.Height);
        var scale = ResolveScale(targetDpi);
        // The key is set here and again by ReconcileTodoOwnershipAfterMove; the previous key was
        // captured above.
        todo.ScreenKey = destinationScreenKey;
        todo.Placement.Left = pixelBounds.Left / scale;
        todo.Placement.Top = pixelBounds.Top / scale;
        todo.Placement.Width = pixelBounds.Width / scale;
        todo.Placement.Height = pixelBounds.Height / scale;
        // Primary cards keep no monitor-local snapshot, so a move to the primary desktop clears
        // it.
        if (destinationScreenKey is not null)
        {
            RecordMonitorLocalPlacement(todo.Placement, pixelBounds, targetWorkAreaPx, targetDpi);
        }
        else
        {
            todo.Placement.MonitorLocal = null;
        }
        // Relocating a single TODO to another monitor is a new cold-boot/
        // monitor-identity posture. Do not carry a potentially stale
        // captured layout from the source monitor or profile.
        todo.Placement.DisplayLayouts = [];
        if (!string.IsNullOrEmpty(currentLayoutKey))
        {
            DisplayLayoutRules.Remember(
                todo.Placement,
                currentLayoutKey,
                pixelBounds);
        }

        ReconcileTodoOwnershipAfterMove(
            state,
            todo,
            previousScreenKey,
            destinationScreenKey);
        return pixelBounds;
    }

    public static PixelRect? MoveNoteToScreen(
        AppState state,
        Guid noteId,
        string? targetScreenKey,
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        PixelRect? sourceBoundsPx = null,
        PixelRect? sourceWorkAreaPx = null,
        uint sourceDpi = 96,
        string? currentLayoutKey = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.NoteWidgets.FirstOrDefault(item => item.Id == noteId) is not { } note)
        {
            return null;
        }

        var previousScreenKey = MultiScreenRules.NormalizeScreenKey(note.ScreenKey);
        var destinationScreenKey = MultiScreenRules.NormalizeScreenKey(targetScreenKey);
        if (string.Equals(previousScreenKey, destinationScreenKey, StringComparison.Ordinal))
        {
            return null;
        }

        // Ensure a secondary destination has an explicit profile container
        // before the note is assigned to it. This is idempotent and makes
        // drag/picker moves observable as screen state, not only as a note key.
        if (destinationScreenKey is not null)
        {
            EnsureScreenProfile(state, destinationScreenKey);
        }

        // The note's stored DIP size is the fallback when no source rectangle is supplied.
        var pixelBounds = ComputeMovedWidgetPixelBounds(
            sourceBoundsPx,
            sourceWorkAreaPx,
            sourceDpi,
            targetWorkAreaPx,
            targetDpi,
            note.Placement.Width,
            note.Placement.Height);
        var scale = ResolveScale(targetDpi);
        note.ScreenKey = destinationScreenKey;
        note.Placement.Left = pixelBounds.Left / scale;
        note.Placement.Top = pixelBounds.Top / scale;
        note.Placement.Width = pixelBounds.Width / scale;
        note.Placement.Height = pixelBounds.Height / scale;
        if (destinationScreenKey is not null)
        {
            RecordMonitorLocalPlacement(note.Placement, pixelBounds, targetWorkAreaPx, targetDpi);
        }
        else
        {
            note.Placement.MonitorLocal = null;
        }
        // Remembered layouts from the source screen are dropped; only the current layout key, if
        // any, is remembered for the new position.
        note.Placement.DisplayLayouts = [];
        if (!string.IsNullOrEmpty(currentLayoutKey))
        {
            DisplayLayoutRules.Remember(
                note.Placement,
                currentLayoutKey,
                pixelBounds);
        }

        return pixelBounds;
    }

    public static PixelRect? MoveFileBoxToScreen(
        AppState state,
        Guid boxId,
        string? targetScreenKey,
        PixelRect targetWorkAreaPx,
        uint targetDpi,
        PixelRect? sourceBoundsPx = null,
        PixelRect? sourceWorkAreaPx = null,
        uint sourceDpi = 96,
        string? currentLayoutKey = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.FileBoxes.FirstOrDefault(item => item.Id == boxId) is not { } box)
        {
            return null;
        }

        var previousScreenKey = MultiScreenRules.NormalizeScreenKey(box.ScreenKey);
        var destinationScreenKey = MultiScreenRules.NormalizeScreenKey(targetScreenKey);
        if (string.Equals(previousScreenKey, destinationScreenKey, StringComparison.Ordinal))
        {
            return null;
        }

        // Keep drag/picker moves explicit in the same schema version as new
        // screen profiles. This does not create any visible placeholder.
        if (destinationScreenKey is not null)
        {
            EnsureScreenProfile(state, destinationScreenKey);
        }

        // Members are collected before any change; because membership ignores screen keys, every
        // tab in the group moves with the box.
        var members = GetFileBoxGroupMembers(state, box);
        // A screen transfer is authoritative: the destination profile's
        // ordinary placement persists across cold boots. A screen edge-dock
        // association belongs to the origin monitor and must not pull the
        // destination card to a stale monitor's bounds on the next boot.
        box.EdgeDockSide = null;
        box.EdgeDockOffsetDip = null;
        box.EdgeDockMonitorDeviceName = null;
        // Only the moved box's own placement and size decide the target rectangle.
        var pixelBounds = ComputeMovedWidgetPixelBounds(
            sourceBoundsPx,
            sourceWorkAreaPx,
            sourceDpi,
            targetWorkAreaPx,
            targetDpi,
            box.Placement.Width,
            box.Placement.Height);
        var scale = ResolveScale(targetDpi);
        box.ScreenKey = destinationScreenKey;
        box.Placement.Left = pixelBounds.Left / scale;
        box.Placement.Top = pixelBounds.Top / scale;
        box.Placement.Width = pixelBounds.Width / scale;
        box.Placement.Height = pixelBounds.Height / scale;
        if (destinationScreenKey is not null)
        {
            RecordMonitorLocalPlacement(box.Placement, pixelBounds, targetWorkAreaPx, targetDpi);
        }
        else
        {
            box.Placement.MonitorLocal = null;
        }
        box.Placement.DisplayLayouts = [];
        if (!string.IsNullOrEmpty(currentLayoutKey))
        {
            DisplayLayoutRules.Remember(
                box.Placement,
                currentLayoutKey,
                pixelBounds);
        }

        // Each other member gets its own clone of the box's final placement and loses its edge
        // dock, so the group shares one rectangle on the destination without sharing a placement
        // object.
        foreach (var member in members)
        {
            if (!ReferenceEquals(member, box))
            {
                member.ScreenKey = destinationScreenKey;
                member.EdgeDockSide = null;
                member.EdgeDockOffsetDip = null;
                member.EdgeDockMonitorDeviceName = null;
                member.Placement = ClonePlacement(box.Placement);
            }
        }

        return pixelBounds;
    }

    /// <summary>
    /// Owns the one per-display binding between a non-primary profile and a
    /// TODO ID. Referential/shared ownership intentionally keeps following its
    /// latest destination; only its auto-managed non-primary component is repaired.
    /// </summary>
    public static void ReconcileTodoOwnershipAfterMove(
        AppState state,
        TodoWidgetState todo,
        string? previousScreenKey,
        string? destinationScreenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(todo);
        var previous = MultiScreenRules.NormalizeScreenKey(previousScreenKey);
        var destination = MultiScreenRules.NormalizeScreenKey(destinationScreenKey);
        var movedTodoWasPrimary = previous is null
            && state.TodoWidgets.FirstOrDefault(
                item => item.Id == todo.Id || IsPrimary(item.ScreenKey))?.Id == todo.Id;
        var primaryHasAnotherReferentialCard = destination is null
            && state.TodoWidgets.Any(
                item => item.Id != todo.Id && IsPrimary(item.ScreenKey));
        todo.ScreenKey = destination;

        if (previous is null)
        {
            // Hide the main display's TODO component when no primary TODO
            // remains; otherwise, if the moved TODO was the primary one, sync
            // the component from the TODO that now leads the main display.
            var todoComponent = state.DesktopExperience.GetComponent(
                DesktopComponentKind.Todo);
            var recoveredPrimary = state.TodoWidgets.FirstOrDefault(
                item => IsPrimary(item.ScreenKey));
            if (recoveredPrimary is null)
            {
                todoComponent.IsVisible = false;
            }
            else if (movedTodoWasPrimary)
            {
                SyncTodoComponentFromWidget(todoComponent, recoveredPrimary);
            }
        }
        else if (state.MultiScreen?.Screens.TryGetValue(
                    previous, out var previousProfile) == true)
        {
            var remaining = state.TodoWidgets.FirstOrDefault(
                item => MatchesScreen(item.ScreenKey, previous));
            if (remaining is null)
            {
                previousProfile.PrimaryTodoId = null;
                previousProfile.Experience.GetComponent(
                    DesktopComponentKind.Todo).IsVisible = false;
            }
            else if (previousProfile.ParsedPrimaryTodoId == todo.Id
                || previousProfile.ParsedPrimaryTodoId is null)
            {
                // The moved TODO was this monitor's primary (or none was
                // registered): hand the role to a TODO that remains there.
                previousProfile.PrimaryTodoId = remaining.Id.ToString("D");
                SyncTodoComponentFromWidget(
                    previousProfile.Experience.GetComponent(
                        DesktopComponentKind.Todo), remaining);
            }
        }

        if (destination is null)
        {
            var todoComponent = state.DesktopExperience.GetComponent(
                DesktopComponentKind.Todo);
            todoComponent.IsVisible = true;
            if (primaryHasAnotherReferentialCard)
            {
                if (state.TodoWidgets.Remove(todo))
                {
                    state.TodoWidgets.Add(todo);
                }
            }
            else
            {
                SyncTodoComponentFromWidget(todoComponent, todo);
            }
        }
        else
        {
            var destinationProfile = EnsureScreenProfile(state, destination);
            destinationProfile.Experience.GetComponent(
                DesktopComponentKind.Todo).IsVisible = true;
            if (destinationProfile.ParsedPrimaryTodoId is null)
            {
                destinationProfile.PrimaryTodoId = todo.Id.ToString("D");
                SyncTodoComponentFromWidget(
                    destinationProfile.Experience.GetComponent(
                        DesktopComponentKind.Todo), todo);
            }
        }
    }

    private static void SyncTodoComponentFromWidget(
        DesktopComponentState component,
        TodoWidgetState source)
    {
        // Copies the cloned placement and the style fields that widgets and components share;
        // visibility and the component's other fields are unchanged.
        component.Placement = ClonePlacement(source.Placement);
        component.IsLocked = source.IsLocked;
        CopyAppearance(component.Appearance, source.Appearance);
        component.CornerRadius = source.CornerRadius;
        component.FontScale = source.FontScale;
        component.FontFamily = source.FontFamily;
    }

    /// <summary>
    /// Only the merged destination list is exposed; the overflow list and change flag stay
    /// internal.
    /// </summary>
    public static List<QuickPlaceState> MoveQuickPlacesToScreen(
        AppState state,
        string? sourceScreenKey,
        string? targetScreenKey)
        => MoveQuickPlacesCore(state, sourceScreenKey, targetScreenKey).Merged;

    private static (
        List<QuickPlaceState> Merged,
        List<QuickPlaceState> OverflowInSourceOrder,
        bool DestinationChanged)
        MoveQuickPlacesCore(
            AppState state,
            string? sourceScreenKey,
            string? targetScreenKey)
    {
        ArgumentNullException.ThrowIfNull(state);
        var source = MultiScreenRules.NormalizeScreenKey(sourceScreenKey);
        var target = MultiScreenRules.NormalizeScreenKey(targetScreenKey);
        // Source places are copied into new objects and normalized, so edits to the result never
        // reach the source list.
        var sourcePlaces = QuickPlaceRules.Normalize(
            GetQuickPlaces(state, source)
                .Select(place => new QuickPlaceState
                {
                    Icon = place.Icon, Name = place.Name, Target = place.Target,
                })
                .ToList());
        // Same screen: the normalized copy is returned with no overflow, and nothing is written.
        if (string.Equals(source, target, StringComparison.Ordinal))
        {
            return (sourcePlaces, [], false);
        }

        // Reading the destination experience and places creates no profile; only the writes below
        // can.
        var destinationComponent = GetExperience(state, target)
            .GetComponent(DesktopComponentKind.QuickLaunch);
        var destinationPlaces = QuickPlaceRules.Normalize(GetQuickPlaces(state, target));
        // A hidden destination that still holds the default places is simply
        // replaced; a visible dock or a customized list is merged into.
        var mergeRequired = destinationComponent.IsVisible
            || !AreQuickPlacesEquivalent(
                destinationPlaces, QuickPlaceRules.CreateDefaults());

        List<QuickPlaceState> overflow = [];
        var destinationChanged = false;
        List<QuickPlaceState> merged;
        if (mergeRequired)
        {
            // Targets compare ignoring case, so places differing only in target case are
            // duplicates. Duplicates already in the destination are dropped, and at most 12 of its
            // places are kept, in order.
            var seen = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            var output = new List<QuickPlaceState>(12);
            foreach (var place in destinationPlaces)
            {
                if (output.Count >= 12) break;
                if (seen.Add(place.Target)) output.Add(place);
            }

            var moved = new List<QuickPlaceState>();
            var changed = false;
            // Source places the destination already has count as moved; new ones fill free slots
            // up to 12 and the rest become overflow. A destination with 10 places and a source of
            // 5, one a duplicate, takes 2 and leaves 2 as overflow.
            foreach (var place in sourcePlaces)
            {
                if (seen.Contains(place.Target))
                {
                    changed = true;
                    continue;
                }

                if (output.Count < 12)
                {
                    seen.Add(place.Target);
                    output.Add(place);
                    changed = true;
                    continue;
                }

                moved.Add(place);
            }

            merged = QuickPlaceRules.Normalize(output);
            overflow = moved;
            destinationChanged = changed;
        }
        else
        {
            // Replacement path: the destination takes the whole source list, and the source is
            // reset below.
            merged = sourcePlaces;
            destinationChanged = true;
        }

        // Both screens are written only when something changed, e.g. a merge from an empty source
        // writes nothing; writing to a secondary screen creates its profile if needed.
        if (destinationChanged)
        {
            SetQuickPlaces(state, target, merged);
            // The source keeps whatever did not fit; otherwise it falls back
            // to the default places.
            SetQuickPlaces(
                state,
                source,
                overflow.Count > 0
                    ? QuickPlaceRules.Normalize(overflow)
                    : QuickPlaceRules.CreateDefaults());
        }

        // Return the actual destination viewmodel list after mutation, so the
        // caller cannot diverge from a hidden-blank fallback replacement.
        return (GetQuickPlaces(state, target), overflow, destinationChanged);
    }

    private static bool AreQuickPlacesEquivalent(
        IReadOnlyList<QuickPlaceState> a,
        IReadOnlyList<QuickPlaceState> b)
    {
        // Order matters: the same places in another order are not equivalent. Icon and name
        // compare ordinally, targets ignoring case.
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var index = 0; index < a.Count; index++)
        {
            if (!string.Equals(a[index].Icon, b[index].Icon, StringComparison.Ordinal)
                || !string.Equals(a[index].Name, b[index].Name, StringComparison.Ordinal)
                || !string.Equals(a[index].Target, b[index].Target, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static void RecordMonitorLocalPlacement(
        WindowPlacement placement,
        PixelRect boundsPx,
        PixelRect workAreaPx,
        uint dpi)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // Nothing is recorded for an empty rectangle or work area, so any earlier snapshot stays
        // in place.
        if (!boundsPx.HasArea || !workAreaPx.HasArea)
        {
            return;
        }

        var scale = ResolveScale(dpi);
        // Offsets are relative to the work area: a left edge of 2070 px on a work area starting at
        // 1920 px, at 144 DPI, is 100 DIP.
        var localLeftDip = (boundsPx.Left - workAreaPx.Left) / scale;
        var localTopDip = (boundsPx.Top - workAreaPx.Top) / scale;
        var widthDip = boundsPx.Width / scale;
        var heightDip = boundsPx.Height / scale;
        var localWorkWidthDip = workAreaPx.Width / scale;
        var localWorkHeightDip = workAreaPx.Height / scale;
        // The anchor is the offset as a fraction of the free room; room of 0.5 DIP or less means
        // the card fills that axis, so the anchor is 0. A 400 DIP card at 653.3 DIP in a 1706.7
        // DIP area gets about 0.5.
        var rangeX = Math.Max(0, localWorkWidthDip - widthDip);
        var rangeY = Math.Max(0, localWorkHeightDip - heightDip);
        // The source work size is saved so ResolveMonitorLocalBounds can tell whether the target
        // matches the recorded monitor.
        placement.MonitorLocal = new MonitorLocalPlacement
        {
            LocalLeftDip = localLeftDip,
            LocalTopDip = localTopDip,
            WidthDip = widthDip,
            HeightDip = heightDip,
            AnchorX = rangeX <= 0.5 ? 0 : Math.Clamp(localLeftDip / rangeX, 0, 1),
            AnchorY = rangeY <= 0.5 ? 0 : Math.Clamp(localTopDip / rangeY, 0, 1),
            SourceWorkWidthDip = localWorkWidthDip,
            SourceWorkHeightDip = localWorkHeightDip,
        };
    }

    /// <summary>
    /// Restores a monitor-owned placement. A same-geometry and resolution move
    /// keeps the exact local pixel rectangle; a resolution change retains the
    /// card's distance from each monitor edge when it fits, then falls back to
    /// the relative anchor for oversized/incompatible cards.
    /// </summary>
    public static PixelRect? ResolveMonitorLocalBounds(
        WindowPlacement placement,
        PixelRect targetWorkAreaPx,
        uint targetDpi)
    {
        ArgumentNullException.ThrowIfNull(placement);
        // No snapshot, a snapshot without size, or a target without area returns null, so callers
        // fall back to another source.
        if (placement.MonitorLocal is not { } local
            || local.WidthDip <= 0
            || local.HeightDip <= 0
            || !targetWorkAreaPx.HasArea)
        {
            return null;
        }

        var scale = ResolveScale(targetDpi);
        var targetWidthDip = targetWorkAreaPx.Width / scale;
        var targetHeightDip = targetWorkAreaPx.Height / scale;

        // Same-monitor restore is most important: the recorded local origin is
        // the user's cold-start position, including when that monitor is
        // primary and its absolute top/left origin is (0,0). Do not
        // reinterpret the origin merely because it equals the virtual-screen
        // edge. A geometry mismatch from another display or a screen-resolution
        // change falls through to anchor-preserving bias or relative fallback.
        double localLeftDip;
        // The exact offset is kept when the target width is within 24 DIP of the recorded one and
        // the card fits with 1 DIP tolerance; negative offsets are raised to 0.
        if (local.SourceWorkWidthDip > 0
            && Math.Abs(targetWidthDip - local.SourceWorkWidthDip) <= 24
            && local.LocalLeftDip + local.WidthDip <= targetWidthDip + 1)
        {
            localLeftDip = Math.Max(0, local.LocalLeftDip);
        }
        else if (local.SourceWorkWidthDip <= 0
            && local.LocalLeftDip + local.WidthDip <= targetWidthDip + 1)
        {
            // A snapshot without a recorded work width keeps its offset whenever the card fits.
            localLeftDip = Math.Max(0, local.LocalLeftDip);
        }
        else
        {
            // Otherwise the anchor is applied to the target room: a snapshot from a 1280 DIP area
            // resolved on a 1920 DIP area differs by 640 DIP, so a 400 DIP card with anchor 0.5
            // lands at 760 DIP.
            var rangeX = Math.Max(0, targetWidthDip - local.WidthDip);
            localLeftDip = Math.Clamp(local.AnchorX, 0, 1) * rangeX;
        }

        double localTopDip;
        // The vertical axis is resolved the same way but independently, so a card may keep its
        // exact left while its top follows the anchor.
        if (local.SourceWorkHeightDip > 0
            && Math.Abs(targetHeightDip - local.SourceWorkHeightDip) <= 24
            && local.LocalTopDip + local.HeightDip <= targetHeightDip + 1)
        {
            localTopDip = Math.Max(0, local.LocalTopDip);
        }
        else if (local.SourceWorkHeightDip <= 0
            && local.LocalTopDip + local.HeightDip <= targetHeightDip + 1)
        {
            localTopDip = Math.Max(0, local.LocalTopDip);
        }
        else
        {
            var rangeY = Math.Max(0, targetHeightDip - local.HeightDip);
            localTopDip = Math.Clamp(local.AnchorY, 0, 1) * rangeY;
        }

        return LocalDipToPhysicalBounds(
            localLeftDip,
            localTopDip,
            local.WidthDip,
            local.HeightDip,
            targetWorkAreaPx,
            targetDpi);
    }

    /// <summary>
    /// Moves a profile and every referential card binding from
    /// <paramref name="oldKey"/> to <paramref name="newKey"/>. Used when Windows
    /// DisplayConfig reports the same visible monitor with a corrected
    /// <c>DISPLAY\...\UID</c> but the previous ordinal already has a profile.
    /// Nothing is written when the destination profile already exists,
    /// so equivalent monitors never overwrite each other.
    /// </summary>
    public static bool MigrateScreenKey(
        AppState state,
        string? oldKey,
        string? newKey,
        string? deviceName = null,
        string? displayLabel = null,
        string? hardwareModelId = null,
        string? friendlyName = null)
    {
        ArgumentNullException.ThrowIfNull(state);
        var source = MultiScreenRules.NormalizeScreenKey(oldKey);
        var destination = MultiScreenRules.NormalizeScreenKey(newKey);
        // Refused unless the source has a profile and the destination is entirely unused: no
        // profile, surface preferences, root binding or cards.
        if (source is null
            || destination is null
            || string.Equals(source, destination, StringComparison.Ordinal)
            || state.MultiScreen?.Screens is not { } screens
            || !screens.TryGetValue(source, out var profile)
            || screens.ContainsKey(destination)
            || state.MultiScreen.SurfacePreferences.ContainsKey(destination)
            || MatchesScreen(state.MultiScreen.RootMonitorKey, destination)
            || HasCardsForScreen(state, destination))
        {
            return false;
        }

        var normalizedDeviceName = string.IsNullOrWhiteSpace(deviceName)
            ? null
            : deviceName.Trim();

        screens.Remove(source);
        profile.MonitorKey = destination;
        if (normalizedDeviceName is not null)
            profile.LastKnownDeviceName = normalizedDeviceName;
        if (!string.IsNullOrWhiteSpace(displayLabel))
        {
            profile.DisplayLabel = displayLabel.Trim();
        }

        // Hardware id precedence: the supplied id, then one taken from the new key, then the
        // stored value.
        profile.HardwareModelId = MultiScreenRules.ExtractHardwareModelId(hardwareModelId)
            ?? MultiScreenRules.ExtractHardwareModelId(destination)
            ?? profile.HardwareModelId;
        profile.FriendlyName = MultiScreenRules.NormalizeFriendlyName(friendlyName)
            ?? profile.FriendlyName;
        screens[destination] = profile;

        if (state.MultiScreen.SurfacePreferences.Remove(
                source, out var preferences))
        {
            // A null label keeps the stored surface-preference label; any other supplied label
            // replaces it.
            preferences.DisplayLabel = displayLabel ?? preferences.DisplayLabel;
            state.MultiScreen.SurfacePreferences[destination] = preferences;
        }

        // Cards match by normalized key, so keys that differ only in surrounding blanks move as
        // well.
        foreach (var todo in state.TodoWidgets)
        {
            if (MatchesScreen(todo.ScreenKey, source))
                todo.ScreenKey = destination;
        }

        foreach (var note in state.NoteWidgets)
        {
            if (MatchesScreen(note.ScreenKey, source))
                note.ScreenKey = destination;
        }

        foreach (var box in state.FileBoxes)
        {
            if (MatchesScreen(box.ScreenKey, source))
            {
                box.ScreenKey = destination;
                // An edge dock names a device: with a new device name the dock is kept and
                // repointed, without one it is cleared.
                if (box.EdgeDockSide is not null || !string.IsNullOrWhiteSpace(box.EdgeDockMonitorDeviceName))
                {
                    if (normalizedDeviceName is not null)
                        box.EdgeDockMonitorDeviceName = normalizedDeviceName;
                    else
                    {
                        box.EdgeDockSide = null;
                        box.EdgeDockOffsetDip = null;
                        box.EdgeDockMonitorDeviceName = null;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Conservatively reconciles old profile keys when the Windows CCD path
    /// segment changes. A connected unqualified monitor must have exactly one
    /// existing profile whose verified PnP endpoint, manufacturer, product and
    /// serial match. The caller supplies complete qualified identities; this
    /// method therefore never mistakes a clone for its untouched source.
    /// </summary>
    public static int ReconcileConnectedProfileKeys(
        AppState state,
        IReadOnlyList<MonitorIdentityCandidate> connectedMonitors)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(connectedMonitors);
        // Nothing to migrate without stored profiles.
        if (state.MultiScreen?.Screens is not { Count: > 0 } screens)
        {
            return 0;
        }

        // Monitors whose legacy key can't be parsed are ignored, and a legacy key reported by two
        // or more monitors is dropped, since it can't tell them apart.
        var candidates = connectedMonitors
            .Select(monitor => (
                monitor,
                LegacyDeviceKey: NormalizeLegacyDeviceKey(
                    monitor.LegacyDeviceKey)))
            .Where(candidate => candidate.LegacyDeviceKey is not null)
            .GroupBy(candidate => candidate.LegacyDeviceKey!, StringComparer.Ordinal)
            .Where(group => group.Count() == 1)
            .Select(group => group.Single())
            .ToArray();

        var migrated = 0;
        foreach (var (monitor, legacyKey) in candidates)
        {
            // Stored keys are reduced to the same legacy form; Take(2) is enough to tell one match
            // from several.
            var keys = screens.Keys
                .Where(key => string.Equals(
                    NormalizeLegacyDeviceKey(key), legacyKey, StringComparison.Ordinal))
                // One persisted row is safe. Two qualified rows with the same
                // hardware-model prefix might be true clone profiles and must
                // never be guessed into a merge.
                .Take(2)
                .ToArray();
            // Migration is tried only for a single stored match; MigrateScreenKey still refuses
            // when the key is unchanged or the target is in use, and only successes are counted.
            if (keys.Length == 1 && MigrateScreenKey(
                    state, keys[0], monitor.MonitorKey, monitor.DeviceName,
                    monitor.DisplayLabel, monitor.HardwareId, monitor.FriendlyName))
            {
                migrated++;
            }
        }
        return migrated;
    }

    private static string? NormalizeLegacyDeviceKey(string? key)
    {
        string? normalized = MultiScreenRules.NormalizeScreenKey(key);
        if (normalized is null)
        {
            return null;
        }

        // Reduces a device interface path to DISPLAY#model#instance in upper case:
        // "\\?\DISPLAY#GSM5B08#5&1a2b&0&UID4352#{…}" becomes "DISPLAY#GSM5B08#5&1A2B&0&UID4352".
        const string SymbolicPrefix = @"\\?\";
        if (normalized.StartsWith(
                SymbolicPrefix, StringComparison.Ordinal))
        {
            normalized = normalized[SymbolicPrefix.Length..];
        }

        int instanceSeparator = normalized.IndexOf(
            "#{", StringComparison.Ordinal);
        if (instanceSeparator > 0)
        {
            normalized = normalized[..instanceSeparator];
        }

        // Exactly three parts are required, DISPLAY first and the other two non-blank; a key like
        // "\\.\DISPLAY1" has no '#' and gives null.
        string[] parts = normalized.Split('#');
        return parts.Length == 3 &&
               string.Equals(parts[0], "DISPLAY",
                   StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(parts[1]) &&
               !string.IsNullOrWhiteSpace(parts[2])
            ? normalized.ToUpperInvariant()
            : null;
    }

    /// <summary>
    /// DPI is unsigned, so only zero takes the first branch and maps to scale 1; 120 DPI gives
    /// 1.25.
    /// </summary>
    public static double ResolveScale(uint dpi)
        => dpi <= 0 ? 1d : dpi / DefaultDpi;

    /// <summary>
    /// Deep copy: a null layout list becomes an empty one, null entries are dropped, and the
    /// monitor-local snapshot is copied field by field into a new object.
    /// </summary>
    public static WindowPlacement ClonePlacement(WindowPlacement source)
        => new()
        {
            Left = source.Left,
            Top = source.Top,
            Width = source.Width,
            Height = source.Height,
            DisplayLayouts = (source.DisplayLayouts ?? [])
                .Where(entry => entry is not null)
                .Select(entry => new DisplayLayoutPlacement
                {
                    Layout = entry.Layout,
                    Left = entry.Left,
                    Top = entry.Top,
                    Right = entry.Right,
                    Bottom = entry.Bottom,
                })
                .ToList(),
            MonitorLocal = source.MonitorLocal is null
                ? null
                : new MonitorLocalPlacement
                {
                    LocalLeftDip = source.MonitorLocal.LocalLeftDip,
                    LocalTopDip = source.MonitorLocal.LocalTopDip,
                    WidthDip = source.MonitorLocal.WidthDip,
                    HeightDip = source.MonitorLocal.HeightDip,
                    AnchorX = source.MonitorLocal.AnchorX,
                    AnchorY = source.MonitorLocal.AnchorY,
                    SourceWorkWidthDip = source.MonitorLocal.SourceWorkWidthDip,
                    SourceWorkHeightDip = source.MonitorLocal.SourceWorkHeightDip,
                },
        };

    private static DesktopComponentState CloneComponent(DesktopComponentState source)
    {
        // ExtensionData is not copied; CopyScreenCardSettings supplies it from the destination
        // component after cloning.
        var clone = new DesktopComponentState
        {
            Kind = source.Kind,
            IsVisible = source.IsVisible,
            IsLocked = source.IsLocked,
            ShowDivider = source.ShowDivider,
            DividerThickness = source.DividerThickness,
            SpectrumBarWidth = source.SpectrumBarWidth,
            SpectrumStyle = source.SpectrumStyle,
            ShowSpectrumBaseline = source.ShowSpectrumBaseline,
            SpectrumBaselineThickness = source.SpectrumBaselineThickness,
            ShowWeatherTopLine = source.ShowWeatherTopLine,
            KeepHorizontallyCentered = source.KeepHorizontallyCentered,
            Density = source.Density,
            Placement = ClonePlacement(source.Placement),
            FontFamily = source.FontFamily,
            FontScale = source.FontScale,
            CornerRadius = source.CornerRadius,
        };
        // Appearance is copied into the clone's own appearance object rather than shared.
        CopyAppearance(clone.Appearance, source.Appearance);
        return clone;
    }

    private static void CopyAppearance(WidgetAppearanceState target, WidgetAppearanceState source)
    {
        // Copies field by field into the existing target object, so references already held to it
        // see the new values.
        target.BackgroundColor = source.BackgroundColor;
        target.BackgroundOpacity = source.BackgroundOpacity;
        target.HeaderColor = source.HeaderColor;
        target.HeaderOpacity = source.HeaderOpacity;
        target.TextColor = source.TextColor;
        target.TitleFontFamily = source.TitleFontFamily;
        target.TitleFontBold = source.TitleFontBold;
        target.TitleFontItalic = source.TitleFontItalic;
    }
}
