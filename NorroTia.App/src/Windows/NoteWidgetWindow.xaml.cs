/*
 * A note card that edits a title and a free body text held in a NoteWidgetState. Each edit is
 * written into that state at once and announced through the base window's notifications, so the
 * owner can save it. The constructor fills the editors from the state before it applies appearance
 * and placement, and a flag stops the loading of the body from counting as a user edit.
 */
using System.Windows.Controls;
using System.Windows.Media;
using NorroTia.Core.Models;
using NorroTia.Core.Services;

namespace NorroTia.App.Windows;

/// <summary>便签卡片：一段自由文本，保存在 <see cref="NoteWidgetState"/>。</summary>
public partial class NoteWidgetWindow : WidgetWindowBase
{
    private bool _loadingText;

    public NoteWidgetWindow(NoteWidgetState state)
    {
        State = state;
        InitializeComponent();
        TitleEditor.Text = state.Title;
        // While this flag is set, BodyEditor_TextChanged returns early, so loading the saved text
        // below raises no state-changed notice.
        _loadingText = true;
        BodyEditor.Text = state.Text;
        _loadingText = false;
        ApplyAppearance(state.Appearance);
        ApplyBodyTypography();
        ApplyPlacement(state.Placement, state.IsLocked);
    }

    public NoteWidgetState State { get; }

    protected override TextBox TitleEditorBox => TitleEditor;

    public override bool ApplyWidgetTitle(string title, IEnumerable<string>? otherSameKindTitles = null)
    {
        // An explicit list of other note titles takes priority; without one, the base class's
        // SameKindOtherTitles callback supplies it, and a null callback passes null on.
        var normalized = WidgetTitleRules.CommitUniqueTitle(
            title,
            EditableWidgetTitleKind.Note,
            otherSameKindTitles ?? SameKindOtherTitles?.Invoke());
        // The comparison is ordinal, so a change in letter case alone counts as a change. The
        // editor is given the normalized title even when nothing changed, but notifications go out
        // only when the title really changed.
        var changed = !string.Equals(State.Title, normalized, StringComparison.Ordinal);
        State.Title = normalized;
        TitleEditor.Text = normalized;
        if (changed)
        {
            NotifyStateChanged();
            NotifyTitleChanged();
        }
        return changed;
    }

    /// <summary>把正文与位置写回 <see cref="State"/>。</summary>
    public void CaptureState()
    {
        CopyPlacementTo(State.Placement);
        State.Text = BodyEditor.Text;
    }

    protected override void CommitTitleEdit() => ApplyWidgetTitle(TitleEditor.Text);

    protected override void OnLockChanged(bool locked) => State.IsLocked = locked;

    private void ApplyBodyTypography()
    {
        // A body colour left unset follows the card's text colour.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            WidgetAppearanceRules.CoerceTextColor(State.BodyTypography.Color ?? State.Appearance.TextColor)));
        // The frozen brush is shared by Foreground and CaretBrush, so the caret has the same
        // colour as the text.
        brush.Freeze();
        BodyEditor.Foreground = brush;
        BodyEditor.CaretBrush = brush;
    }

    private void BodyEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skips the assignment that the constructor makes; any later edit is stored and reported.
        if (_loadingText)
            return;
        State.Text = BodyEditor.Text;
        NotifyStateChanged();
    }
}
