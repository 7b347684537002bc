/*
 * Exercises LocalStateStore against a fresh temp folder per test instance, deleted again in
 * Dispose. The tests cover a save and load round trip that keeps JSON members the model does not
 * know. They also cover defaults when the file is absent or unparsable. The last case is the
 * single backup made when a save replaces an existing file, which DescribeBackup summarises or
 * answers with null.
 */
using System.Text.Json.Nodes;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.Core.Tests;

public sealed class LocalStateStoreTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "norrotia-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SaveThenLoad_RoundTripsStateAndKeepsUnknownMembers()
    {
        var store = new LocalStateStore(_folder);
        var state = new AppState { CleanDesktopEnabled = true };
        state.DockApps.Add(new DockPinnedApp { DisplayName = "Editor", ExecutablePath = "editor.exe" });
        state.TodoWidgets.Add(new TodoWidgetState());
        store.Save(state);
        // A member written by a newer version of the program.
        var file = JsonNode.Parse(File.ReadAllText(store.StatePath))!;
        file["futureSetting"] = new JsonObject { ["level"] = 3 };
        File.WriteAllText(store.StatePath, file.ToJsonString());

        var loaded = store.Load();
        // Saving the loaded state again is the step that must carry futureSetting through, checked
        // on the file below.
        store.Save(loaded);

        Assert.True(loaded.CleanDesktopEnabled);
        Assert.Equal("editor.exe", Assert.Single(loaded.DockApps).ExecutablePath);
        Assert.Equal(state.TodoWidgets[0].Id, Assert.Single(loaded.TodoWidgets).Id);
        var saved = JsonNode.Parse(File.ReadAllText(store.StatePath))!;
        Assert.Equal(3, (int)saved["futureSetting"]!["level"]!);
    }

    [Fact]
    public void Load_MissingOrBrokenFile_GivesDefaults()
    {
        // The folder does not exist yet, so this load sees no file at all.
        var store = new LocalStateStore(_folder);
        Assert.Empty(store.Load().DockApps);

        Directory.CreateDirectory(_folder);
        // Unparsable JSON must give the same defaults, including the default launcher hotkey.
        File.WriteAllText(store.StatePath, "{ broken");
        var loaded = store.Load();
        Assert.False(loaded.CleanDesktopEnabled);
        Assert.Equal(GlobalHotkeysState.DefaultLauncherHotkey, loaded.Hotkeys.Launcher);
    }

    [Fact]
    public void Save_OverExistingFile_KeepsADescribableBackup()
    {
        var store = new LocalStateStore(_folder);
        var first = new AppState();
        first.DesktopExperience.ActivePreset = DesktopLayoutPreset.CenterClock;
        first.TodoWidgets.Add(new TodoWidgetState());
        first.FileBoxes.Add(new FileBoxState());
        first.DockApps.Add(new DockPinnedApp());
        store.Save(first);
        // The second save overwrites the first file, so the first state becomes the one backup.
        store.Save(new AppState());

        var backup = Assert.Single(store.ListBackups());
        // The expected summary comes from the first state, with its preset and counts, not from
        // the empty second state now in the main file.
        Assert.Equal(new BackupSummary("CenterClock", 2, 1), LocalStateStore.DescribeBackup(backup));
        Assert.Empty(store.Load().TodoWidgets);

        // A JSON array is valid JSON but not a state object, so the summary is null, just as for a
        // missing file.
        File.WriteAllText(backup, "[1, 2]");
        Assert.Null(LocalStateStore.DescribeBackup(backup));
        Assert.Null(LocalStateStore.DescribeBackup(Path.Combine(_folder, "missing.json")));
    }
}
