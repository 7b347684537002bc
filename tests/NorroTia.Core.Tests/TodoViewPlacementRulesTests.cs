/*
 * Checks where a card's top-left corner goes when its size is switched. The rule gets the current
 * rectangle, the new width and height, the work area and an optional saved anchor, and returns the
 * corner.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Tests;

public class TodoViewPlacementRulesTests
{
    private static readonly CardRect WorkArea = new(0, 0, 1000, 800);

    [Fact]
    public void KeepsTopLeftWhenTheTargetFits()
    {
        var position = TodoViewPlacementRules.ComputeToggledPosition(
            new CardRect(100, 50, 240, 300), 520, 340, WorkArea, null);

        // A 520×340 card at (100, 50) ends at 620 and 390, inside the 1000×800 area, so the corner
        // is unchanged.
        Assert.Equal((100d, 50d), position);
    }

    [Fact]
    public void PullsAGrownCardBackInsideTheWorkArea()
    {
        var position = TodoViewPlacementRules.ComputeToggledPosition(
            new CardRect(700, 600, 240, 150), 520, 340, WorkArea, null);

        // 700+520 overruns the 1000 width by 220, so x becomes 480; 600+340 overruns the 800
        // height by 140, so y becomes 460.
        Assert.Equal((480d, 460d), position);
    }

    [Fact]
    public void ReturnsToTheSavedAnchor()
    {
        var position = TodoViewPlacementRules.ComputeToggledPosition(
            new CardRect(300, 300, 520, 340), 240, 300, WorkArea, (20, 30));

        // When an anchor is given, it wins over the current position.
        Assert.Equal((20d, 30d), position);
    }

    [Fact]
    public void ACardLargerThanTheWorkAreaKeepsItsTopLeftCorner()
    {
        var position = TodoViewPlacementRules.ComputeToggledPosition(
            new CardRect(50, 50, 240, 300), 1200, 900, WorkArea, null);

        // A 1200×900 card cannot fit the 1000×800 area, so it is pinned to the area's origin.
        Assert.Equal((0d, 0d), position);
    }
}
