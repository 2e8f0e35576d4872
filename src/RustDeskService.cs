/*
 * Switches the local RustDesk client to a given server profile by editing RustDesk2.toml in the
 * user's roaming config folder. ApplyAsync validates the profile, stops running RustDesk processes
 * and keeps a .backup copy. It then rewrites the top-level rendezvous_server and four entries
 * under [options], and reads those values back from the edited text to verify them. Finally it
 * replaces the file through a temporary copy and restarts RustDesk if its executable can be found.
 * The helpers work on lines split by NormalizeLines and rejoin them with the file's own line
 * ending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace RustDeskConfChg;

public sealed class RustDeskService
{
    /// <summary>
    /// Resolved once per process from the current user's roaming AppData.
    /// </summary>
    private static readonly string TomlPath =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RustDesk",
            "config",
            "RustDesk2.toml"
        );

    public async Task<string> ApplyAsync(GatewayConfig config)
    {
        // Runs before the try, so an invalid profile throws without being logged here and before
        // RustDesk is touched.
        ValidateConfig(config);

        try
        {
            AppLogger.Write($"Configuration switch started: {config.Name}; " +
                            $"rendezvous: {config.RendezvousServer}");

            // RustDesk is stopped before the file is read, so the edit starts from the contents on
            // disk after its processes have exited.
            await StopRustDeskAsync();

            var tomlDirectory = Path.GetDirectoryName(TomlPath);

            if (!string.IsNullOrWhiteSpace(tomlDirectory))
                Directory.CreateDirectory(tomlDirectory);

            // A missing file is treated as empty, and the Replace helpers then build it from
            // scratch.
            var content = File.Exists(TomlPath)
                ? await File.ReadAllTextAsync(TomlPath, Encoding.UTF8)
                : "";

            // The backup is overwritten on every apply, so it holds the configuration from just
            // before the latest switch.
            if (File.Exists(TomlPath))
                File.Copy(TomlPath, TomlPath + ".backup", overwrite: true);

            content = ReplaceTopLevelTomlValue(
                content,
                "rendezvous_server",
                config.RendezvousServer);

            content = ReplaceTomlOption(
                content,
                "custom-rendezvous-server",
                config.RendezvousServer);

            content = ReplaceTomlOption(
                content,
                "relay-server",
                config.RelayServer);

            content = ReplaceTomlOption(
                content,
                "api-server",
                config.ApiServer);

            content = ReplaceTomlOption(
                content,
                "key",
                config.Key);

            // Verification runs on the in-memory text, so a mismatch throws before anything is
            // written. RustDesk2.toml then stays as it was, and RustDesk is not restarted.
            ValidateWrittenContent(content, config);

            // Written in full to a .tmp file first; only then is the old file deleted and the new
            // one moved into place.
            var temporaryFile = TomlPath + ".tmp";

            await File.WriteAllTextAsync(
                temporaryFile,
                content,
                new UTF8Encoding(false));

            if (File.Exists(TomlPath))
                File.Delete(TomlPath);

            File.Move(temporaryFile, TomlPath);

            var executable = FindRustDeskExecutable();

            if (executable == null)
            {
                AppLogger.Write("Profile applied: " + config.Name + ". RustDesk.exe was not found.");

                return "Profile \"" + config.Name + "\" was applied.\n\n" +
                       "RustDesk.exe was not found. Start RustDesk manually.";
            }

            var processInfo = new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
                UseShellExecute = true
            };

            // UseShellExecute launches RustDesk as a separate process; only the returned handle is
            // disposed, and the process keeps running.
            Process.Start(processInfo)?.Dispose();

            AppLogger.Write($"Profile applied: {config.Name}; " +
                            $"rendezvous: {config.RendezvousServer}");

            return "Profile \"" + config.Name + "\" was applied successfully.";
        }
        catch (Exception ex)
        {
            // Logs and rethrows, so the caller still sees the original exception.
            AppLogger.Write("ERROR: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns the top-level rendezvous_server, or a readable status text when the file is missing,
    /// the key is absent or blank, or reading fails; it never throws.
    /// </summary>
    public string GetCurrentServer()
    {
        try
        {
            if (!File.Exists(TomlPath))
                return "RustDesk2.toml not found";

            var content = File.ReadAllText(TomlPath, Encoding.UTF8);
            var rendezvous = ExtractTopLevelTomlValue(content, "rendezvous_server");

            if (string.IsNullOrWhiteSpace(rendezvous))
                return "server is not configured";

            return rendezvous;
        }
        catch
        {
            return "unable to read current configuration";
        }
    }

    /// <summary>
    /// Each field must be non-blank. The Replace helpers would also reject a blank value, but only
    /// after RustDesk had already been stopped.
    /// </summary>
    private static void ValidateConfig(GatewayConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.Name))
            throw new InvalidOperationException("Profile name is empty.");

        if (string.IsNullOrWhiteSpace(config.RendezvousServer))
            throw new InvalidOperationException("Rendezvous server is empty.");

        if (string.IsNullOrWhiteSpace(config.RelayServer))
            throw new InvalidOperationException("Relay server is empty.");

        if (string.IsNullOrWhiteSpace(config.ApiServer))
            throw new InvalidOperationException("API server is empty.");

        if (string.IsNullOrWhiteSpace(config.Key))
            throw new InvalidOperationException("RustDesk public key is empty.");
    }

    /// <summary>
    /// The comparison is ordinal against the trimmed profile values, as the replacements write
    /// them.
    /// </summary>
    private static void ValidateWrittenContent(string content, GatewayConfig config)
    {
        // Reads back with the same Extract helpers that GetCurrentServer uses, so any write the
        // readers cannot find again is caught.
        var rendezvous = ExtractTopLevelTomlValue(content, "rendezvous_server");
        var compatibilityRendezvous = ExtractTomlOption(content, "custom-rendezvous-server");
        var relay = ExtractTomlOption(content, "relay-server");
        var api = ExtractTomlOption(content, "api-server");
        var key = ExtractTomlOption(content, "key");

        if (!string.Equals(rendezvous, config.RendezvousServer.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Verification failed: rendezvous_server was not written.");

        if (!string.Equals(compatibilityRendezvous, config.RendezvousServer.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Verification failed: custom-rendezvous-server was not written.");

        if (!string.Equals(relay, config.RelayServer.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Verification failed: relay-server was not written.");

        if (!string.Equals(api, config.ApiServer.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Verification failed: api-server was not written.");

        if (!string.Equals(key, config.Key.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("Verification failed: key was not written.");
    }

    /// <summary>
    /// Asks each RustDesk process to close its main window, waits five seconds, then kills any
    /// still running together with its child processes. Failures for a single process are ignored,
    /// and every handle is disposed.
    /// </summary>
    private static async Task StopRustDeskAsync()
    {
        var processes = Process.GetProcessesByName("RustDesk");

        foreach (var process in processes)
        {
            try
            {
                if (!process.HasExited)
                    process.CloseMainWindow();
            }
            catch
            {
                // Ignore.
            }
        }

        await Task.Delay(TimeSpan.FromSeconds(5));

        foreach (var process in processes)
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(true);
            }
            catch
            {
                // Ignore.
            }
            finally
            {
                process.Dispose();
            }
        }

        // A further half-second wait before returning to ApplyAsync, which reads the file next.
        await Task.Delay(500);
    }

    private static string ReplaceTopLevelTomlValue(string content, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Empty value is not allowed for " + key + ".", nameof(value));

        // Keeps CRLF if the text contains any CRLF, otherwise LF; mixed endings come out uniform.
        var lineEnding = content.Contains("\r\n") ? "\r\n" : "\n";
        var replacement = key + " = \"" + EscapeTomlString(value.Trim()) + "\"";
        var lines = NormalizeLines(content);

        for (var index = 0; index < lines.Count; index++)
        {
            var trimmed = lines[index].Trim();

            // Only the top-level table is searched: scanning stops at the first section header.
            if (IsTomlSection(trimmed))
                break;

            // Matches the key case-insensitively with optional spaces before '='. A longer key
            // such as rendezvous_server2 does not match, because its next character is neither a
            // space nor '='. Only the first matching line is replaced.
            if (Regex.IsMatch(
                lines[index],
                @"^\s*" + Regex.Escape(key) + @"\s*=",
                RegexOptions.IgnoreCase))
            {
                lines[index] = replacement;
                return string.Join(lineEnding, lines);
            }
        }

        // When the key is absent, the line goes just before the first section header so it stays
        // top-level, or at the end if there are no sections. For example, "a = 1\n[options]"
        // becomes "a = 1\nrendezvous_server = \"h\"\n[options]".
        var firstSectionIndex = lines.FindIndex(line => IsTomlSection(line.Trim()));

        if (firstSectionIndex >= 0)
            lines.Insert(firstSectionIndex, replacement);
        else
            lines.Add(replacement);

        return string.Join(lineEnding, lines);
    }

    private static string ReplaceTomlOption(string content, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Empty value is not allowed for " + key + ".", nameof(value));

        var lineEnding = content.Contains("\r\n") ? "\r\n" : "\n";
        var replacement = key + " = \"" + EscapeTomlString(value.Trim()) + "\"";
        var lines = NormalizeLines(content);

        var optionsIndex = -1;

        for (var index = 0; index < lines.Count; index++)
        {
            if (lines[index].Trim().Equals("[options]", StringComparison.OrdinalIgnoreCase))
            {
                optionsIndex = index;
                break;
            }
        }

        if (optionsIndex < 0)
        {
            // When there is no [options] section, one is appended, after a blank separator line
            // unless the last line is already blank.
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                lines.Add("");

            lines.Add("[options]");
            lines.Add(replacement);
            return string.Join(lineEnding, lines);
        }

        // The section runs until the next header or the end of the text.
        var sectionEndIndex = lines.Count;

        for (var index = optionsIndex + 1; index < lines.Count; index++)
        {
            if (IsTomlSection(lines[index].Trim()))
            {
                sectionEndIndex = index;
                break;
            }
        }

        var pattern = @"^\s*" + Regex.Escape(key) + @"\s*=";

        for (var index = optionsIndex + 1; index < sectionEndIndex; index++)
        {
            if (Regex.IsMatch(lines[index], pattern, RegexOptions.IgnoreCase))
            {
                lines[index] = replacement;
                return string.Join(lineEnding, lines);
            }
        }

        // A missing key is inserted at the end of the section, just before the next header, or
        // after every existing line.
        lines.Insert(sectionEndIndex, replacement);
        return string.Join(lineEnding, lines);
    }

    /// <summary>
    /// Returns the first value for the key above any section header, unquoted, or an empty string
    /// if none is found.
    /// </summary>
    private static string ExtractTopLevelTomlValue(string content, string key)
    {
        foreach (var line in NormalizeLines(content))
        {
            if (IsTomlSection(line.Trim()))
                break;

            // The lazy value group followed by \s*$ drops trailing spaces; a line like "key ="
            // with nothing after it does not match.
            var match = Regex.Match(
                line,
                @"^\s*" + Regex.Escape(key) + @"\s*=\s*(?<value>.+?)\s*$",
                RegexOptions.IgnoreCase);

            if (match.Success)
                return UnquoteTomlValue(match.Groups["value"].Value);
        }

        return "";
    }

    /// <summary>
    /// Returns the key's value from the first [options] section only, unquoted, or an empty string
    /// when the section or the key is missing.
    /// </summary>
    private static string ExtractTomlOption(string content, string key)
    {
        var lines = NormalizeLines(content);
        var optionsIndex = -1;

        for (var index = 0; index < lines.Count; index++)
        {
            if (lines[index].Trim().Equals("[options]", StringComparison.OrdinalIgnoreCase))
            {
                optionsIndex = index;
                break;
            }
        }

        if (optionsIndex < 0)
            return "";

        for (var index = optionsIndex + 1; index < lines.Count; index++)
        {
            if (IsTomlSection(lines[index].Trim()))
                break;

            var match = Regex.Match(
                lines[index],
                @"^\s*" + Regex.Escape(key) + @"\s*=\s*(?<value>.+?)\s*$",
                RegexOptions.IgnoreCase);

            if (match.Success)
                return UnquoteTomlValue(match.Groups["value"].Value);
        }

        return "";
    }

    private static List<string> NormalizeLines(string content)
    {
        // Treats CRLF and a lone CR as line breaks. A trailing newline yields a final empty
        // element, so "a\r\nb\r\n" splits into a, b and "" and rejoins unchanged.
        var normalized = content.Replace("\r\n", "\n").Replace("\r", "\n");
        return normalized.Split('\n').ToList();
    }

    private static bool IsTomlSection(string value)
    {
        // Any trimmed line in brackets with at least one character inside counts as a header, so
        // "[[x]]" also ends a section but "[]" does not.
        return value.StartsWith("[") && value.EndsWith("]") && value.Length >= 3;
    }

    private static string EscapeTomlString(string value)
    {
        // Backslashes are escaped first; doing it after the quotes would double the backslash just
        // added for each quote. For example, a"b becomes a\"b.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string UnquoteTomlValue(string value)
    {
        var result = value.Trim();

        // Text from the first space-hash pair on is dropped as an inline comment. Then one
        // matching pair of double or single quotes is removed, and \" and \\ are unescaped, so
        // "a\\b" # note gives a\b.
        var commentIndex = result.IndexOf(" #", StringComparison.Ordinal);

        if (commentIndex >= 0)
            result = result[..commentIndex].Trim();

        if (result.Length >= 2)
        {
            var doubleQuoted = result.StartsWith("\"") && result.EndsWith("\"");
            var singleQuoted = result.StartsWith("'") && result.EndsWith("'");

            if (doubleQuoted || singleQuoted)
                result = result[1..^1];
        }

        return result
            .Replace("\\\"", "\"")
            .Replace("\\\\", "\\");
    }

    private static string? FindRustDeskExecutable()
    {
        // Checks the two Program Files locations first, then each PATH entry in order, and returns
        // the first RustDesk.exe that exists, or null.
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var candidates = new[]
        {
            Path.Combine(programFiles, "RustDesk", "RustDesk.exe"),
            Path.Combine(programFilesX86, "RustDesk", "RustDesk.exe")
        };

        foreach (var candidate in candidates)
        {
            if (File.Exists(candidate))
                return candidate;
        }

        var pathValue = Environment.GetEnvironmentVariable("PATH");

        if (string.IsNullOrWhiteSpace(pathValue))
            return null;

        foreach (var directory in pathValue.Split(Path.PathSeparator))
        {
            // An entry that makes Path.Combine or File.Exists throw is skipped rather than ending
            // the search.
            try
            {
                if (string.IsNullOrWhiteSpace(directory))
                    continue;

                var candidate = Path.Combine(directory.Trim(), "RustDesk.exe");

                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
                // Ignore invalid PATH entries.
            }
        }

        return null;
    }
}
