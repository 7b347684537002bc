/*
 * Owns a hidden message-only window that registers system-wide hotkeys with Windows and raises
 * HotkeyPressed when one fires. Sync turns settings into the wanted shortcut text for each kind,
 * and SyncSingle registers or unregisters that text, so _registered records only what Windows
 * actually accepted. Probe tests whether a candidate shortcut is free. It checks this app's own
 * bindings first, then briefly frees the kind's current binding and tries a real registration.
 * Afterwards it restores the earlier bindings from the arguments of the last Sync call. Each kind
 * gets its own hotkey id from a fixed base, and WndProc maps that id back to the kind.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using NorroTia.App.Interop;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Services;

internal sealed class GlobalHotkeyHost : IDisposable
{
    /// <summary>
    /// Base for the per-kind hotkey ids: HotkeyId adds the kind's numeric value and WndProc
    /// subtracts it again.
    /// </summary>
    private const int BaseHotkeyId = 0x5E41;
    /// <summary>
    /// HWND_MESSAGE as the parent makes a message-only window, which receives WM_HOTKEY but is
    /// never shown.
    /// </summary>
    private static readonly nint HwndMessage = new(-3);
    private readonly HwndSource _source;
    /// <summary>
    /// Formatted text of each binding Windows accepted; a kind is present only after RegisterHotKey
    /// succeeds, so disabled or rejected kinds are absent.
    /// </summary>
    private readonly Dictionary<GlobalHotkeyKind, string> _registered = new();
    /// <summary>
    /// Arguments of the latest Sync, kept so Probe can re-run Sync and put every binding back after
    /// its trial registration.
    /// </summary>
    private GlobalHotkeysState? _lastState;
    private bool _lastLauncherEnabled;
    private bool _lastCleanDesktopEnabled;
    private bool _lastSuspendAll;
    private bool _disposed;

    internal GlobalHotkeyHost()
    {
        var parameters = new HwndSourceParameters("NorroTiaGlobalHotkeys")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
            Width = 0,
            Height = 0
        };
        _source = new HwndSource(parameters);
        // Hotkey messages are delivered to this window's procedure, so this hook is what turns
        // them into HotkeyPressed.
        _source.AddHook(WndProc);
    }

    internal event Action<GlobalHotkeyKind>? HotkeyPressed;

    /// <summary>
    /// Returns zero after Dispose so callers never get the handle of a destroyed window.
    /// </summary>
    internal nint Handle => _disposed ? nint.Zero : _source.Handle;

    internal bool IsRegistered(GlobalHotkeyKind kind) => _registered.ContainsKey(kind);

    internal string? RegisteredText(GlobalHotkeyKind kind) =>
        _registered.TryGetValue(kind, out var text) ? text : null;

    internal void Sync(
        GlobalHotkeysState state,
        bool launcherEnabled,
        bool cleanDesktopEnabled,
        bool suspendAll = false)
    {
        // Without a window handle RegisterHotKey has nothing to bind to, so the call does nothing
        // and the stored last arguments stay as they were.
        if (_disposed || _source.Handle == nint.Zero)
        {
            return;
        }

        _lastState = state;
        _lastLauncherEnabled = launcherEnabled;
        _lastCleanDesktopEnabled = cleanDesktopEnabled;
        _lastSuspendAll = suspendAll;

        foreach (GlobalHotkeyKind kind in GlobalHotkeyRules.AllKinds)
        {
            bool kindEnabled = !suspendAll
                && kind switch
                {
                    GlobalHotkeyKind.CleanDesktop => cleanDesktopEnabled,
                    GlobalHotkeyKind.TodoQuickAdd
                        or GlobalHotkeyKind.TodoShowToday => launcherEnabled,
                    GlobalHotkeyKind.TopBarFocus => true,
                    _ => true
                };
            string text = kindEnabled ? GlobalHotkeyRules.Get(state, kind) : string.Empty;
            SyncSingle(kind, text);
        }
    }

    internal GlobalHotkeyProbeResult Probe(GlobalHotkeyKind kind, string candidateText)
    {
        // Disposal, a missing handle and text that does not parse all report OwnedByOtherProgram.
        if (_disposed || _source.Handle == nint.Zero)
        {
            return GlobalHotkeyProbeResult.OwnedByOtherProgram;
        }

        var binding = TopBarSearchRules.ParseHotkey(candidateText);
        if (binding is null)
        {
            return GlobalHotkeyProbeResult.OwnedByOtherProgram;
        }

        // Clashes with this app's own bindings are reported before Windows is asked: first against
        // what is registered now, then against the settings from the last Sync, which can include
        // shortcuts not currently registered.
        if (GlobalHotkeyRules.FindRegisteredConflict(_registered, kind, candidateText) is { } registeredConflict)
        {
            return GlobalHotkeyProbeResult.OwnedByNorroTia(registeredConflict);
        }

        if (_lastState is not null
            && GlobalHotkeyRules.FindInternalConflict(_lastState, kind, candidateText) is { } internalConflict)
        {
            return GlobalHotkeyProbeResult.OwnedByNorroTia(internalConflict);
        }

        int id = HotkeyId(kind);
        // The kind's own binding is freed first, so probing the shortcut it already holds is not
        // reported as taken by itself.
        bool hadOld = _registered.TryGetValue(kind, out var old);
        if (hadOld)
        {
            UnregisterSingle(kind);
        }

        // A real trial registration is the test; success means no other program holds the
        // combination, and the binding is released at once.
        bool ok = TopBarNativeMethods.RegisterHotKey(
            _source.Handle,
            id,
            binding.Modifiers | TopBarNativeMethods.MOD_NOREPEAT,
            binding.VirtualKey);
        if (ok)
        {
            TopBarNativeMethods.UnregisterHotKey(_source.Handle, id);
        }

        // Replaying Sync re-registers the freed binding, because its _registered entry was
        // removed, together with all the others; with no Sync yet, only the old text for this kind
        // is restored.
        if (_lastState is not null)
        {
            Sync(_lastState, _lastLauncherEnabled, _lastCleanDesktopEnabled, _lastSuspendAll);
        }
        else if (!_lastSuspendAll && hadOld && !string.IsNullOrEmpty(old))
        {
            // No Sync pass yet — restore the old registration here.
            SyncSingle(kind, old);
        }

        return ok
            ? GlobalHotkeyProbeResult.Available
            : GlobalHotkeyProbeResult.OwnedByOtherProgram;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Copied to an array because UnregisterSingle removes entries from the dictionary while
        // the loop runs.
        foreach (var key in _registered.Keys.ToArray())
        {
            UnregisterSingle(key);
        }

        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    private void SyncSingle(GlobalHotkeyKind kind, string wanted)
    {
        // Blank text means off: the kind is dropped and nothing new is registered.
        if (string.IsNullOrWhiteSpace(wanted))
        {
            UnregisterSingle(kind);
            return;
        }

        // A case-insensitive match with the stored text skips an unregister/register round when
        // the setting is unchanged.
        if (_registered.TryGetValue(kind, out string? current)
            && string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The old binding is released before parsing, so text that is unparsable or rejected
        // leaves the kind unregistered rather than still on its old shortcut.
        UnregisterSingle(kind);
        var binding = TopBarSearchRules.ParseHotkey(wanted);
        if (binding is null)
        {
            return;
        }

        int id = HotkeyId(kind);
        if (TopBarNativeMethods.RegisterHotKey(
                _source.Handle,
                id,
                binding.Modifiers | TopBarNativeMethods.MOD_NOREPEAT,
                binding.VirtualKey))
        {
            // Stores the formatted form of the parsed binding; IsRegistered, RegisteredText and
            // the conflict checks read this text.
            _registered[kind] = TopBarSearchRules.FormatHotkey(binding);
        }
    }

    private void UnregisterSingle(GlobalHotkeyKind kind)
    {
        // Native unregistering happens only for kinds this host has registered; any other kind is
        // a no-op.
        if (!_registered.Remove(kind))
        {
            return;
        }

        if (_source.Handle != nint.Zero)
        {
            TopBarNativeMethods.UnregisterHotKey(_source.Handle, HotkeyId(kind));
        }
    }

    private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == TopBarNativeMethods.WM_HOTKEY)
        {
            // wParam carries the id given to RegisterHotKey; e.g. a kind with value 2 registers
            // BaseHotkeyId + 2 and gives offset 2 here. Ids outside the kind range leave handled
            // false.
            int offset = unchecked((int)(long)wParam) - BaseHotkeyId;
            if (offset >= 0 && offset < GlobalHotkeyRules.AllKinds.Count)
            {
                handled = true;
                HotkeyPressed?.Invoke((GlobalHotkeyKind)offset);
            }
        }

        return nint.Zero;
    }

    private static int HotkeyId(GlobalHotkeyKind kind) => BaseHotkeyId + (int)kind;
}
