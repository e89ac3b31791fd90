/*
 * Checks that Log appends one line per call ending in level and message, and begins the file again
 * once it is too large.
 */
using System.IO;
using Xunit;

namespace Quickdraw.Tests;

public class LogTests
{
    [Fact]
    public void Log_appends_and_starts_the_file_again_past_512_KB()
    {
        AppDataFolder.Clear();
        string file = Path.Combine(Settings.Folder, "log.txt");

        Log.Info("first");
        Log.Error("second");
        string[] lines = File.ReadAllLines(file);
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" INFO first", lines[0]);
        Assert.EndsWith(" ERROR second", lines[1]);

        // 512 * 1024 + 1 characters is one past 512 KB, so the next write leaves a single line.
        File.WriteAllText(file, new string('x', 512 * 1024 + 1));
        Log.Info("fresh");
        lines = File.ReadAllLines(file);
        Assert.Single(lines);
        Assert.EndsWith(" INFO fresh", lines[0]);
    }
}
