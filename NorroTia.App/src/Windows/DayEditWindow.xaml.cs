/*
 * Edits one date's entries as numbered lines and, when the window closes, hands the lines to
 * Committed subscribers if the text changed since the last commit. Pressing Enter inserts a line
 * break followed by the next number.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorroTia.App.Windows;

public partial class DayEditWindow : Window
{
    private readonly DateTime _date;
    /// <summary>
    /// Text as of the last commit, so calling CommitPendingChanges again without edits raises no
    /// event.
    /// </summary>
    private string _lastCommittedText;

    public event Action<DateTime, IReadOnlyList<string>> Committed;

    public DayEditWindow(DateTime date, IReadOnlyList<string> initialLines, double fontScale = 1, FontFamily fontFamily = null)
    {
        InitializeComponent();
        _date = date;
        DateTitle.FontSize *= fontScale;
        Editor.FontSize *= fontScale;
        if (fontFamily is not null)
        {
            FontFamily = fontFamily;
            Editor.FontFamily = fontFamily;
        }
        DateTitle.Text = date.ToString("yyyy年M月d日");
        // Each entry is shown with an "n. " prefix, and an empty list starts with "1. ".
        Editor.Text = initialLines.Count == 0
            ? "1. "
            : string.Join(Environment.NewLine, initialLines.Select((line, index) => $"{index + 1}. {line}"));
        _lastCommittedText = Editor.Text;
        Editor.CaretIndex = Editor.Text.Length;
        Loaded += (_, _) => Editor.Focus();
    }

    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the TextBox does not insert its own line break alongside this one.
        e.Handled = true;
        // The number is the line count plus one, counting only lines separated by line breaks, and
        // it does not depend on where the caret is.
        var nextNumber = Editor.Text.Trim().Length == 0 ? 1 : ReadLines().Count + 1;
        var insertion = Environment.NewLine + nextNumber + ". ";
        var index = Editor.CaretIndex;
        Editor.Text = Editor.Text.Insert(index, insertion);
        Editor.CaretIndex = index + insertion.Length;
    }

    /// <summary>
    /// Closing commits through OnClosed.
    /// </summary>
    private void Commit_Click(object sender, RoutedEventArgs e) => Close();

    public void CommitPendingChanges()
    {
        if (Editor.Text == _lastCommittedText) return;
        _lastCommittedText = Editor.Text;
        Committed?.Invoke(_date, ReadLines());
    }

    protected override void OnClosed(EventArgs e)
    {
        CommitPendingChanges();
        base.OnClosed(e);
    }

    /// <summary>
    /// Splits on line feeds after turning CRLF into LF; the lines keep their "n. " prefixes, and
    /// empty lines are kept.
    /// </summary>
    private IReadOnlyList<string> ReadLines() => Editor.Text.Replace("\r\n", "\n").Split('\n');
}
