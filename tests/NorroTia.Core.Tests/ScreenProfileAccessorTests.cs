/*
 * Tests ScreenProfileAccessor, which keeps per-screen profiles in AppState.MultiScreen under
 * trimmed keys while the primary desktop is read from the top-level state. Repeated ensures return
 * the same profile, and blank labels leave stored ones intact. Cards are split by their ScreenKey,
 * and "primary" in any casing or padding names the primary desktop, which cannot get a profile.
 * The multi-screen switch binds a root screen only on its first turn-on.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class ScreenProfileAccessorTests
{
    private const string Second = @"\\.\DISPLAY2";
    /// <summary>
    /// A device-path key; the segment after "DISPLAY#" is expected back as the hardware model id.
    /// </summary>
    private const string Third = @"\\?\DISPLAY#DEL4100#5&1a2b&0&UID4352#{e6f07b5f}";

    [Fact]
    public void EnsureScreenProfile_KeepsOneProfilePerNormalizedScreen()
    {
        var state = new AppState();
        var second = ScreenProfileAccessor.EnsureScreenProfile(state, Second, @"\\.\DISPLAY2", "Left");
        // Padding is trimmed, so this resolves to the same profile; the null and blank arguments
        // leave the stored values as they were.
        var again = ScreenProfileAccessor.EnsureScreenProfile(state, $"  {Second} ", null, "  ");
        // The friendly name is trimmed and its inner run of spaces collapses to one.
        var third = ScreenProfileAccessor.EnsureScreenProfile(state, Third, friendlyName: " Dell   U2720Q ");

        Assert.Same(second, again);
        Assert.NotSame(second, third);
        Assert.Equal([Second, Third], state.MultiScreen!.Screens.Keys.Order(StringComparer.Ordinal));
        Assert.Equal("Left", again.DisplayLabel); // a blank label never erases the stored one
        Assert.Equal("DEL4100", third.HardwareModelId);
        Assert.Equal("Dell U2720Q", third.FriendlyName);

        Assert.Same(second.Experience, ScreenProfileAccessor.GetExperience(state, Second));
        Assert.NotSame(second.Experience, third.Experience);
        // The key "primary" reads the top-level desktop experience rather than any profile.
        Assert.Same(state.DesktopExperience, ScreenProfileAccessor.GetExperience(state, "primary"));
    }

    [Fact]
    public void Cards_AreRoutedToTheirOwnScreen()
    {
        var state = new AppState();
        var primaryTodo = new TodoWidgetState();
        var secondTodo = new TodoWidgetState { ScreenKey = Second };
        state.TodoWidgets.AddRange([primaryTodo, secondTodo]);
        ScreenProfileAccessor.EnsureScreenProfile(state, Second);

        Assert.Equal([secondTodo], ScreenProfileAccessor.GetTodosForScreen(state, $" {Second}"));
        // The card left without a ScreenKey belongs to the primary desktop, matched here through
        // an upper-case key.
        Assert.Equal([primaryTodo], ScreenProfileAccessor.GetTodosForScreen(state, "PRIMARY"));
        Assert.Equal(secondTodo.Id, ScreenProfileAccessor.GetPrimaryTodoId(state, Second));
        Assert.Null(ScreenProfileAccessor.GetPrimaryTodoId(state, Third));
    }

    [Fact]
    public void MultiScreen_IsOffUntilTurnedOn_AndOffAgainKeepsTheRootBinding()
    {
        // A drag moves a card to another screen's desktop only while this says on.
        var state = new AppState();
        Assert.False(ScreenProfileAccessor.IsMultiScreenEnabled(state));

        // Returns true because the setting changed, and this first turn-on binds the given key as
        // root.
        Assert.True(ScreenProfileAccessor.SetMultiScreenEnabled(state, true, Second));
        Assert.True(ScreenProfileAccessor.IsMultiScreenEnabled(state));
        Assert.Equal(Second, state.MultiScreen!.RootMonitorKey);

        Assert.True(ScreenProfileAccessor.SetMultiScreenEnabled(state, false));
        // A second turn-off changes nothing, so it returns false.
        Assert.False(ScreenProfileAccessor.SetMultiScreenEnabled(state, false));
        Assert.False(ScreenProfileAccessor.IsMultiScreenEnabled(state));

        Assert.True(ScreenProfileAccessor.SetMultiScreenEnabled(state, true, Third));
        Assert.Equal(Second, state.MultiScreen.RootMonitorKey); // only the first turn-on binds the root
    }

    [Theory]
    [InlineData(null)]
    [InlineData(" Primary ")]
    public void EnsureScreenProfile_RefusesThePrimaryDesktop(string? key)
        => Assert.Throws<ArgumentException>(() => ScreenProfileAccessor.EnsureScreenProfile(new AppState(), key));
}
