/*
 * Keeps system-wide hotkeys registered against a hidden message-only window and raises
 * HotkeyPressed when one fires. Sync works out the wanted text for each kind from the settings
 * state, the feature flags and suspension, then lines up the OS registrations with it. Sync stores
 * its inputs, so the retry timer can redo registrations that failed and Probe can put the bindings
 * back after a trial. _registered is the single record of what the OS currently holds for this
 * window.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Threading;
using NorroTia.App.Interop;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;

namespace NorroTia.App.Services;

internal sealed class GlobalHotkeyHost : IDisposable
{
    /// <summary>
    /// Each kind gets the id base plus its enum value, and WndProc subtracts this base to get the
    /// kind back.
    /// </summary>
    private const int BaseHotkeyId = 0x5E41;
    private const int MaxRecoveryRetryCount = 3;
    /// <summary>
    /// Added to every RegisterHotKey modifier set; in Win32 this is MOD_NOREPEAT, so holding the
    /// keys does not send repeated WM_HOTKEY messages.
    /// </summary>
    private const uint ModifierNoRepeat = 0x4000;
    private const int WmHotKey = 0x0312;
    private static readonly TimeSpan RecoveryRetryInterval = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// In Win32, parent handle -3 is HWND_MESSAGE, which makes the source a message-only window
    /// that can receive WM_HOTKEY but is never shown.
    /// </summary>
    private static readonly nint HwndMessage = new IntPtr(-3);

    private readonly HwndSource _source;
    private readonly DispatcherTimer _retryTimer;
    /// <summary>
    /// Maps each kind that is actually registered with the OS to its text from FormatHotkey;
    /// entries are added only after RegisterHotKey succeeds and are removed by UnregisterSingle.
    /// </summary>
    private readonly Dictionary<GlobalHotkeyKind, string> _registered = new();
    /// <summary>
    /// The inputs of the last Sync call, replayed by OnRetryTimerTick and by Probe.
    /// </summary>
    private GlobalHotkeysState? _lastState;
    private bool _lastLauncherEnabled;
    private bool _lastCleanDesktopEnabled;
    private bool _lastSuspendAll;
    /// <summary>
    /// Remaining ticks before the retry timer gives up; Sync resets it to MaxRecoveryRetryCount
    /// each time a registration fails.
    /// </summary>
    private int _remainingRecoveryRetries;
    private bool _disposed;

    internal GlobalHotkeyHost()
    {
        var parameters = new HwndSourceParameters("NorroTiaGlobalHotkeys")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        };
        _source = new HwndSource(parameters);
        // The hook routes WM_HOTKEY messages for this window to WndProc.
        _source.AddHook(WndProc);
        // The timer ticks on this thread's dispatcher, so retries run on the same thread as Sync
        // and WndProc.
        _retryTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = RecoveryRetryInterval,
        };
        _retryTimer.Tick += OnRetryTimerTick;
    }

    internal event Action<GlobalHotkeyKind>? HotkeyPressed;

    /// <summary>
    /// Returns zero after Dispose, even though the source object still exists.
    /// </summary>
    internal IntPtr Handle => _disposed ? IntPtr.Zero : _source.Handle;

    internal bool IsRegistered(GlobalHotkeyKind kind) => _registered.ContainsKey(kind);

    internal string? RegisteredText(GlobalHotkeyKind kind) =>
        _registered.TryGetValue(kind, out var text) ? text : null;

    /// <summary>
    /// Reconciles every kind with its wanted binding. The wanted text is empty when suspendAll is
    /// set and the kind is not exempt, or when its feature is off. In both cases SyncSingle
    /// unregisters it. Example: suspendAll true with a non-exempt Launcher gives an empty string,
    /// so Launcher is released.
    /// </summary>
    internal void Sync(
        GlobalHotkeysState state,
        bool launcherEnabled,
        bool cleanDesktopEnabled,
        bool suspendAll = false)
    {
        // Nothing is stored when the window is gone, so the retry timer keeps replaying the
        // earlier inputs.
        if (_disposed || _source.Handle == IntPtr.Zero)
        {
            return;
        }

        _lastState = state;
        _lastLauncherEnabled = launcherEnabled;
        _lastCleanDesktopEnabled = cleanDesktopEnabled;
        _lastSuspendAll = suspendAll;
        var incompleteRecovery = false;
        foreach (var kind in GlobalHotkeyRules.AllKinds)
        {
            var exemptFromSuspension = !suspendAll
                || GlobalHotkeyRules.IsExemptFromSuspension(kind);
            var featureEnabled = exemptFromSuspension
                && kind switch
                {
                    GlobalHotkeyKind.Launcher or GlobalHotkeyKind.LauncherFiles => launcherEnabled,
                    GlobalHotkeyKind.ToggleDesktopIcons => cleanDesktopEnabled,
                    _ => true,
                };
            var wanted = featureEnabled ? GlobalHotkeyRules.Get(state, kind) : string.Empty;
            if (!SyncSingle(kind, wanted))
            {
                incompleteRecovery = true;
            }
        }

        // Any failed registration starts the retry timer with a fresh budget of three ticks. A
        // fully successful pass cancels any pending retries.
        if (incompleteRecovery)
        {
            _remainingRecoveryRetries = MaxRecoveryRetryCount;
            if (!_retryTimer.IsEnabled)
            {
                _retryTimer.Start();
            }
        }
        else
        {
            _remainingRecoveryRetries = 0;
            _retryTimer.Stop();
        }
    }

    /// <summary>
    /// Checks are ordered: unparseable text, a clash with another live registration, a clash inside
    /// the last settings state, and then a real trial registration with the OS. Unparseable text
    /// and a disposed host also report OwnedByOtherProgram.
    /// </summary>
    internal GlobalHotkeyProbeResult Probe(GlobalHotkeyKind kind, string candidateText)
    {
        if (_disposed || _source.Handle == IntPtr.Zero)
        {
            return GlobalHotkeyProbeResult.OwnedByOtherProgram;
        }

        var candidate = TopBarSearchRules.ParseHotkey(candidateText);
        if (candidate is null)
        {
            return GlobalHotkeyProbeResult.OwnedByOtherProgram;
        }

        var registeredConflict = GlobalHotkeyRules.FindRegisteredConflict(_registered, kind, candidateText);
        if (registeredConflict is not null)
        {
            return GlobalHotkeyProbeResult.OwnedByNorroTia(registeredConflict.Value);
        }

        if (_lastState is not null)
        {
            var internalConflict = GlobalHotkeyRules.FindInternalConflict(_lastState, kind, candidateText);
            if (internalConflict is not null)
            {
                return GlobalHotkeyProbeResult.OwnedByNorroTia(internalConflict.Value);
            }
        }

        var id = HotkeyId(kind);
        var hadExisting = _registered.TryGetValue(kind, out var existingText);
        // The kind's own current binding is released first, so re-probing the combination it
        // already holds does not fail against itself.
        if (hadExisting)
        {
            UnregisterSingle(kind);
        }

        var ok = TopBarNativeMethods.RegisterHotKey(
            _source.Handle,
            id,
            candidate.Modifiers | ModifierNoRepeat,
            candidate.VirtualKey);
        if (ok)
        {
            // A successful trial is released at once; the lasting registration comes only from the
            // restore step below.
            TopBarNativeMethods.UnregisterHotKey(_source.Handle, id);
        }

        // Restores the registrations after the trial. Without stored state, only the previous
        // binding of this kind is put back, and only if suspension does not apply to it.
        if (_lastState is not null)
        {
            Sync(_lastState, _lastLauncherEnabled, _lastCleanDesktopEnabled, _lastSuspendAll);
        }
        else if (hadExisting
                 && (!_lastSuspendAll
                     || GlobalHotkeyRules.IsExemptFromSuspension(kind))
                 && !string.IsNullOrEmpty(existingText))
        {
            SyncSingle(kind, existingText);
        }

        return ok
            ? GlobalHotkeyProbeResult.Available
            : GlobalHotkeyProbeResult.OwnedByOtherProgram;
    }

    /// <summary>
    /// Safe to call more than once. The keys are copied with ToArray because UnregisterSingle
    /// removes entries from the dictionary during the loop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _retryTimer.Stop();
        _retryTimer.Tick -= OnRetryTimerTick;
        foreach (var kind in _registered.Keys.ToArray())
        {
            UnregisterSingle(kind);
        }

        _source.RemoveHook(WndProc);
        _source.Dispose();
    }

    /// <summary>
    /// Retries only kinds that are wanted but not yet registered, and never unregisters anything.
    /// The budget goes down by one per tick. Example: a budget of 3 at 500 ms gives at most three
    /// attempts over about 1.5 seconds, and then the timer stops.
    /// </summary>
    private void OnRetryTimerTick(object? sender, EventArgs e)
    {
        if (_disposed
            || _source.Handle == IntPtr.Zero
            || _lastState is null
            || _remainingRecoveryRetries <= 0)
        {
            _remainingRecoveryRetries = 0;
            _retryTimer.Stop();
            return;
        }

        _remainingRecoveryRetries--;
        var incompleteRecovery = false;
        foreach (var kind in GlobalHotkeyRules.AllKinds)
        {
            var exemptFromSuspension = !_lastSuspendAll
                || GlobalHotkeyRules.IsExemptFromSuspension(kind);
            var featureEnabled = exemptFromSuspension
                && kind switch
                {
                    GlobalHotkeyKind.Launcher or GlobalHotkeyKind.LauncherFiles => _lastLauncherEnabled,
                    GlobalHotkeyKind.ToggleDesktopIcons => _lastCleanDesktopEnabled,
                    _ => true,
                };
            var wanted = featureEnabled
                ? GlobalHotkeyRules.Get(_lastState, kind)
                : string.Empty;
            // An empty binding needs nothing recovered, and a kind already registered has nothing
            // to retry.
            if (string.IsNullOrWhiteSpace(wanted) || _registered.ContainsKey(kind))
            {
                continue;
            }

            if (!SyncSingle(kind, wanted))
            {
                incompleteRecovery = true;
            }
        }

        if (!incompleteRecovery || _remainingRecoveryRetries <= 0)
        {
            _remainingRecoveryRetries = 0;
            _retryTimer.Stop();
        }
    }

    /// <summary>
    /// Returns false only when RegisterHotKey itself fails, and that failure is what starts the
    /// retries. Text that cannot be parsed leaves the kind unregistered but returns true, so it is
    /// never retried. Matching is against the stored formatted text, ignoring case; wanted text
    /// spelled differently from it causes an unregister and a new registration.
    /// </summary>
    private bool SyncSingle(GlobalHotkeyKind kind, string wanted)
    {
        if (string.IsNullOrWhiteSpace(wanted))
        {
            UnregisterSingle(kind);
            return true;
        }

        if (_registered.TryGetValue(kind, out var currentText) && string.Equals(currentText, wanted, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The old binding uses the same id, so it has to be released before the new one is
        // registered.
        UnregisterSingle(kind);
        var binding = TopBarSearchRules.ParseHotkey(wanted);
        if (binding is null)
        {
            return true;
        }

        var ok = TopBarNativeMethods.RegisterHotKey(
            _source.Handle,
            HotkeyId(kind),
            binding.Modifiers | ModifierNoRepeat,
            binding.VirtualKey);
        if (ok)
        {
            _registered[kind] = TopBarSearchRules.FormatHotkey(binding);
            return true;
        }

        return false;
    }

    private void UnregisterSingle(GlobalHotkeyKind kind)
    {
        // The OS is called only for kinds this host recorded as registered, and only while the
        // window is still alive.
        if (_registered.Remove(kind) && _source.Handle != IntPtr.Zero)
        {
            TopBarNativeMethods.UnregisterHotKey(_source.Handle, HotkeyId(kind));
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotKey)
        {
            // For WM_HOTKEY, wParam carries the hotkey id. Ids outside the kind range are left
            // unhandled. In-range ids are marked handled, but the event is raised only for kinds
            // still in _registered.
            var index = (int)wParam - BaseHotkeyId;
            if (index >= 0 && index < GlobalHotkeyRules.AllKinds.Count)
            {
                var kind = (GlobalHotkeyKind)index;
                handled = true;
                if (_registered.ContainsKey(kind))
                {
                    HotkeyPressed?.Invoke(kind);
                }
            }
        }

        return IntPtr.Zero;
    }

    private static int HotkeyId(GlobalHotkeyKind kind) => BaseHotkeyId + (int)kind;
}
