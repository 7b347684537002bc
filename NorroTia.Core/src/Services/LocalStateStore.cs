using System.Text.Json;
using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

/// <summary>What a backup list shows for one saved state file.</summary>
public sealed record BackupSummary(string PresetName, int CardCount, int DockAppCount);

/// <summary>
/// Keeps AppState in one JSON file in the data folder. Before a save replaces the file, the old
/// file is copied into backups/ once per day, and only the newest MaximumBackups copies stay.
/// </summary>
public sealed class LocalStateStore
{
    public const string FileName = "state.json";
    public const int MaximumBackups = 10;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public LocalStateStore(string dataDirectory)
    {
        StatePath = Path.Combine(dataDirectory, FileName);
        BackupDirectory = Path.Combine(dataDirectory, "backups");
    }

    public string StatePath { get; }

    public string BackupDirectory { get; }

    /// <summary>No file yet, or one that cannot be read, gives the defaults.</summary>
    public AppState Load() => TryRead(StatePath) ?? new AppState();

    public void Save(AppState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        if (File.Exists(StatePath))
            BackUp(DateTime.Now);
        // Written beside the file first, so a crash mid-write never leaves half a state file.
        var temporary = StatePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, Options));
        File.Move(temporary, StatePath, overwrite: true);
    }

    /// <summary>Backup files, newest first.</summary>
    public IReadOnlyList<string> ListBackups() => Directory.Exists(BackupDirectory)
        ? Directory.GetFiles(BackupDirectory, "state-*.json").OrderDescending(StringComparer.Ordinal).ToList()
        : [];

    /// <summary>Null when the file is missing or is not a state file.</summary>
    public static BackupSummary? DescribeBackup(string path)
    {
        var state = TryRead(path);
        return state is null
            ? null
            : new BackupSummary(
                state.DesktopExperience.ActivePreset.ToString(),
                state.TodoWidgets.Count + state.NoteWidgets.Count + state.FileBoxes.Count,
                state.DockApps.Count);
    }

    private void BackUp(DateTime now)
    {
        var target = Path.Combine(BackupDirectory, $"state-{now:yyyyMMdd}.json");
        if (File.Exists(target))
            return;
        Directory.CreateDirectory(BackupDirectory);
        File.Copy(StatePath, target);
        foreach (var old in ListBackups().Skip(MaximumBackups))
            File.Delete(old);
    }

    private static AppState? TryRead(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(path), Options) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
