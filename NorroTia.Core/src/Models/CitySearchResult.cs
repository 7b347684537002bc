/*
 * Holds one city search hit and formats it for display.
 */
using System;
using System.Linq;

namespace NorroTia.Core.Models;

public sealed record CitySearchResult(
    long Id,
    string Name,
    string Region,
    string Country,
    double Latitude,
    double Longitude)
{
    /// <summary>
    /// Joins non-blank parts with " · " and drops case-insensitive repeats, so a region equal to
    /// the name appears once.
    /// </summary>
    public string DisplayName =>
        string.Join(" · ", new[] { Name, Region, Country }
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase));

    public string CoordinateText =>
        FormattableString.Invariant($"{Latitude:0.####}, {Longitude:0.####}");
}
