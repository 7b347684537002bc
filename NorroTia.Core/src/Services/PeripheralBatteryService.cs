/*
 * Keeps a cached snapshot of peripheral battery levels read as JSON from an injected source, and
 * lets only one read run at a time. RefreshAsync can join the running read, or return the cached
 * snapshot while the next attempt is not yet due. Otherwise it starts ReadAndPublishAsync, which
 * parses the JSON with Parse and publishes the result under _gate. After a success the next read
 * is due a minute later. After a failure the old device list is kept, the snapshot is marked stale
 * or unavailable, and retries back off. IsAutomaticRefreshDue tells a poller whether a refresh
 * would now start a read.
 */
using System.Text;
using System.Text.Json;
using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

public sealed class PeripheralBatteryService
{
    public static readonly TimeSpan SuccessRefreshInterval = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan BaseRetryDelay = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(60);

    private readonly Func<CancellationToken, Task<string>> _read;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Capped at 5 and used as the backoff exponent.
    /// </summary>
    private int _consecutiveFailures;

    private PeripheralBatterySnapshot _snapshot = PeripheralBatterySnapshot.Empty;
    /// <summary>
    /// MinValue makes the first refresh due at once.
    /// </summary>
    private DateTimeOffset _nextAttemptAt = DateTimeOffset.MinValue;
    private Task<PeripheralBatterySnapshot>? _refresh;

    public PeripheralBatteryService(
        Func<CancellationToken, Task<string>> read,
        TimeProvider? time = null)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _time = time ?? TimeProvider.System;
    }

    public PeripheralBatterySnapshot GetSnapshot()
    {
        lock (_gate)
        {
            return _snapshot;
        }
    }

    public bool IsAutomaticRefreshDue()
    {
        lock (_gate)
        {
            return (_refresh is null || _refresh.IsCompleted)
                && _time.GetUtcNow() >= _nextAttemptAt;
        }
    }

    public Task<PeripheralBatterySnapshot> RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (_gate)
        {
            if (_refresh is { IsCompleted: false })
                return _refresh.WaitAsync(cancellationToken);
            // force skips the schedule but still joins a running read through the check above.
            if (!force && _time.GetUtcNow() < _nextAttemptAt)
                return Task.FromResult(_snapshot);

            // Continuations run asynchronously, so awaiters do not run inline while the failure
            // path still holds _gate.
            var completion = new TaskCompletionSource<PeripheralBatterySnapshot>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _refresh = completion.Task;
            // The result or the failure reaches callers through completion, not through this
            // discarded task.
            _ = ReadAndPublishAsync(completion, cancellationToken);
            return completion.Task;
        }
    }

    private async Task ReadAndPublishAsync(
        TaskCompletionSource<PeripheralBatterySnapshot> completion,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var json = await _read(cancellationToken).ConfigureAwait(false);
            // The token belongs to the caller that started the read. If it fires, every caller
            // joined through WaitAsync sees the read cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(json)) throw new JsonException("No BatteryHub output.");

            var now = _time.GetUtcNow();
            var parsed = Parse(json, now);
            lock (_gate)
            {
                // Checking again under the lock stops a cancelled read from replacing the
                // snapshot.
                cancellationToken.ThrowIfCancellationRequested();
                _snapshot = parsed;
                _consecutiveFailures = 0;
                _nextAttemptAt = now + SuccessRefreshInterval;
            }

            completion.TrySetResult(parsed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation leaves the failure count and the schedule unchanged.
            completion.TrySetCanceled(cancellationToken);
        }
        catch (Exception ex)
        {
            lock (_gate)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    completion.TrySetCanceled(cancellationToken);
                    return;
                }

                // With a 15-second base, failures 1, 2 and 3 wait 15, 30 and 60 seconds. Later
                // failures would shift to 120 and 240 seconds but are capped at 60.
                _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 5);
                var delayTicks = Math.Min(BaseRetryDelay.Ticks << (_consecutiveFailures - 1), MaxRetryDelay.Ticks);
                _nextAttemptAt = _time.GetUtcNow() + TimeSpan.FromTicks(delayTicks);
                // The device list and UpdatedAt are kept. A snapshot that never succeeded is
                // Unavailable, and an older success becomes Stale.
                _snapshot = _snapshot with
                {
                    Status = _snapshot.UpdatedAt is null
                        ? PeripheralBatteryStatus.Unavailable
                        : PeripheralBatteryStatus.Stale,
                    ErrorMessage = ex is JsonException
                        ? "外设电量来源返回的数据无效。"
                        : "暂时无法读取外设电量。"
                };
                // A failed read completes with the degraded snapshot, not with an exception.
                completion.TrySetResult(_snapshot);
            }
        }
    }

    /// <summary>
    /// Throws JsonException when the root is not an array or an element is not an object. Devices
    /// with an empty key are skipped, and for a repeated key only the first device is kept.
    /// </summary>
    public static PeripheralBatterySnapshot Parse(string json, DateTimeOffset updatedAt)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new JsonException("BatteryHub output must be an array.");

        var devices = new List<PeripheralDevice>();
        var seenKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in document.RootElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new JsonException("BatteryHub device must be an object.");

            var key = GetString(item, "key");
            if (key.Length == 0 || !seenKeys.Add(key)) continue;

            var name = GetString(item, "name");
            devices.Add(new PeripheralDevice(
                key,
                name.Length > 0 ? name : "未命名设备",
                ParseKind(GetString(item, "kind")),
                GetString(item, "via"),
                GetPercent(item),
                GetBool(item, "charging"),
                GetBool(item, "asleep"),
                GetBool(item, "connected")));
        }

        return new PeripheralBatterySnapshot(
            PeripheralBatteryStatus.Fresh,
            devices.AsReadOnly(),
            updatedAt,
            null);
    }

    private static PeripheralDeviceKind ParseKind(string kind) => kind.ToLowerInvariant() switch
    {
        "mouse" => PeripheralDeviceKind.Mouse,
        "headset" => PeripheralDeviceKind.Headset,
        "keyboard" => PeripheralDeviceKind.Keyboard,
        "gamepad" => PeripheralDeviceKind.Gamepad,
        "phone" => PeripheralDeviceKind.Phone,
        _ => PeripheralDeviceKind.Other
    };

    private static string GetString(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? string.Empty
            : string.Empty;
    }

    /// <summary>
    /// Returns -1 for a missing, non-integer or out-of-range value, so 101 and 87.5 both give -1.
    /// </summary>
    private static int GetPercent(JsonElement element)
    {
        if (!element.TryGetProperty("percent", out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out var result) || result < 0 || result > 100)
        {
            return -1;
        }

        return result;
    }

    private static bool GetBool(JsonElement element, string name)
    {
        // Only a JSON true counts; the string "true" gives false.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    }
}
