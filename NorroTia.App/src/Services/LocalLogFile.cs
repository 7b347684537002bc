/*
 * Appends one line to a log file under a process-wide lock, deleting the file first once it
 * exceeds maximumBytes; I/O and access errors are swallowed.
 */
using System.IO;

namespace NorroTia.App.Services;

internal static class LocalLogFile
{
    private static readonly object Gate = new();

    internal static void Append(string path, string line, long maximumBytes)
    {
        lock (Gate)
        {
            try
            {
                // The size is checked before the append, so the file can pass the limit by one
                // line.
                if (File.Exists(path) && new FileInfo(path).Length > maximumBytes)
                {
                    File.Delete(path);
                }

                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 日志写入失败不影响调用方。
            }
        }
    }
}
