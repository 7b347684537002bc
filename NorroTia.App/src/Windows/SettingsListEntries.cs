/*
 * Holds the item types of two lists on the settings window. DockPinnedEntry wraps a pinned dock
 * app and adds a line of detail text. BackupEntry shows a backup file: its label starts as a
 * "reading" placeholder, and when FormatLabel's result is assigned it raises PropertyChanged, so a
 * list bound to Label redraws that row.
 */
using NorroTia.Core.Models;
using NorroTia.Core.Services;
using System.ComponentModel;
using System.IO;
namespace NorroTia.App.Windows;

internal sealed class DockPinnedEntry
{
    public DockPinnedEntry(DockPinnedApp app)
    {
        App = app;
    }

    public DockPinnedApp App { get; }
    public string DisplayName => App.DisplayName;
    /// <summary>
    /// Detail shows the executable path, then the target path, and a fixed text only when an app
    /// has neither.
    /// </summary>
    public string Detail => App.ExecutablePath ?? App.TargetPath ?? "Microsoft Store 或网页应用";
}

internal sealed class BackupEntry : INotifyPropertyChanged
{
    private string _label;

    public BackupEntry(string path)
    {
        Path = path;
        // This is a placeholder made from the file name; the caller replaces it with the result of
        // FormatLabel.
        _label = System.IO.Path.GetFileNameWithoutExtension(path) + "  ·  正在读取…";
    }

    public string Path { get; }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Label
    {
        get => _label;
        internal set
        {
            // An unchanged value raises no event, so the bound list does not redraw for nothing.
            if (_label == value) { return; }
            _label = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
        }
    }

    /// <summary>
    /// Reads the file system and the backup's contents. The settings window runs it through
    /// Task.Run, so the UI thread does not wait on disk.
    /// </summary>
    internal static string FormatLabel(string path)
    {
        string when = File.Exists(path)
            ? File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm")
            : System.IO.Path.GetFileNameWithoutExtension(path);
        // A null summary gives a label saying the backup cannot be read, and the timestamp or file
        // name is kept in front of it.
        BackupSummary summary = LocalStateStore.DescribeBackup(path);
        return summary is null
            ? $"{when}  ·  无法读取此备份"
            : $"{when}  ·  {summary.PresetName}  ·  {summary.CardCount} 张卡片  ·  Dock {summary.DockAppCount} 个应用";
    }
}
