using Microsoft.Win32;

namespace NorroTia.App.Services;

/// <summary>
/// Reads and updates NorroTia's own per-user logon command and its separate
/// StartupApproved disable flag. No scheduled task, service, or machine-wide key.
/// </summary>
internal sealed class StartupRegistration(string executablePath, bool canModify)
{
    internal const string ValueName = "NorroTia";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string StartupApprovedRunKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// Quoted so a path with spaces parses as one executable; matched case-insensitively in
    /// IsEnabled.
    /// </summary>
    private readonly string _command = "\"" + executablePath + "\"";
    internal bool CanModify { get; } = canModify;

    internal bool IsEnabled()
    {
        using var runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        var command = runKey?.GetValue(ValueName) as string;
        if (command is null || !string.Equals(command, _command, StringComparison.OrdinalIgnoreCase)) return false;

        using var approvalKey = Registry.CurrentUser.OpenSubKey(StartupApprovedRunKeyPath);
        // A missing or empty approval value counts as enabled.
        if (approvalKey?.GetValue(ValueName) is not byte[] approval || approval.Length == 0) return true;

        // The first byte is 02/06 when enabled and 03/07 when disabled.
        return (approval[0] & 0x01) == 0;
    }

    internal void SetEnabled(bool enabled)
    {
        // Without permission this silently does nothing.
        if (!CanModify) return;

        using (var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath)!)
        {
            if (enabled)
            {
                runKey.SetValue(ValueName, _command, RegistryValueKind.String);
                // Clearing the approval flag stops an earlier disable there from overriding the
                // new Run value; a missing key leaves nothing to clear.
                using var approvalKey = Registry.CurrentUser.OpenSubKey(StartupApprovedRunKeyPath, writable: true);
                approvalKey?.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            else
            {
                // Disabling removes the Run value itself rather than marking
                // it disabled in StartupApproved.
                runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
    }
}
