using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RustDeskConfChg.Tests;

/// <summary>
/// Runs the built program with --apply-main, as the daily task does.
/// </summary>
public sealed class ApplyMainModeTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, so the copied program, its ini files, its log and the
    /// RustDesk config it writes stay apart from other tests.
    /// </summary>
    private readonly string _folder = TestEnvironment.NewFolder();

    public void Dispose()
    {
        TestEnvironment.StopRustDesk();
    }

    [Fact]
    public void AppliesTheMainProfileOfScheduleIni()
    {
        // The schedule names "backup" in lower case and the log shows "Backup", so the profile is
        // matched regardless of case and logged under its connect.ini name.
        var log = Run("enabled=true\nmain_profile=backup\ntime=06:30\n");

        Assert.Contains("Auto-return started. Main profile: Backup; time: 06:30.", log);
        Assert.Contains("Auto-return completed successfully: Backup.", log);
        Assert.Contains("rendezvous_server = \"backup.example\"",
            File.ReadAllText(Path.Combine(_folder, "RustDesk", "config", "RustDesk2.toml")));
    }

    [Theory]
    [InlineData("enabled=false\nmain_profile=Backup\n", "Auto-return skipped: schedule is disabled.")]
    [InlineData("enabled=true\n", "Auto-return failed: main profile is not selected.")]
    [InlineData("enabled=true\nmain_profile=Lab\n", "Auto-return failed: profile \"Lab\" was not found in connect.ini.")]
    public void LogsWhyNothingWasApplied(string schedule, string expected)
    {
        var log = Run(schedule);

        // The reason must be the last line written to the log, after the " - " separator.
        Assert.EndsWith(" - " + expected + Environment.NewLine, log);
        // No RustDesk2.toml is written when nothing is applied.
        Assert.False(File.Exists(Path.Combine(_folder, "RustDesk", "config", "RustDesk2.toml")));
    }

    private string Run(string schedule)
    {
        var executable = Path.Combine(_folder, "RustDeskConfChg.exe");
        // The program is copied so that the schedule.ini and connect.ini written below sit beside
        // it.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "RustDeskConfChg.exe"), executable);
        File.WriteAllText(Path.Combine(_folder, "schedule.ini"), schedule);
        File.WriteAllText(Path.Combine(_folder, "connect.ini"),
            "[Main]\nserver=main.example\nkey=k\n[Backup]\nserver=backup.example\nkey=k\n");

        // UseShellExecute must be false for the environment variable below to reach mono.
        var startInfo = new ProcessStartInfo("mono", $"\"{executable}\" --apply-main") { UseShellExecute = false };
        // Points the RustDesk config, and the log read back below, into the test folder.
        startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = _folder;

        using var process = Process.Start(startInfo)!;
        // Waits at most 60 s, so a program that hangs fails the test instead of blocking the run.
        Assert.True(process.WaitForExit(60000));
        return File.ReadAllText(Path.Combine(_folder, "RustDesk", "config", "config_switch.log"));
    }
}
