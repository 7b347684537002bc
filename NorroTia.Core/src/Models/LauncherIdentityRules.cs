using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorroTia.Core.Models;

/// <summary>
/// Pure rules behind launcher de-duplication. A shortcut is identified by its resolved target
/// executable plus its <i>semantic</i> launch arguments — display name and Start-menu location are
/// never identity inputs. Launch-origin switches that only record where/how the host shortcut was
/// chosen are stripped before comparison, so a pinned copy and a desktop copy of the same app (or a
/// Squirrel update stub that names the same child executable) collapse to one launcher.
/// </summary>
public static class LauncherIdentityRules
{
    // Always benign: these keys only record where the shortcut was launched from.
    private static readonly HashSet<string> AlwaysBenignArgumentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "source-shortcut-location",
        "launch-from", "launchfrom", "start-from", "startfrom",
        "shortcut-source", "shortcut-location", "source-shortcut",
    };

    // Benign only when the value names a shortcut origin.
    private static readonly HashSet<string> OriginCheckedArgumentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "from", "shortcut", "source", "entry",
    };

    // Keys whose origin value may follow as a separate token.
    private static readonly HashSet<string> SplitOriginArgumentKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "source-shortcut-location",
        "launch-from", "launchfrom", "start-from", "startfrom",
        "shortcut-source", "shortcut-location",
        "from",
    };

    /// <summary>
    /// Values are compared after removing hyphens and underscores, so "start-menu" and
    /// "Desktop_Icon" match "startmenu" and "desktopicon".
    /// </summary>
    private static readonly HashSet<string> ShortcutOriginValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "desktop", "desktopicon", "desk",
        "startmenu", "start", "taskbar",
        "shortcut", "quicklaunch", "pinned", "program", "programs", "menu",
    };

    /// <summary>
    /// For these hosts no token is stripped: the whole trimmed argument string stays part of the
    /// identity.
    /// </summary>
    private static readonly HashSet<string> WrapperExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe",
        "rundll32.exe", "python.exe", "pythonw.exe", "conhost.exe",
        "cwp.exe",
        "bgspawn.exe",
        "runcmdu.exe",
    };

    /// <summary>
    /// Precedence is executable path, then AUMID, then target or candidate path. The prefixes keep
    /// the three kinds of key from colliding with one another.
    /// </summary>
    public static string TargetKey(LauncherIdentityInput input)
    {
        if (!string.IsNullOrWhiteSpace(input.ExecutablePath))
        {
            return "exe:" + Normalize(input.ExecutablePath!);
        }

        if (!string.IsNullOrWhiteSpace(input.AppUserModelId))
        {
            return "aumid:" + input.AppUserModelId!.Trim().ToUpperInvariant();
        }

        return "path:" + Normalize(input.TargetPath ?? input.CandidatePath ?? string.Empty);
    }

    /// <summary>
    /// Removes benign launch-origin tokens. Returns an empty string when nothing semantic remains.
    /// </summary>
    public static string StripBenignArguments(string arguments, string? executablePath = null)
    {
        // This returns before tokenizing, so a wrapper's origin-looking flags survive verbatim.
        if (IsWrapperExecutable(executablePath))
        {
            return string.IsNullOrWhiteSpace(arguments) ? string.Empty : arguments.Trim();
        }

        var tokens = TokenizeArguments(arguments);
        if (tokens.Count == 0)
        {
            return string.Empty;
        }

        var kept = new List<string>(tokens.Count);
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            if (IsBenignToken(token))
            {
                continue;
            }

            // A split flag such as "--from desktop" drops both tokens. If the next token is not an
            // origin value, the flag is kept and that token is examined on its own.
            if (index + 1 < tokens.Count && IsBenignSplitFlag(token) && IsShortcutOriginValue(tokens[index + 1]))
            {
                index++;
                continue;
            }

            kept.Add(token);
        }

        // Rejoining with single spaces makes "-a   -b" and "-a -b" compare equal. For example,
        // "--profile=work --launch-from=desktop" becomes "--profile=work".
        return kept.Count == 0 ? string.Empty : string.Join(' ', kept).Trim();
    }

    private static bool IsWrapperExecutable(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        try
        {
            var fileName = Path.GetFileName(executablePath.Trim());
            // A path that Path rejects is treated as not a wrapper.
            return fileName.Length > 0 && WrapperExecutables.Contains(fileName);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Normalizes a <see cref="LauncherIdentityInput.DisplayName"/> for fallback display-name matching.</summary>
    public static string NameKey(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return string.Empty;
        }

        // Removing whitespace never lengthens the text, so a buffer of the input length always
        // fits. For example, "Visual Studio Code" becomes "VISUALSTUDIOCODE".
        Span<char> buffer = displayName.Length <= 256 ? stackalloc char[displayName.Length] : new char[displayName.Length];
        var length = 0;
        foreach (var character in displayName)
        {
            if (!char.IsWhiteSpace(character))
            {
                buffer[length++] = char.ToUpperInvariant(character);
            }
        }

        return length == 0 ? string.Empty : new string(buffer[..length]);
    }

    /// <summary>
    /// Groups <paramref name="items"/> by launcher identity, preserving the first occurrence order of
    /// each group and of the items inside it. Two items join the same group when their targets and
    /// semantic arguments agree, when they share a Squirrel package alias
    /// (<c>…\APP-*\update.exe --processStart child.exe</c>), or when both lack a distinguishing
    /// target and share a display name. Classifying an item as a target wrapper can occur after a
    /// differently identified relauncher has already opened a group. Matching groups are merged as
    /// the scan moves along the supplied order. Apparent aliases must also agree on the same
    /// non-empty semantic arguments, so a wrapper can correct its own target without crossing between
    /// genuinely separate applications.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<T>> Group<T>(
        IEnumerable<T> items,
        Func<T, LauncherIdentityInput> describe)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(describe);

        // Union-find over group indexes. `roots` is the disjoint-set forest: every new group is its
        // own root; merging folds the later groups into the earliest one.
        var groups = new List<List<T>>();
        var roots = new List<int>();
        // Holds each group's semantic argument string, or null while every member so far is
        // target-only.
        var names = new List<string?>();
        // Indexed group ids may be stale after merges, so every indexed match is resolved to the
        // current disjoint-set root before it is trusted.
        var exactIndex = new Dictionary<(string TargetKey, string Arguments), int>();
        // Every named item is recorded here. A target-only item may therefore join a same-name
        // group whose members carry arguments.
        var displayNameIndex = new Dictionary<(string TargetKey, string NameKey), int>();
        // Only target-only groups are recorded here, so an item with arguments matches by name
        // only against such groups.
        var namedWrapperIndex = new Dictionary<(string TargetKey, string NameKey), int>();
        var squirrelIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var matched = new List<int>(capacity: 4);

        int Find(int index)
        {
            // This finds the root, then points every node on the path straight at it so later
            // lookups stay short.
            var r = index; while (roots[r] != r) r = roots[r];
            while (roots[index] != r) { var next = roots[index]; roots[index] = r; index = next; }
            return r;
        }

        void AddUnique(int id)
        {
            var root = Find(id);
            if (!matched.Contains(root))
            {
                matched.Add(root);
            }
        }

        foreach (var item in items)
        {
            var input = describe(item);
            var targetKey = TargetKey(input);
            var strippedArgs = StripBenignArguments(input.Arguments, input.ExecutablePath);
            var nameKey = NameKey(input.DisplayName);
            // This is set only when an executable path is present. Without one, TargetKey is
            // already this AUMID key.
            var aumidKey = !string.IsNullOrWhiteSpace(input.ExecutablePath)
                && !string.IsNullOrWhiteSpace(input.AppUserModelId)
                ? "aumid:" + input.AppUserModelId!.Trim().ToUpperInvariant()
                : null;
            var squirrelKey = TryGetSquirrelAliasKey(input, strippedArgs);
            matched.Clear();

            if (strippedArgs.Length == 0)
            {
                // A plain target-only launcher keeps its exact key. If another wrapper spelling of the
                // same display name is already grouped here, add that compatible same-name fallback to
                // the same preexisting group.
                if (nameKey.Length > 0 && displayNameIndex.TryGetValue((targetKey, nameKey), out var wrapperNameMatch))
                {
                    AddUnique(wrapperNameMatch);
                }

                if (exactIndex.TryGetValue((targetKey, strippedArgs), out var exactMatch))
                {
                    AddUnique(exactMatch);
                }
                if (aumidKey is not null && exactIndex.TryGetValue((aumidKey, string.Empty), out var aumidMatch))
                {
                    AddUnique(aumidMatch);
                }
            }
            else
            {
                if (exactIndex.TryGetValue((targetKey, strippedArgs), out var exactMatch))
                {
                    AddUnique(exactMatch);
                }
                if (nameKey.Length > 0 && namedWrapperIndex.TryGetValue((targetKey, nameKey), out var nameMatch))
                {
                    AddUnique(nameMatch);
                }
            }

            if (squirrelKey is not null && squirrelIndex.TryGetValue(squirrelKey, out var squirrelMatch))
            {
                AddUnique(squirrelMatch);
            }

            int target;
            if (matched.Count == 0)
            {
                target = groups.Count;
                groups.Add([]);
                roots.Add(target);
                names.Add(strippedArgs.Length > 0 ? strippedArgs : null);
            }
            else
            {
                // A matched group whose argument string differs from the item's, or from the first
                // non-null one met, is left out of the merge. For example, a target-only item
                // matching groups "--a" and "--b" joins only "--a".
                var app = strippedArgs.Length > 0 ? strippedArgs : null;
                var box = new List<int>(matched.Count);
                foreach (var id in matched)
                {
                    var argsKey = names[id];
                    if (argsKey is null) { box.Add(id); }
                    else if (app is null) { app = argsKey; box.Add(id); }
                    else if (string.Equals(app, argsKey, StringComparison.Ordinal)) { box.Add(id); }
                }

                // Every match disagreed on arguments, so the item opens a new group instead.
                if (box.Count == 0)
                {
                    target = groups.Count;
                    groups.Add([]);
                    roots.Add(target);
                    names.Add(strippedArgs.Length > 0 ? strippedArgs : null);
                }
                else
                {
                    // Groups fold into the lowest index, the earliest created, so group order
                    // follows first occurrence. Members of folded groups are appended after the
                    // target's own members.
                    target = box[0];
                    for (var k = 1; k < box.Count; k++) if (box[k] < target) target = box[k];
                    for (var k = 0; k < box.Count; k++)
                    {
                        var id = box[k];
                        if (id == target) continue;
                        // Only roots are in matched, so relinking them here is enough. Emptied
                        // groups are dropped before returning.
                        roots[id] = target;
                        groups[target].AddRange(groups[id]);
                        groups[id].Clear();
                    }

                    if (app is not null)
                    {
                        // A target-only group adopts the argument string of the item or group that
                        // joined it.
                        names[target] = app;
                    }
                }
            }

            groups[target].Add(item);

            // Seed every identity this item brings to the group, not just the pair that first matched
            // it — otherwise a later identity collision appends a duplicate instead of resolving here.
            // A same-name wrapper candidate is not seeded by its own wrapper spelling, or a later
            // relauncher of the target could incorrectly satisfy the target-only same-name rule above.
            if (strippedArgs.Length > 0 || names[target] is null) exactIndex.TryAdd((targetKey, strippedArgs), target);
            // The AUMID alias is seeded only by a target-only item in a group that still has no
            // arguments.
            if (strippedArgs.Length == 0 && aumidKey is not null && names[target] is null)
            {
                exactIndex.TryAdd((aumidKey, string.Empty), target);
            }

            if (nameKey.Length > 0)
            {
                displayNameIndex.TryAdd((targetKey, nameKey), target);
                if (strippedArgs.Length == 0 && names[target] is null)
                {
                    namedWrapperIndex.TryAdd((targetKey, nameKey), target);
                }
            }

            // TryAdd keeps the first group id. Later lookups resolve it through Find.
            if (squirrelKey is not null) squirrelIndex.TryAdd(squirrelKey, target);
        }

        return groups
            .Where(static group => group.Count > 0)
            .ToList();
    }

    /// <summary>
    /// Picks the label for a grouped entry. When the winning name is just the executable's own file
    /// name (an artifact of target-only matching), a distinct shortcut display name is preferred so the
    /// group shows the name the user actually knows the app by.
    /// </summary>
    public static string PreferDisplayName(string primaryName, string? executablePath, IEnumerable<string?> shortcutNames)
    {
        ArgumentNullException.ThrowIfNull(shortcutNames);
        // The comparison uses the trimmed name, but the untrimmed primaryName is returned when
        // nothing replaces it.
        var trimmed = (primaryName ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            string? exeBase = null;
            try { exeBase = Path.GetFileNameWithoutExtension(executablePath); }
            catch (ArgumentException) { }

            if (!string.IsNullOrEmpty(exeBase) && string.Equals(trimmed, exeBase, StringComparison.OrdinalIgnoreCase))
            {
                // The first distinct non-blank name, in enumeration order, wins.
                foreach (var candidate in shortcutNames)
                {
                    var name = candidate?.Trim();
                    if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, trimmed, StringComparison.OrdinalIgnoreCase))
                    {
                        return name!;
                    }
                }
            }
        }

        return primaryName ?? string.Empty;
    }

    /// <summary>
    /// Identifies wrapper variants split only by launch provenance. At least
    /// <paramref name="threshold"/> visible/unclaimed rows must share one normalized target and one
    /// stripped argument string. Ordinary launchers that differ in any semantic argument
    /// never reach the threshold as one family.
    /// </summary>
    public static IReadOnlySet<string> FindLaunchVariantFamilies(
        IEnumerable<(string Id, string TargetKey, string Arguments, bool IsCandidate)> rows,
        int threshold = 3)
    {
        ArgumentNullException.ThrowIfNull(rows);
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Non-candidate rows neither count toward a family nor get flagged, and null arguments
        // equal empty ones. With the default threshold, three matching candidates are all flagged,
        // while two are not.
        foreach (var family in rows
            .Where(static row => row.IsCandidate)
            .GroupBy(static row => (row.TargetKey, Arguments: row.Arguments ?? string.Empty)))
        {
            var members = family.ToList();
            if (members.Count >= threshold)
            {
                foreach (var member in members)
                {
                    result.Add(member.Id);
                }
            }
        }

        return result;
    }

    /// <summary>Splits a raw argument string into tokens, honoring double quotes.</summary>
    private static List<string> TokenizeArguments(string arguments)
    {
        var tokens = new List<string>();
        if (string.IsNullOrWhiteSpace(arguments))
        {
            return tokens;
        }

        var index = 0;
        while (index < arguments.Length)
        {
            while (index < arguments.Length && char.IsWhiteSpace(arguments[index]))
            {
                index++;
            }

            if (index >= arguments.Length)
            {
                break;
            }

            // Quotes stay inside the token, and an unmatched quote runs to the end of the string.
            // For example, --title="A B" -x gives two tokens: --title="A B" and -x.
            var start = index;
            var inQuote = false;
            while (index < arguments.Length)
            {
                var character = arguments[index];
                if (character == '"')
                {
                    inQuote = !inQuote;
                }
                else if (char.IsWhiteSpace(character) && !inQuote)
                {
                    break;
                }

                index++;
            }

            tokens.Add(arguments[start..index]);
        }

        return tokens;
    }

    private static bool IsBenignToken(string token)
    {
        // Only a token that starts with a quote is unwrapped, as in "--from=desktop".
        var option = token.StartsWith('"') ? token.Trim('"') : token;
        if (!TrySplitOption(option, out var key, out var value))
        {
            return false;
        }

        if (AlwaysBenignArgumentKeys.Contains(key))
        {
            return true;
        }

        return OriginCheckedArgumentKeys.Contains(key) && IsShortcutOriginValue(value);
    }

    private static bool IsBenignSplitFlag(string token)
    {
        var bare = token.StartsWith('"') ? token.Trim('"') : token;
        var key = NormalizeOptionKey(bare);
        return key.Length > 0 && SplitOriginArgumentKeys.Contains(key);
    }

    private static bool TrySplitOption(string token, out string key, out string value)
    {
        key = string.Empty;
        value = string.Empty;
        if (string.IsNullOrEmpty(token) || (token[0] != '-' && token[0] != '/'))
        {
            return false;
        }

        // The token splits at the first '=' or ':', so "/from:desktop" gives key "from" and value
        // "desktop". Having no separator, or one directly after the lead character, means the
        // token is not an option.
        var separator = token.IndexOfAny(['=', ':']);
        if (separator <= 1)
        {
            return false;
        }

        key = NormalizeOptionKey(token[..separator]);
        value = token[(separator + 1)..];
        return key.Length > 0;
    }

    private static string NormalizeOptionKey(string rawFlag)
    {
        if (string.IsNullOrEmpty(rawFlag) || (rawFlag[0] != '-' && rawFlag[0] != '/'))
        {
            return string.Empty;
        }

        var bare = rawFlag.TrimStart('-', '/');
        // All leading dashes and slashes are removed, and underscores become hyphens. For example,
        // "--launch_from" becomes "launch-from".
        return bare.Length == 0 ? string.Empty : bare.Replace('_', '-');
    }

    private static bool IsShortcutOriginValue(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var value = raw.Trim().Trim('"');
        if (value.Length == 0)
        {
            return false;
        }

        var collapsed = value.Replace("-", string.Empty, StringComparison.Ordinal)
            .Replace("_", string.Empty, StringComparison.Ordinal);
        return ShortcutOriginValues.Contains(collapsed);
    }

    /// <summary>
    /// Derives a stable alias key for Squirrel-style shortcuts whose executable is an update stub:
    /// an entry such as <c>…\APP-1.0.8\update.exe --processStart child.exe</c> controls
    /// <c>child.exe</c> in the same directory. The alias lets it match a sibling shortcut that launches
    /// the real child directly even though the resolved executable paths differ. Returns <c>null</c>
    /// unless executable naming and Squirrel location/argument structure align.
    /// </summary>
    private static string? TryGetSquirrelAliasKey(LauncherIdentityInput input, string strippedArgs)
    {
        if (string.IsNullOrWhiteSpace(input.ExecutablePath))
        {
            return null;
        }

        // Normalize upper-cases the path, which is why the file name and the "APP-" prefix below
        // are compared ordinally in upper case.
        var exePath = Normalize(input.ExecutablePath!);
        var fileName = Path.GetFileName(exePath);
        var directory = Path.GetDirectoryName(exePath);
        if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(directory))
        {
            return null;
        }

        if (string.Equals(fileName, "UPDATE.EXE", StringComparison.Ordinal))
        {
            var tokens = TokenizeArguments(strippedArgs);
            string? processStart = null;
            for (var index = 0; index < tokens.Count; index++)
            {
                var token = tokens[index].Trim('"');
                if (string.Equals(token, "--processStart", StringComparison.OrdinalIgnoreCase))
                {
                    // A repeated --processStart or a missing value rejects the alias.
                    if (processStart is not null || index + 1 >= tokens.Count)
                    {
                        return null;
                    }

                    processStart = tokens[++index].Trim('"');
                    continue;
                }

                if (token.StartsWith("--processStart=", StringComparison.OrdinalIgnoreCase))
                {
                    if (processStart is not null)
                    {
                        return null;
                    }

                    processStart = token["--processStart=".Length..].Trim('"');
                    continue;
                }

                // Any other remaining semantic token means this is not a bare process-start stub.
                return null;
            }

            // The child must be a bare file name in the stub's own directory.
            if (string.IsNullOrWhiteSpace(processStart) || processStart!.IndexOfAny(['\\', '/']) >= 0)
            {
                return null;
            }

            if (!processStart.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // Squirrel's processStart token may be a file stem; treat it as the sibling
                // executable basename so it aliases a child shortcut spelled with the .exe.
                processStart += ".exe";
            }

            return "squirrel:" + Path.Combine(directory, processStart).ToUpperInvariant();
        }

        if (strippedArgs.Length == 0)
        {
            // Per-version executables that live in APP-x.y.z folders collapse to the package root
            // only when no semantic arguments remain.
            var grandparentName = Path.GetFileName(directory);
            // The folder name needs a digit right after "APP-", so "APP-DATA" does not qualify.
            if (grandparentName.Length > 4 &&
                grandparentName.StartsWith("APP-", StringComparison.Ordinal) &&
                char.IsAsciiDigit(grandparentName[4]))
            {
                var packageRoot = Path.GetDirectoryName(directory);
                if (!string.IsNullOrEmpty(packageRoot))
                {
                    return "squirrel:" + Path.Combine(packageRoot, fileName).ToUpperInvariant();
                }
            }
        }

        return null;
    }

    private static string Normalize(string path)
    {
        var value = path.Trim();
        // Only fully qualified paths are expanded, so a relative path is never resolved against
        // the current directory. For example, C:\Apps\.\Foo\..\Bar.exe becomes C:\APPS\BAR.EXE.
        if (Path.IsPathFullyQualified(value))
        {
            try
            {
                value = Path.GetFullPath(value);
            }
            catch (Exception ex) when (
                ex is ArgumentException or IOException or NotSupportedException)
            {
                // Keep textual normalization when the filesystem refuses to expand the path.
            }

            value = value.TrimEnd('\\', '/');
        }

        return value.ToUpperInvariant();
    }
}
