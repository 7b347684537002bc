/*
 * Creates new note widget state from its property initializers alone.
 */
using NorroTia.Core.Models;

namespace NorroTia.Core.Services;

/// <summary>便签数据的创建入口，与 <see cref="TodoService"/> 对应。</summary>
public static class NoteService
{
    public static NoteWidgetState CreateDefaultWidget() => new();
}
