/*
 * Pure helpers for recognising a double-click on the empty desktop from raw mouse messages and
 * window data. EvaluateLeftButtonDown takes the pending click it returned for the previous press
 * and returns the next one. Its timestamps can come from ExpandMessageTimestamp, which widens a
 * 32-bit message time onto the caller's 64-bit clock. The remaining methods decide from a
 * class-name chain or an accessibility role whether a hit lies on blank desktop.
 */
#nullable enable
using System;

namespace NorroTia.Core.Desktop;

public readonly record struct DesktopClickStamp(int X, int Y, long TimestampMs);

/// <summary>
/// NextPendingClick is null after a double-click, so a third press starts a new pair instead of
/// pairing again.
/// </summary>
public readonly record struct DesktopDoubleClickDecision(
    bool IsDoubleClick,
    DesktopClickStamp? NextPendingClick);

public static class DesktopDoubleClickRules
{
    public const int DefaultDoubleClickTimeMs = 500;
    public const int DefaultDoubleClickWidth = 4;
    public const int DefaultDoubleClickHeight = 4;
    /// <summary>
    /// Child id 0 is the object itself; the role values are the standard accessibility codes for
    /// window, client, pane, list and list item.
    /// </summary>
    public const int ChildIdSelf = 0;
    public const int RoleSystemWindow = 0x09;
    public const int RoleSystemClient = 0x0A;
    public const int RoleSystemPane = 0x10;
    public const int RoleSystemList = 0x21;
    public const int RoleSystemListItem = 0x22;

    public static long ExpandMessageTimestamp(uint messageTime, long receivedAtMs)
    {
        // The unchecked uint subtraction gives how far the low 32 bits of receivedAtMs are past
        // messageTime, across a rollover too: 0x1_0000_0010 and 0xFFFF_FFF0 differ by 0x20, which
        // yields 0xFFFF_FFF0.
        return receivedAtMs - unchecked(((uint)receivedAtMs) - messageTime);
    }

    public static DesktopDoubleClickDecision EvaluateLeftButtonDown(
        DesktopClickStamp? previousClick,
        int x,
        int y,
        long timestampMs,
        int maxIntervalMs,
        int doubleClickWidth,
        int doubleClickHeight)
    {
        var current = new DesktopClickStamp(x, y, timestampMs);
        if (previousClick is not { } previous)
        {
            return new DesktopDoubleClickDecision(false, current);
        }

        // A non-positive interval or a negative size never pairs; the press simply becomes the
        // pending click.
        if (maxIntervalMs <= 0 || doubleClickWidth < 0 || doubleClickHeight < 0)
        {
            return new DesktopDoubleClickDecision(false, current);
        }

        // A clock that ran backwards or a gap longer than maxIntervalMs restarts pairing from this
        // press.
        var elapsed = timestampMs - previous.TimestampMs;
        if (elapsed < 0 || elapsed > maxIntervalMs)
        {
            return new DesktopDoubleClickDecision(false, current);
        }

        // Integer halving centres the rectangle on the first click, so widths 4 and 5 both allow
        // ±2 px; the long casts keep the differences from overflowing int.
        var halfWidth = doubleClickWidth / 2;
        var halfHeight = doubleClickHeight / 2;
        var withinRectangle = Math.Abs((long)x - previous.X) <= halfWidth &&
            Math.Abs((long)y - previous.Y) <= halfHeight;
        return withinRectangle
            ? new DesktopDoubleClickDecision(true, null)
            : new DesktopDoubleClickDecision(false, current);
    }

    /// <summary>
    /// Class names run from the hit window up to the root, and the root must be Progman or WorkerW.
    /// </summary>
    public static bool IsDesktopAncestorChain(System.Collections.Generic.IReadOnlyList<string> leafToRootClassNames)
    {
        if (leafToRootClassNames is null || leafToRootClassNames.Count == 0)
        {
            return false;
        }

        if (!IsDesktopHostClass(leafToRootClassNames[^1]))
        {
            return false;
        }

        var leaf = leafToRootClassNames[0];
        if (IsDesktopHostClass(leaf))
        {
            return true;
        }

        if (string.Equals(leaf, "SHELLDLL_DefView", StringComparison.Ordinal))
        {
            return leafToRootClassNames.Count >= 2;
        }

        // The icon list counts only with SHELLDLL_DefView strictly between it and the root:
        // [SysListView32, SHELLDLL_DefView, WorkerW] is true, while [SysListView32, WorkerW] is
        // false.
        if (string.Equals(leaf, "SysListView32", StringComparison.Ordinal))
        {
            for (var index = 1; index < leafToRootClassNames.Count - 1; index++)
            {
                if (string.Equals(leafToRootClassNames[index], "SHELLDLL_DefView", StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static bool IsDesktopHostClass(string? className)
    {
        // The comparison is ordinal, so case must match exactly, and null never matches.
        return string.Equals(className, "Progman", StringComparison.Ordinal) ||
            string.Equals(className, "WorkerW", StringComparison.Ordinal);
    }

    public static bool IsDesktopBlankWithHiddenIconList(string? windowClass, bool? iconListVisible)
    {
        // A null, unknown visibility never counts as blank.
        return iconListVisible == false &&
            (windowClass == "SHELLDLL_DefView" || IsDesktopHostClass(windowClass));
    }

    public static bool IsDesktopBlankAccessibleHit(int? childId, int? role)
    {
        // Only a hit on the object itself qualifies; a null child id or null role is rejected.
        if (childId != ChildIdSelf)
        {
            return false;
        }

        // List item is not among the accepted roles, so a hit on a list item is not blank.
        return role is RoleSystemWindow or RoleSystemClient or RoleSystemPane or RoleSystemList;
    }
}
