/*
 * Wraps one launcher entry as a bindable list row and adds two small enums for the panel's
 * file-browse mode and filter. The constructor fixes the row's keys and its app and file
 * categories once. Most display text (name, glyph, kind label, secondary line) is computed on each
 * read from the entry. Only the favorite state, the favorite-toggle permission and the icon raise
 * change notifications. Callers push new preferences through RefreshFavorite so that IsFavorite
 * follows the current favorite mode.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.App.Services;
using NorroTia.App.TopBar;
using NorroTia.Core.Models;
using NorroTia.Core.TopBar;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using Clipboard = System.Windows.Clipboard;
using Key = System.Windows.Input.Key;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow : Window
{
    private sealed partial class PanelRow : INotifyPropertyChanged
    {
        public PanelRow(
            LauncherPanelEntry entry,
            bool isFavorite,
            bool isDockPinned,
            IReadOnlyList<string> sources,
            string startMenuFolder,
            IReadOnlyList<string>? keys = null,
            bool canToggleFavorite = false,
            bool canManageGroups = false)
        {
            Entry = entry;
            _isFavorite = isFavorite;
            IsDockPinned = isDockPinned;
            _canToggleFavorite = canToggleFavorite;
            _canManageGroups = canManageGroups;
            Sources = sources;
            StartMenuFolder = startMenuFolder;
            // Rows always carry at least one key: an empty or null list falls back to the entry's
            // own key, so favorite lookups never get an empty set.
            Keys = keys is { Count: > 0 } ? keys : [entry.Key];
            // Only apps get a rule-based category, built from name, path, pinned arguments and
            // start-menu folder; every other kind is filed as System.
            AutomaticCategory = entry.Candidate.Kind == TopBarSearchItemKind.App
                ? LauncherAppCategoryRules.Classify(entry.Candidate.DisplayName, entry.Candidate.Path, entry.Pinned?.Arguments, startMenuFolder)
                : LauncherAppCategory.System;
            // Starts equal to the automatic category but is settable, so callers can override it;
            // KindLabel reads this value, not AutomaticCategory.
            EffectiveCategory = AutomaticCategory;
            // Apps get the Other file category; only non-app entries are classified by path, with
            // folders flagged to the rules.
            FileCategory = entry.Candidate.Kind is TopBarSearchItemKind.App
                ? LauncherFileCategory.Other
                : LauncherFileCategoryRules.Classify(entry.Candidate.Path, entry.Candidate.Kind == TopBarSearchItemKind.Folder);
        }

        public LauncherPanelEntry Entry { get; }
        public bool IsDockPinned { get; }
        public bool IsFavorite
        {
            get => _isFavorite;
            // Raises notifications for the glyph and tooltip too, because both are derived from
            // IsFavorite and would otherwise show stale values.
            private set
            {
                if (_isFavorite == value) return;
                _isFavorite = value;
                OnPropertyChanged(nameof(IsFavorite));
                OnPropertyChanged(nameof(FavoriteGlyph));
                OnPropertyChanged(nameof(FavoriteToolTip));
            }
        }
        public bool CanToggleFavorite
        {
            get => _canToggleFavorite;
            private set
            {
                if (_canToggleFavorite == value) return;
                _canToggleFavorite = value;
                OnPropertyChanged(nameof(CanToggleFavorite));
            }
        }
        public bool CanManageGroups => _canManageGroups;
        /// <summary>
        /// True whenever LocalPath yields a non-null value for the entry; it is recomputed on each
        /// read.
        /// </summary>
        public bool HasLocalPath => LocalPath(Entry) is not null;
        public string FavoriteGlyph => IsFavorite ? "\uE735" : "\uE734";
        public string FavoriteToolTip => IsFavorite ? "移出常用" : "加入常用";
        public bool IsSection => false;
        public IReadOnlyList<string> Sources { get; }
        public string StartMenuFolder { get; }
        public IReadOnlyList<string> Keys { get; }
        public LauncherAppCategory AutomaticCategory { get; }
        public LauncherAppCategory EffectiveCategory { get; set; }
        public LauncherFileCategory FileCategory { get; }
        public string Name => Entry.Candidate.DisplayName;
        public string Glyph => Entry.Candidate.Kind is TopBarSearchItemKind.App ? "\uE71D" : LauncherFileCategoryRules.Glyph(FileCategory);
        public string Location => $"{Name}\n{string.Join("、", Sources)} · {TopBarSearchRules.FormatLocation(Entry.Candidate.Path, 76)}";

        /// <summary>
        /// Toggling is allowed only in Independent mode and only when groups can be managed. In
        /// DockLinked mode the favorite mirrors the dock pin, and any other mode clears it.
        /// </summary>
        public void RefreshFavorite(LauncherPreferencesState preferences, bool canManageGroups)
        {
            _canManageGroups = canManageGroups;
            CanToggleFavorite = preferences.FavoriteMode == LauncherFavoriteMode.Independent && canManageGroups;
            IsFavorite = preferences.FavoriteMode switch
            {
                LauncherFavoriteMode.DockLinked => IsDockPinned,
                LauncherFavoriteMode.Independent => preferences.IsIndependentFavorite(Keys),
                _ => false
            };
        }
        /// <summary>
        /// Joins sources, optional access time and optional non-empty size text with " · ", then
        /// appends the location.
        /// </summary>
        public string SecondaryText
        {
            get
            {
                var parts = new List<string> { string.Join("、", Sources) };
                if (Entry.LastAccessedLocal is { } accessed)
                    parts.Add(LauncherFileCategoryRules.FormatRecentTime(accessed, DateTime.Today));
                if (Entry.FileSizeBytes is { } size)
                {
                    var sizeText = LauncherFileCategoryRules.FormatFileSize(size);
                    if (sizeText.Length > 0) parts.Add(sizeText);
                }
                // The location gets a smaller length argument when more fields precede it. For
                // example, sources plus time plus size gives a count of 3, so 42 is passed;
                // sources alone gives 1, so 52 is passed.
                parts.Add(TopBarSearchRules.FormatLocation(Entry.Candidate.Path, parts.Count > 2 ? 42 : 52));
                return string.Join(" · ", parts);
            }
        }

        public string KindLabel
        {
            get => Entry.Candidate.Kind switch
            {
                TopBarSearchItemKind.App => LauncherAppCategoryRules.DisplayName(EffectiveCategory),
                TopBarSearchItemKind.Folder when CanDrillDown(Entry) => "展开目录 ›",
                _ => LauncherFileCategoryRules.DisplayName(FileCategory)
            };
        }

        public ImageSource? Icon
        {
            get => _icon;
            // Raises a notification on every assignment, even when the same image is set again.
            set { _icon = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private enum FileBrowseMode
    {
        Overview = 0,
        Recent = 1,
        FileType = 2,
        Place = 3,
    }

    private enum PanelFilter
    {
        All = 0,
        Apps = 1,
        Files = 2,
        Groups = 3,
    }
}
