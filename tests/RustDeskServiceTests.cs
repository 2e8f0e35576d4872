using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RustDeskConfChg.Tests;

public sealed class RustDeskServiceTests : IDisposable
{
    private static readonly GatewayConfig Backup = new()
    {
        Name = "Backup",
        RendezvousServer = "hbbs.example:21116",
        RelayServer = "hbbr.example:21117",
        ApiServer = "https://api.example",
        Key = "KEY=="
    };

    private readonly string _tomlPath = TestEnvironment.TomlPath;

    public void Dispose()
    {
        TestEnvironment.StopRustDesk();
        File.Delete(_tomlPath);
        File.Delete(_tomlPath + ".backup");
    }

    [Fact]
    public async Task ApplyStopsRustDeskRewritesTheTomlAndStartsItAgain()
    {
        const string old = "rendezvous_server = \"old.example\"\nnat_type = 1\n";
        File.WriteAllText(_tomlPath, old);
        // A stub RustDesk that the apply must stop and then start again.
        using var running = Process.Start(Path.Combine(TestEnvironment.StubsFolder, "RustDesk.exe"))!;

        // Surrounding spaces are trimmed from what is written and verified.
        var padded = Backup.Clone();
        padded.ApiServer = " https://api.example ";
        var message = await new RustDeskService().ApplyAsync(padded);

        Assert.Equal("Profile \"Backup\" was applied successfully.", message);
        Assert.True(running.HasExited);
        // The old process has exited, and a new one with a different id runs.
        Assert.Contains(Process.GetProcessesByName("RustDesk"), process => process.Id != running.Id);
        Assert.Equal(old, File.ReadAllText(_tomlPath + ".backup"));
        // The top-level rendezvous_server is replaced in place and other lines are kept. A missing
        // [options] section is appended with its four keys in this order, double-quoted, with no
        // final newline.
        Assert.Equal(
            "rendezvous_server = \"hbbs.example:21116\"\nnat_type = 1\n\n[options]\n" +
            "custom-rendezvous-server = \"hbbs.example:21116\"\nrelay-server = \"hbbr.example:21117\"\n" +
            "api-server = \"https://api.example\"\nkey = \"KEY==\"",
            File.ReadAllText(_tomlPath));
        // GetCurrentServer reads the top-level rendezvous_server that was just written.
        Assert.Equal("hbbs.example:21116", new RustDeskService().GetCurrentServer());
    }

    [Fact]
    public async Task ReplacesKeysInTheirOwnSectionAndKeepsCrlf()
    {
        // CRLF endings, single quotes and a trailing "# note", plus a [peer] section whose
        // same-named keys must not change.
        File.WriteAllText(_tomlPath,
            "enc_id = 'x'\r\n[options]\r\nkey = 'old'\r\nrelay-server='old' # note\r\n" +
            "[peer]\r\nrendezvous_server = 'peer.example'\r\napi-server = 'peer'\r\n");

        await new RustDeskService().ApplyAsync(Backup);

        // rendezvous_server goes in before the first section. Keys in [options] are rewritten in
        // place, and missing ones are added at its end before [peer]. CRLF is kept throughout.
        Assert.Equal(
            "enc_id = 'x'\r\nrendezvous_server = \"hbbs.example:21116\"\r\n[options]\r\nkey = \"KEY==\"\r\n" +
            "relay-server = \"hbbr.example:21117\"\r\ncustom-rendezvous-server = \"hbbs.example:21116\"\r\n" +
            "api-server = \"https://api.example\"\r\n[peer]\r\nrendezvous_server = 'peer.example'\r\napi-server = 'peer'\r\n",
            File.ReadAllText(_tomlPath));
    }

    [Fact]
    public async Task RefusesAProfileThatCannotBeWrittenAndLeavesTheTomlAlone()
    {
        const string old = "rendezvous_server = \"old.example\"\n";
        File.WriteAllText(_tomlPath, old);
        var service = new RustDeskService();

        var empty = Backup.Clone();
        empty.Key = " ";
        // A whitespace-only key is refused before any backup or write.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApplyAsync(empty));
        Assert.Equal("RustDesk public key is empty.", error.Message);
        Assert.False(File.Exists(_tomlPath + ".backup"));
        Assert.Equal(old, File.ReadAllText(_tomlPath));
    }
}
