/*
 * Lists the kinds of card that can be added to a screen.
 */
namespace NorroTia.App.Windows;

/// <summary>用户可在某块屏幕上新建的卡片种类。</summary>
public enum NewWidgetKind
{
    Todo,
    Note,
    FileBox
}
