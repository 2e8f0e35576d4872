using System;
using System.IO;
using System.Linq;
using Xunit;

namespace RustDeskConfChg.Tests;

/// <summary>
/// The rules of connect.ini and schedule.ini that the main window and --apply-main rest on.
/// </summary>
public sealed class RepositoryTests
{
    private readonly string _folder = TestEnvironment.NewFolder();

    [Fact]
    public void ConnectIniSkipsCommentsStrayKeysAndNamelessSectionsAndReadsTheOldServerKey()
    {
        var path = Path.Combine(_folder, "connect.ini");
        // Skipped: keys before any section, ";" and "#" lines, "[]" and "[  ]" with their keys,
        // and "=no key". "[ First ]" is trimmed and "KEY" matches "key".
        File.WriteAllText(path,
            "key=before any section\n; [Commented]\n# hash comment\n[]\nkey=in empty header\n" +
            "[ First ]\nserver=old.example\nrelay_server=relay.example\n=no key\nKEY=k1\n" +
            "[  ]\nkey=nameless\n[Second]\nrelay_server=r2\nserver=s2\n");

        var profiles = new GatewayRepository(path).Load();

        Assert.Equal(["First", "Second"], profiles.Select(profile => profile.Name));
        // The old "server" key also fills ApiServer when no api_server is given.
        Assert.Equal(("old.example", "relay.example", "old.example", "k1"),
            (profiles[0].RendezvousServer, profiles[0].RelayServer, profiles[0].ApiServer, profiles[0].Key));
        // "server" sets the relay too and the later line wins: First keeps relay.example, and
        // Second's server=s2 overwrites r2.
        Assert.Equal("s2", profiles[1].RelayServer);
    }

    [Fact]
    public void ConnectIniSaveDropsNamelessProfilesAndLineBreaks()
    {
        var repository = new GatewayRepository(Path.Combine(_folder, "connect.ini"));

        // A whitespace-only name is dropped. CR and LF are stripped from values, so "[Injected]"
        // cannot start a section.
        repository.Save(
        [
            new GatewayConfig { Name = " ", Key = "lost" },
            new GatewayConfig { Name = "One", RendezvousServer = "a\r\n[Injected]", Key = "k" }
        ]);

        var profile = Assert.Single(repository.Load());
        Assert.Equal(("One", "a[Injected]", "k"), (profile.Name, profile.RendezvousServer, profile.Key));
    }

    [Fact]
    public void ScheduleIniKeepsDefaultsForBadValuesAndTheLastOfDuplicateKeys()
    {
        var path = Path.Combine(_folder, "schedule.ini");
        var repository = new AutoReturnSettingsRepository(path);
        // A missing file loads as disabled.
        Assert.False(repository.Load().Enabled);

        // Keys match regardless of case, and the last duplicate wins. A ";" after a value stays
        // part of it, and only "true" enables.
        File.WriteAllText(path,
            "; enabled=true\nENABLED=yes\nmain_profile=First\nMain_Profile = Backup ; note\ntime=7:30\n");
        var settings = repository.Load();

        Assert.False(settings.Enabled);
        Assert.Equal("Backup ; note", settings.MainProfileName);
        // "7:30" is not accepted and leaves the 23:00 default.
        Assert.Equal(new TimeSpan(23, 0, 0), settings.TimeOfDay);

        // Save rejects 24:00 and later.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            repository.Save(new AutoReturnSettings { TimeOfDay = TimeSpan.FromHours(24) }));
        // The newline is stripped, so the name cannot add an "enabled" line.
        repository.Save(new AutoReturnSettings { Enabled = true, MainProfileName = "A\nenabled=false", TimeOfDay = new TimeSpan(7, 5, 0) });
        settings = repository.Load();
        Assert.Equal((true, "Aenabled=false", new TimeSpan(7, 5, 0)), (settings.Enabled, settings.MainProfileName, settings.TimeOfDay));
    }
}
