using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share one settings folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quickdraw.Tests;

static class AppDataFolder
{
    /// <summary>
    /// Points Settings.Folder at a new temporary folder before any test runs: on Linux,
    /// ApplicationData follows XDG_CONFIG_HOME. Nothing is written into the real home.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        string dir = Path.Combine(Path.GetTempPath(), "quickdraw-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>An empty Settings.Folder for each test.</summary>
    public static void Clear()
    {
        if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, true);
    }
}
