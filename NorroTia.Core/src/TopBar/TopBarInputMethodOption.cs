/*
 * Immutable record holding one input method's identifiers, language, state and handles; equality
 * compares all nine values.
 */
namespace NorroTia.Core.TopBar;

public sealed record TopBarInputMethodOption(
    string Key,
    string DisplayName,
    string LanguageTag,
    ushort LanguageId,
    bool IsInputProcessor,
    bool IsActive,
    nint KeyboardLayout,
    Guid Clsid,
    Guid ProfileGuid);
