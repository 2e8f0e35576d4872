using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The tests share one roaming profile, one PATH and the files beside the executable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RustDeskConfChg.Tests;

/// <summary>
/// Points the roaming profile at a temporary folder before any program class reads it, and puts
/// the stand-ins of stubs/ first on PATH. Every test class touches it in its constructor.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "rdcc-tests-" + Guid.NewGuid().ToString("N"));

    public static readonly string RustDeskFolder = Path.Combine(ConfigHome, "RustDesk", "config");

    public static readonly string TomlPath = Path.Combine(RustDeskFolder, "RustDesk2.toml");

    public static readonly string StubsFolder;

    static TestEnvironment()
    {
        Directory.CreateDirectory(RustDeskFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);

        var folder = new DirectoryInfo(AppContext.BaseDirectory);

        while (!File.Exists(Path.Combine(folder.FullName, "stubs", "schtasks")))
            folder = folder.Parent ?? throw new InvalidOperationException("stubs/ was not found.");

        StubsFolder = Path.Combine(folder.FullName, "stubs");
        Environment.SetEnvironmentVariable("PATH", StubsFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    /// <summary>
    /// A new empty folder for one test's own files.
    /// </summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(ConfigHome, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Ends every running RustDesk stand-in.
    /// </summary>
    public static void StopRustDesk()
    {
        foreach (var process in Process.GetProcessesByName("RustDesk"))
        {
            using (process)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// The first control of that type, at any depth, that the match accepts.
    /// </summary>
    public static T Find<T>(Control parent, Func<T, bool>? match = null) where T : Control
    {
        return All<T>(parent).First(control => match?.Invoke(control) ?? true);
    }

    private static IEnumerable<T> All<T>(Control parent) where T : Control
    {
        foreach (Control control in parent.Controls)
        {
            if (control is T found)
                yield return found;

            foreach (var inner in All<T>(control))
                yield return inner;
        }
    }
}
