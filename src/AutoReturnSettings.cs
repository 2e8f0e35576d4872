using System;

namespace RustDeskConfChg;

/// <summary>
/// Stores the daily automatic return settings.
/// </summary>
public sealed class AutoReturnSettings
{
    public bool Enabled { get; set; }

    public string MainProfileName { get; set; } = "";

    /// <summary>
    /// Defaults to 23:00 when schedule.ini has no valid time line.
    /// </summary>
    public TimeSpan TimeOfDay { get; set; } = new(23, 0, 0);
}
