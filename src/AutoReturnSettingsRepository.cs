/*
 * Persists the daily auto-return schedule as a small key=value text file. Load starts from the
 * defaults of a fresh AutoReturnSettings and overrides only the keys whose values parse. A missing
 * file, unknown keys or bad values therefore fall back quietly, and read errors are logged rather
 * than thrown. Save validates the time, rewrites all three keys and replaces the file through a
 * temporary copy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RustDeskConfChg;

/// <summary>
/// Reads and writes RustDesk Conf.chg automatic return settings between sessions.
/// </summary>
public sealed class AutoReturnSettingsRepository
{
    private readonly string _filePath;

    public AutoReturnSettingsRepository(string filePath)
    {
        _filePath = filePath;
    }

    public AutoReturnSettings Load()
    {
        var settings = new AutoReturnSettings();

        if (!File.Exists(_filePath))
            return settings;

        try
        {
            foreach (var rawLine in File.ReadAllLines(_filePath, Encoding.UTF8))
            {
                var line = rawLine.Trim();

                if (string.IsNullOrWhiteSpace(line) || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                var separatorIndex = line.IndexOf('=');

                // Skips lines with no '=' and lines that start with '=', which would give an empty
                // key.
                if (separatorIndex <= 0)
                    continue;

                // Keys match case-insensitively; when a key repeats, the last valid value wins.
                var key = line[..separatorIndex].Trim().ToLowerInvariant();
                var value = line[(separatorIndex + 1)..].Trim();

                switch (key)
                {
                    case "enabled":
                        if (bool.TryParse(value, out var enabled))
                            settings.Enabled = enabled;
                        break;

                    case "main_profile":
                        settings.MainProfileName = value;
                        break;

                    case "time":
                        // Needs two-digit hours and minutes: "07:30" parses, while "7:30" fails
                        // and keeps the previous value (23:00 by default).
                        if (TimeSpan.TryParseExact(value, "hh\\:mm", CultureInfo.InvariantCulture, out var time))
                            settings.TimeOfDay = time;
                        break;
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Write("ERROR reading schedule.ini: " + ex.Message);
        }

        return settings;
    }

    public void Save(AutoReturnSettings settings)
    {
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        // The range is what the hh:mm format can round-trip. Seconds are not rejected but are
        // dropped on write, so 07:30:45 is saved as 07:30.
        if (settings.TimeOfDay < TimeSpan.Zero || settings.TimeOfDay >= TimeSpan.FromDays(1))
            throw new ArgumentOutOfRangeException(nameof(settings), "Time must be between 00:00 and 23:59.");

        var directory = Path.GetDirectoryName(_filePath);

        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var builder = new StringBuilder();
        builder.AppendLine("; RustDesk Conf.chg automatic return settings");
        builder.AppendLine("; Copyright 2026 | vendor.example");
        builder.AppendLine("enabled=" + settings.Enabled.ToString().ToLowerInvariant());
        // Clean strips CR and LF so a profile name cannot split into extra lines.
        builder.AppendLine("main_profile=" + Clean(settings.MainProfileName));
        builder.AppendLine($"time={settings.TimeOfDay:hh\\:mm}");

        var temporaryFile = _filePath + ".tmp";
        File.WriteAllText(temporaryFile, builder.ToString(), new UTF8Encoding(false));

        if (File.Exists(_filePath))
            File.Delete(_filePath);

        File.Move(temporaryFile, _filePath);
    }

    private static string Clean(string value)
    {
        return (value ?? "").Replace("\r", "").Replace("\n", "").Trim();
    }
}
