/*
 * Appends lines to a capped local log file, and uses one shared lock so that the size check, the
 * delete and the append from different threads never interleave.
 */
using System;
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
                // The size is checked before appending, so the file can exceed the cap by one line
                // until the next call deletes it.
                if (File.Exists(path) && new FileInfo(path).Length > maximumBytes)
                {
                    File.Delete(path);
                }

                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
