/*
 * Appends timestamped lines to a log file in the user's roaming RustDesk config folder, next to
 * RustDesk2.toml. Every failure is swallowed, including a folder that can't be created or a locked
 * file, so callers never see an exception.
 */
using System;
using System.IO;
using System.Text;

namespace RustDeskConfChg;

public static class AppLogger
{
    public static string LogPath
    {
        get
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            return Path.Combine(
                appData,
                "RustDesk",
                "config",
                "config_switch.log"
            );
        }
    }

    public static void Write(string text)
    {
        try
        {
            var directory = Path.GetDirectoryName(LogPath);

            if (!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            // Each entry is local time to the second, a dash, the text and a newline.
            var line =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                " - " +
                text +
                Environment.NewLine;

            File.AppendAllText(LogPath, line, new UTF8Encoding(false));
        }
        catch
        {
            // Logging must never break the configuration switch.
        }
    }
}
