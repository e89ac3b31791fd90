using System;
using System.IO;

namespace Quickdraw
{
    /// <summary>
    /// Errors and notes, in %APPDATA%\Quickdraw\log.txt. The file is deleted once it goes
    /// past 512 KB, so it cannot grow without bound.
    /// </summary>
    internal static class Log
    {
        static readonly object Gate = new object();

        public static void Error(object what)
        {
            Write("ERROR", what?.ToString() ?? "(null)");
        }
        public static void Info(string what)
        {
            Write("INFO", what);
        }

        static void Write(string level, string text)
        {
            try
            {
                // Serialises writers within this process, so lines from different threads never
                // interleave.
                lock (Gate)
                {
                    Directory.CreateDirectory(Settings.Folder);
                    string f = Path.Combine(Settings.Folder, "log.txt");
                    // The size check runs before appending, so the entry that crosses the limit
                    // starts a new, empty file and the older history is lost.
                    if (File.Exists(f) && new FileInfo(f).Length > 512 * 1024) File.Delete(f);
                    File.AppendAllText(f, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}{Environment.NewLine}");
                }
            }
            catch { }   // never let a failed log write take the app down with it
        }
    }
}
