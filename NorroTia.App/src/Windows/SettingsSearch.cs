/*
 * Indexes a settings window from attached properties set in its markup, ranks the index against a
 * typed query, and briefly tints the element a result points to. Build walks each page's logical
 * tree once through Walk. Walk carries the heading path, enclosing Expanders, scope and accordion
 * part down to each child by value, so siblings never see each other's additions. Entry turns a
 * matched node into a SettingsSearchEntry. Find orders entries with Rank, IsShown checks an
 * element against collapsed ancestors, and Flash draws a fading adorner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace NorroTia.App.Windows;

/// <summary>
/// Attached properties such as Keywords and Scope sit next to what they
/// describe, and <see cref="Build"/> walks the finished tree once and
/// remembers every <see cref="SettingsSearchEntry"/>.
/// </summary>
internal static class SettingsSearch
{
    /// <summary>
    /// Words attached here are joined into the keywords of the entry made for this element. On a
    /// page root, they become the page keywords that every entry of that page carries.
    /// </summary>
    public static readonly DependencyProperty KeywordsProperty =
        DependencyProperty.RegisterAttached(
            "Keywords",
            typeof(string),
            typeof(SettingsSearch),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Scope for the enclosing element and everything under it.
    /// </summary>
    public static readonly DependencyProperty ScopeProperty =
        DependencyProperty.RegisterAttached(
            "Scope",
            typeof(string),
            typeof(SettingsSearch),
            new PropertyMetadata(null));

    /// <summary>
    /// Heading that joins the path of everything under the element; on an
    /// Expander it also names the section itself.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.RegisterAttached(
            "Title",
            typeof(string),
            typeof(SettingsSearch),
            new PropertyMetadata(null));

    /// <summary>
    /// Drop an element and its whole subtree from the index. The default is to include.
    /// </summary>
    public static readonly DependencyProperty ExcludeProperty =
        DependencyProperty.RegisterAttached(
            "Exclude",
            typeof(bool),
            typeof(SettingsSearch),
            new PropertyMetadata(false));

    public static string GetKeywords(DependencyObject element)
    {
        return (string)element.GetValue(KeywordsProperty);
    }

    public static void SetKeywords(DependencyObject element, string value)
    {
        element.SetValue(KeywordsProperty, value);
    }

    public static string GetScope(DependencyObject element)
    {
        return (string)element.GetValue(ScopeProperty);
    }

    public static void SetScope(DependencyObject element, string value)
    {
        element.SetValue(ScopeProperty, value);
    }

    public static string GetTitle(DependencyObject element)
    {
        return (string)element.GetValue(TitleProperty);
    }

    public static void SetTitle(DependencyObject element, string value)
    {
        element.SetValue(TitleProperty, value);
    }

    public static bool GetExclude(DependencyObject element)
    {
        return (bool)element.GetValue(ExcludeProperty);
    }

    public static void SetExclude(DependencyObject element, bool value)
    {
        element.SetValue(ExcludeProperty, value);
    }

    /// <summary>
    /// The scope string given with each page becomes the first path segment, not the entry's scope.
    /// The scope stays null until some element declares a Scope. Entries come out page by page in
    /// tree order, and Find uses that order to break ties.
    /// </summary>
    internal static List<SettingsSearchEntry> Build(
        IEnumerable<(FrameworkElement page, string scope)> pages,
        Style sectionHeaderStyle,
        Style choiceCardStyle)
    {
        var entries = new List<SettingsSearchEntry>();

        foreach ((FrameworkElement page, string scope) in pages)
        {
            Walk(
                page,
                page,
                [scope],
                [],
                null,
                GetKeywords(page),
                null,
                entries,
                sectionHeaderStyle,
                choiceCardStyle);
        }

        return entries;
    }

    private static SettingsSearchEntry Entry(
        string name,
        List<string> path,
        DependencyObject source,
        FrameworkElement target,
        FrameworkElement page,
        List<Expander> folds,
        string scope,
        string pageKeywords,
        string accordionPart,
        string description = "",
        bool includeChoices = true,
        FrameworkElement options = null)
    {
        // ToggleButton also covers RadioButton and CheckBox. Only string content counts, so an
        // item whose content is an element adds no name. The search starts below the options
        // element, or below the target when no options element is given.
        var choiceNames = !includeChoices
            ? []
            : Descendants(options ?? target)
                  .Select(child => child switch
                  {
                      ToggleButton { Content: string s } => s,
                      ComboBoxItem { Content: string s } => s,
                      _ => null,
                  })
                  .OfType<string>();

        // The element's own keywords come first, then the choice names. For example, Keywords
        // "dark" with combo items "Light" and "Dark" gives "dark Light Dark".
        var keywords = string.Join(
            ' ',
            new[] { GetKeywords(source) }.Concat(choiceNames));

        return new SettingsSearchEntry(
            name,
            string.Join(" › ", path),
            keywords,
            description,
            target,
            page,
            folds,
            scope,
            pageKeywords,
            accordionPart);
    }

    /// <summary>
    /// Lazy depth-first, pre-order walk of the logical tree that leaves out the root itself. OfType
    /// drops non-DependencyObject children such as plain string content.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root)
                     .OfType<DependencyObject>())
        {
            yield return child;

            foreach (DependencyObject deeper in Descendants(child))
            {
                yield return deeper;
            }
        }
    }

    /// <summary>
    /// Returns null when the element is not directly in a Panel, is the last child, or the next
    /// child is not a FrameworkElement. For example, a header TextBlock followed by a ComboBox in a
    /// StackPanel yields the ComboBox.
    /// </summary>
    private static FrameworkElement NextSibling(FrameworkElement element)
    {
        if (element.Parent is not Panel panel)
        {
            return null;
        }

        int at = panel.Children.IndexOf(element);
        return at >= 0 && at + 1 < panel.Children.Count
            ? panel.Children[at + 1] as FrameworkElement
            : null;
    }

    private static void Walk(
        DependencyObject node,
        FrameworkElement page,
        List<string> path,
        List<Expander> folds,
        string scope,
        string pageKeywords,
        string accordionPart,
        List<SettingsSearchEntry> entries,
        Style sectionHeaderStyle,
        Style choiceCardStyle)
    {
        // Returning here skips the node and its whole subtree, so nothing beneath it is indexed.
        if (GetExclude(node))
        {
            return;
        }

        string declared = GetScope(node);
        if (declared is not null)
        {
            scope = declared;
        }

        // A non-empty value replaces the inherited part for this node and its subtree; an empty
        // string does not clear it.
        string part = GetAccordionPart(node);
        if (part is { Length: > 0 })
        {
            accordionPart = part;
        }

        // Before the node's own title joins the path: a section is not a
        // member of the section it heads.
        if (node is not Expander)
        {
            string heading = GetTitle(node);
            if (heading is { Length: > 0 })
            {
                // A new list is built rather than added to. Lists already handed to earlier
                // entries or sibling calls keep their contents.
                path = [.. path, heading];
            }
        }

        if (node is Expander fold)
        {
            // The ?? only replaces null, so an empty Title gives an empty heading and no entry
            // rather than falling back to the automation name.
            string heading = GetTitle(fold) ?? AutomationProperties.GetName(fold);
            if (heading.Length > 0)
            {
                // The section's entry gets the path from above it; its own heading is appended
                // afterwards, for its children only.
                entries.Add(Entry(
                    heading, path, fold, fold, page, folds, scope, pageKeywords,
                    accordionPart, includeChoices: false));
                path = [.. path, heading];
            }

            // Every enclosing Expander is collected, headed or not, outermost first.
            folds = [.. folds, fold];
        }
        else if (node is SettingsRow row && row.Header is { Length: > 0 })
        {
            // With Content set, the row holds its own control; otherwise the
            // control beside the row supplies the choices.
            FrameworkElement lead = row.Content is not null
                ? row
                : NextSibling(row) ?? row;

            // At most one entry per node, chosen by the first matching branch in this order. A
            // choice-card RadioButton that also has an EntryName is indexed under its automation
            // name.
            entries.Add(Entry(
                row.Header, path, row, row, page, folds, scope, pageKeywords,
                accordionPart, row.Description, options: lead));
        }
        else if (node is TextBlock text
                 && text.Text is { Length: > 0 }
                 && text.Style == sectionHeaderStyle)
        {
            // The entry points at the element after the header, or at the header itself when there
            // is none.
            FrameworkElement target = NextSibling(text) ?? text;
            entries.Add(Entry(
                text.Text, path, text, target, page, folds, scope, pageKeywords,
                accordionPart));
        }
        else if (node is RadioButton radio
                 && radio.Style == choiceCardStyle
                 && AutomationProperties.GetName(radio) is { Length: > 0 } radioName)
        {
            entries.Add(Entry(
                radioName, path, radio, radio, page, folds, scope, pageKeywords,
                accordionPart));
        }
        else if (node is FrameworkElement element
                 && GetEntryName(element) is { Length: > 0 } named)
        {
            entries.Add(Entry(
                named, path, element, element, page, folds, scope, pageKeywords,
                accordionPart, includeChoices: false));
        }

        // Recursion goes on after an entry is made, so rows inside a section get entries of their
        // own under the section's path.
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(node)
                     .OfType<DependencyObject>())
        {
            Walk(
                child,
                page,
                path,
                folds,
                scope,
                pageKeywords,
                accordionPart,
                entries,
                sectionHeaderStyle,
                choiceCardStyle);
        }
    }

    /// <summary>
    /// Every word must appear somewhere; earlier fields score higher.
    /// </summary>
    internal static List<SettingsSearchEntry> Find(
        IReadOnlyList<SettingsSearchEntry> entries,
        string query,
        Func<SettingsSearchEntry, bool> isAvailable,
        int limit = 12)
    {
        // A null separator array splits on whitespace. Because empty pieces are dropped, a blank
        // query returns no results.
        string[] words = query.Split(
            (char[])null,
            StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return [];
        }

        // The position is captured before filtering, so equal ranks keep Build order. DistinctBy
        // runs after sorting and keeps the best-ranked of entries that share Path and Name. Take
        // comes last, so duplicates do not use up the limit.
        return [.. entries
            .Select((entry, order) => (entry, order, rank: Rank(entry, words)))
            .Where(match => match.rank < int.MaxValue && isAvailable(match.entry))
            .OrderBy(match => match.rank)
            .ThenBy(match => match.order)
            .Select(match => match.entry)
            .DistinctBy(entry => (entry.Path, entry.Name))
            .Take(limit)];
    }

    /// <summary>
    /// Each word scores the best field it hits, and the entry scores its worst word, so every word
    /// must match somewhere. For example, "dark them" against Name "Theme" and Keywords "dark Light
    /// Dark": "dark" scores 2 and "them" scores 0, giving 2.
    /// </summary>
    private static int Rank(SettingsSearchEntry entry, string[] words)
    {
        int worst = 0;
        foreach (string word in words)
        {
            int rank = Contains(entry.Name, word)
                ? entry.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase) ? 0 : 1
                : Contains(entry.Keywords, word)
                    ? 2
                    : Contains(entry.Path, word) || Contains(entry.PageKeywords, word)
                        ? 3
                        : Contains(entry.Description, word)
                            ? 4
                            : int.MaxValue;
            if (rank == int.MaxValue)
            {
                return int.MaxValue;
            }
            worst = Math.Max(worst, rank);
        }
        return worst;
    }

    private static bool Contains(string text, string word)
    {
        // Case-insensitive ordinal substring test.
        return text.Contains(word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks up to <paramref name="stop"/>; a collapsed element on the way
    /// hides the entry unless it is an accordion part.
    /// </summary>
    internal static bool IsShown(FrameworkElement element, DependencyObject stop)
    {
        // The stop node itself is never checked. If stop is not an ancestor, the walk runs to the
        // root. Only Collapsed counts; Hidden elements pass.
        for (DependencyObject node = element;
             node is not null && node != stop;
             node = LogicalTreeHelper.GetParent(node))
        {
            if (node is UIElement { Visibility: Visibility.Collapsed }
                && string.IsNullOrEmpty(GetAccordionPart(node)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A non-empty value makes an entry of that name with no choice keywords, but only when no
    /// earlier branch in Walk matched the element.
    /// </summary>
    public static readonly DependencyProperty EntryNameProperty =
        DependencyProperty.RegisterAttached(
            "EntryName",
            typeof(string),
            typeof(SettingsSearch),
            new PropertyMetadata(null));

    public static void SetEntryName(DependencyObject element, string value)
    {
        element.SetValue(EntryNameProperty, value);
    }

    public static string GetEntryName(DependencyObject element)
    {
        return (string)element.GetValue(EntryNameProperty);
    }

    /// <summary>
    /// An accordion member, because elements inside show and collapse as the
    /// selection changes and IsVisible follows the tree.
    /// </summary>
    public static readonly DependencyProperty AccordionPartProperty =
        DependencyProperty.RegisterAttached(
            "AccordionPart",
            typeof(string),
            typeof(SettingsSearch),
            new PropertyMetadata(null));

    public static void SetAccordionPart(DependencyObject element, string value)
    {
        element.SetValue(AccordionPartProperty, value);
    }

    public static string GetAccordionPart(DependencyObject element)
    {
        return (string)element.GetValue(AccordionPartProperty);
    }

    /// <summary>
    /// Tints rather than outlines, so the highlight never reads as keyboard focus.
    /// </summary>
    internal static void Flash(FrameworkElement element)
    {
        AdornerLayer layer = AdornerLayer.GetAdornerLayer(element);
        // Does nothing when no adorner layer is found above the element or the resource is missing
        // or not a Brush.
        if (layer is null || element.TryFindResource("SettingsHighlightBrush") is not Brush brush)
        {
            return;
        }

        var adorner = new HighlightAdorner(element, brush);
        layer.Add(adorner);

        // The tint is held at full opacity for 900 ms and then fades over 700 ms, 1.6 s in all.
        var hold = TimeSpan.FromMilliseconds(900);
        var fade = TimeSpan.FromMilliseconds(700);

        // With client-area animation turned off, the tint stays fully opaque for the same 1.6 s
        // and is removed without fading.
        if (SystemParameters.ClientAreaAnimation)
        {
            var animation = new DoubleAnimation(1, 0, new Duration(fade))
            {
                BeginTime = hold,
            };
            // Removing the adorner after the fade keeps finished highlights from piling up in the
            // layer.
            animation.Completed += (_, _) => layer.Remove(adorner);
            adorner.BeginAnimation(UIElement.OpacityProperty, animation);
        }
        else
        {
            var timer = new DispatcherTimer { Interval = hold + fade };
            timer.Tick += (_, _) =>
            {
                // Stopping in the first tick makes the timer fire once.
                timer.Stop();
                layer.Remove(adorner);
            };
            timer.Start();
        }
    }

    /// <summary>
    /// Fills the adorned element's render size with the brush as a rounded rectangle of radius 8
    /// and no outline pen.
    /// </summary>
    private sealed class HighlightAdorner : Adorner
    {
        private readonly Brush _brush;

        public HighlightAdorner(UIElement element, Brush brush) : base(element)
        {
            _brush = brush;
            // Clicks pass through the highlight to the element beneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Size size = AdornedElement.RenderSize;
            drawingContext.DrawRoundedRectangle(
                _brush, null, new Rect(size), 8, 8);
        }
    }
}
