/*
 * Checks Settings.Load and Save against a settings folder cleared before each test: the file
 * written when none exists, a round trip under a comma-decimal culture, how each kind of line is
 * parsed, and clamping of values out of range.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace Quickdraw.Tests;

public class SettingsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each starts with no settings folder and no
    /// file.
    /// </summary>
    public SettingsTests() => AppDataFolder.Clear();

    [Fact]
    public void Load_with_no_file_leaves_a_documented_file_that_reads_back()
    {
        var s = Settings.Load();
        Assert.Equal(14, s.BlurRadius);

        string text = File.ReadAllText(Settings.FilePath);
        // Line endings are normalised first, so the check holds whether Save writes CRLF or LF.
        Assert.Contains("; Background blur strength, 0 to 60 (0 = no blur)\nBlurRadius = 14", text.Replace("\r\n", "\n"));
        Assert.Contains("ShowHints = true", text);
        Assert.DoesNotContain("Accent =", text);   // read-only, not a setting
    }

    [Fact]
    public void Save_then_Load_keeps_every_value_whatever_the_culture()
    {
        var before = Thread.CurrentThread.CurrentCulture;
        // de-DE writes 0.25 as 0,25 under its own culture; the value must still read back as 0.25.
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");   // ',' decimals
        try
        {
            new Settings { DimOpacity = 0.25, ShowDelayMs = 40, ShowHints = false, Monitor = "primary", AccentColor = "#4FC3F7" }.Save();
            var s = Settings.Load();
            Assert.Equal(0.25, s.DimOpacity);
            Assert.Equal(40, s.ShowDelayMs);
            Assert.False(s.ShowHints);
            Assert.Equal("primary", s.Monitor);
            Assert.Equal("#4FC3F7", s.AccentColor);
        }
        finally { Thread.CurrentThread.CurrentCulture = before; }
    }

    [Fact]
    public void Load_reads_the_documented_file_format_and_leaves_the_file_as_it_was()
    {
        string text = string.Join("\n",
            "; a comment",
            "# another",
            "[General]",
            "Monitor = fore=ground",   // everything after the first '=' is the value
            "NoSuchSetting = 3",
            "ShowDelayMs = 50",
            "ShowDelayMs = soon",      // a bad value keeps the previous one
            "blurradius = 20",         // names match in any case
            "MinSlices = 4",
            "MinSlices = 5",           // a later duplicate wins
            "no equals sign",
            "= 7");
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(Settings.FilePath, text);

        var s = Settings.Load();

        Assert.Equal("fore=ground", s.Monitor);
        Assert.Equal(50, s.ShowDelayMs);
        Assert.Equal(20, s.BlurRadius);
        Assert.Equal(5, s.MinSlices);
        // DimOpacity is absent from the file, so it keeps its default.
        Assert.Equal(0.38, s.DimOpacity);
        // Load must not rewrite a file that exists, even one holding unknown names and bad lines.
        Assert.Equal(text, File.ReadAllText(Settings.FilePath));
    }

    [Fact]
    public void Load_clamps_values_into_their_documented_ranges()
    {
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(Settings.FilePath,
            "BlurRadius = 100\nDimOpacity = -1\nShowDelayMs = 5000\nMinSlices = 20\nMaxSlices = 5\n");

        var s = Settings.Load();

        // 100 is cut to 60, the top of the 0 to 60 range in the written file's comment; -1 rises
        // to 0 and 5000 falls to 1000.
        Assert.Equal(60, s.BlurRadius);
        Assert.Equal(0, s.DimOpacity);
        Assert.Equal(1000, s.ShowDelayMs);
        // MaxSlices is bounded below by MinSlices, so neither ends below the other.
        Assert.Equal(12, s.MinSlices);
        Assert.Equal(12, s.MaxSlices);
    }
}
