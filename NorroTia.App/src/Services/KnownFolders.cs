using System.Runtime.InteropServices;
using NorroTia.App.Interop;

namespace NorroTia.App.Services;

/// <summary>Known-folder paths that <see cref="Environment.SpecialFolder"/> does not cover.</summary>
internal static class KnownFolders
{
    private static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// The user's Downloads folder, including a relocated one; null when the shell cannot resolve
    /// it.
    /// </summary>
    internal static string? GetDownloadsPath() => GetPath(Downloads);

    /// <summary>The path of a known folder by its id; null when the shell cannot resolve it.</summary>
    internal static string? GetPath(Guid folder)
    {
        var hr = NativeMethods.SHGetKnownFolderPath(ref folder, 0, IntPtr.Zero, out var buffer);
        try
        {
            return hr == 0 && buffer != IntPtr.Zero ? Marshal.PtrToStringUni(buffer) : null;
        }
        finally
        {
            // The shell allocates the buffer even when the call fails.
            if (buffer != IntPtr.Zero) Marshal.FreeCoTaskMem(buffer);
        }
    }
}
