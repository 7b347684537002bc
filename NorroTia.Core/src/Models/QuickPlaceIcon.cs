/*
 * Immutable record pairing an icon key with its glyph and display name.
 */
namespace NorroTia.Core.Models;

public sealed record QuickPlaceIcon(string Key, string Glyph, string Name);
