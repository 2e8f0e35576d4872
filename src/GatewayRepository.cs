/*
 * Reads and writes server profiles in an INI-style file, where each [section] is a profile name
 * followed by key=value lines. Load walks the lines once, keeping the profile being built in a
 * local. It commits that profile through AddIfValid whenever a new section starts and once more at
 * the end. Save writes the same layout back through a temporary file. Unlike the schedule
 * repository, read errors in Load are not caught and reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace RustDeskConfChg;

public sealed class GatewayRepository
{
    private readonly string _filePath;

    public GatewayRepository(string filePath)
    {
        _filePath = filePath;
    }

    public bool Exists()
    {
        return File.Exists(_filePath);
    }

    /// <summary>
    /// Overwrites the target file with two sample profiles using CRLF line endings; their key lines
    /// hold placeholder text meant to be replaced.
    /// </summary>
    public void CreateExampleFile()
    {
        var content =
            "; RustDesk Conf.chg - RustDesk server profiles\r\n" +
            "; Edit profiles in the application using the Settings button.\r\n" +
            "; Copyright 2026 | vendor.example\r\n\r\n" +
            "[Main gateway]\r\n" +
            "rendezvous_server=rust.vendor.example\r\n" +
            "relay_server=rust.vendor.example\r\n" +
            "api_server=https://rust.vendor.example\r\n" +
            "key=INSERT_RUSTDESK_PUBLIC_KEY_HERE\r\n\r\n" +
            "[Backup gateway]\r\n" +
            "rendezvous_server=hbbs-backup.example.com:21116\r\n" +
            "relay_server=hbbr-backup.example.com:21117\r\n" +
            "api_server=https://api-backup.example.com\r\n" +
            "key=INSERT_BACKUP_PUBLIC_KEY_HERE";

        File.WriteAllText(_filePath, content, new UTF8Encoding(false));
    }

    public List<GatewayConfig> Load()
    {
        var result = new List<GatewayConfig>();

        if (!File.Exists(_filePath))
            return result;

        GatewayConfig? current = null;

        foreach (var rawLine in File.ReadAllLines(_filePath, Encoding.UTF8))
        {
            var line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line))
                continue;

            if (line.StartsWith(";") || line.StartsWith("#"))
                continue;

            // Requiring more than two characters keeps "[]" from starting a profile; "[ ]" still
            // does, but it yields an empty name that AddIfValid drops.
            if (line.StartsWith("[") && line.EndsWith("]") && line.Length > 2)
            {
                AddIfValid(result, current);
                current = new GatewayConfig
                {
                    Name = line[1..^1].Trim()
                };

                continue;
            }

            // Key lines before the first section have no profile to attach to and are ignored.
            if (current == null)
                continue;

            var separatorIndex = line.IndexOf('=');

            if (separatorIndex <= 0)
                continue;

            var key = line[..separatorIndex].Trim().ToLowerInvariant();
            var value = line[(separatorIndex + 1)..].Trim();

            // Unknown keys are ignored, and a repeated key overwrites the earlier value.
            switch (key)
            {
                case "rendezvous_server":
                    current.RendezvousServer = value;
                    break;

                case "relay_server":
                    current.RelayServer = value;
                    break;

                case "api_server":
                    current.ApiServer = value;
                    break;

                case "key":
                    current.Key = value;
                    break;

                // Backward compatibility with earlier config format.
                case "server":
                    // The legacy key fills all three addresses, so its position matters: a
                    // rendezvous_server line after it wins, while one before it is overwritten.
                    current.RendezvousServer = value;
                    current.RelayServer = value;
                    current.ApiServer = value;
                    break;
            }
        }

        AddIfValid(result, current);
        return result;
    }

    public void Save(IEnumerable<GatewayConfig> gateways)
    {
        var builder = new StringBuilder();

        builder.AppendLine("; RustDesk Conf.chg - RustDesk server profiles");
        builder.AppendLine("; Copyright 2026 | vendor.example");
        builder.AppendLine();

        // Profiles with blank names are dropped, matching what Load would discard anyway.
        var valid = gateways
            .Where(gateway => !string.IsNullOrWhiteSpace(gateway.Name))
            .ToList();

        for (var index = 0; index < valid.Count; index++)
        {
            var gateway = valid[index];

            builder.AppendLine($"[{Clean(gateway.Name)}]");
            builder.AppendLine($"rendezvous_server={Clean(gateway.RendezvousServer)}");
            builder.AppendLine($"relay_server={Clean(gateway.RelayServer)}");
            builder.AppendLine($"api_server={Clean(gateway.ApiServer)}");
            builder.AppendLine($"key={Clean(gateway.Key)}");

            // Blank lines go only between profiles, so the file ends right after the last key
            // line's newline.
            if (index < valid.Count - 1)
                builder.AppendLine();
        }

        // The content is written in full to a .tmp file before the old file is deleted and
        // replaced, so a failure while writing leaves the previous profiles in place.
        var temporaryFile = _filePath + ".tmp";
        File.WriteAllText(temporaryFile, builder.ToString(), new UTF8Encoding(false));

        if (File.Exists(_filePath))
            File.Delete(_filePath);

        File.Move(temporaryFile, _filePath);
    }

    private static void AddIfValid(List<GatewayConfig> target, GatewayConfig? config)
    {
        if (config == null)
            return;

        if (string.IsNullOrWhiteSpace(config.Name))
            return;

        target.Add(config);
    }

    /// <summary>
    /// Strips CR and LF so a value cannot inject a new section or key line, then trims.
    /// </summary>
    private static string Clean(string value)
    {
        return (value ?? "").Replace("\r", "").Replace("\n", "").Trim();
    }
}
