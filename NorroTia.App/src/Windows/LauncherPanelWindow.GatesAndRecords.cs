/*
 * Holds shared static state and small record types for the launcher panel window: the ordered
 * category list, two semaphores capping concurrent holders at two and four, and records for source
 * options, category chips and breadcrumb segments, plus the backing fields of a row that raises
 * property-change notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using NorroTia.Core.Models;

namespace NorroTia.App.Windows;

public partial class LauncherPanelWindow : Window
{
    private static readonly LauncherAppCategory[] Purposes = LauncherAppCategoryRules.OrderedCategories;
    /// <summary>
    /// Initial and maximum counts are both 2, so a third waiter blocks until a holder releases.
    /// </summary>
    private static readonly SemaphoreSlim PathCheckGate = new(2, 2);
    private static readonly SemaphoreSlim IconGate = new(4, 4);

    private sealed record SourceOption(string Key, string Name)
    {
        /// <summary>
        /// Returns Name, so a control that shows the record without a template displays the name
        /// instead of the record's generated text.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record CategoryChip(
        string Key,
        string Name,
        bool IsSelected,
        LauncherAppCategory? Purpose = null,
        string Glyph = "\uE71D",
        string CountText = "",
        LauncherFileCategory? FileKind = null,
        string? PlaceId = null)
    {
        public string SelectionStatus => IsSelected ? "已选择" : "";
    }

    private sealed record BreadcrumbSegment(int Depth, string Title, bool IsCurrent);

    private sealed partial class PanelRow : INotifyPropertyChanged
    {
        private ImageSource? _icon;
        private bool _isFavorite;
        private bool _canToggleFavorite;
        private bool _canManageGroups;
    }
}
