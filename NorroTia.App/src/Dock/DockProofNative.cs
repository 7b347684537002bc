namespace NorroTia.App.Dock;

/// <summary>
/// Native holder that LauncherPanelWindow.xaml.cs imports with <c>using static</c>. That file
/// calls none of its members, so it declares none.
/// </summary>
internal static class DockProofNative
{
}
