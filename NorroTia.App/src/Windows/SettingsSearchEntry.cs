using System.Windows;
using System.Windows.Controls;

namespace NorroTia.App.Windows;

/// <summary>
/// One search hit of the settings window: what it is called, where it stands (Path, joined with
/// " › "), the words it also answers to, and the element to reveal with the page and folds that
/// hold it.
/// </summary>
internal sealed record SettingsSearchEntry(
    string Name,
    string Path,
    string Keywords,
    string Description,
    FrameworkElement Target,
    FrameworkElement Page,
    IReadOnlyList<Expander> Folds,
    string? Scope,
    string PageKeywords,
    string? AccordionPart);
