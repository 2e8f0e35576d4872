using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RustDeskConfChg.Tests;

public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// MainForm is given no path, so connect.ini goes beside the test binaries, and Dispose deletes
    /// it.
    /// </summary>
    private readonly string _connectPath = Path.Combine(AppContext.BaseDirectory, "connect.ini");

    public MainFormTests()
    {
        File.WriteAllText(TestEnvironment.TomlPath, "rendezvous_server = \"current.example\"\n");
        File.WriteAllText(_connectPath,
            "[Office]\nrendezvous_server=office.example\nrelay_server=r\napi_server=a\nkey=k\n\n" +
            "[Home]\nserver=home.example\nkey=k\n");
    }

    public void Dispose()
    {
        TestEnvironment.StopRustDesk();
        File.Delete(_connectPath);
        File.Delete(TestEnvironment.TomlPath);
        File.Delete(TestEnvironment.TomlPath + ".backup");
    }

    [Fact]
    public void OpensWithProfilesOfConnectIniAndTheCurrentServer()
    {
        using var form = new MainForm();

        var list = TestEnvironment.Find<ListBox>(form);
        // Items read "Name [rendezvous server]", and the old "server" key of Home fills that
        // server.
        Assert.Equal(["Office [office.example]", "Home [home.example]"], list.Items.Cast<object>().Select(item => item.ToString()));
        Assert.Equal(0, list.SelectedIndex);
        Assert.Equal("Текущий сервер: current.example",
            TestEnvironment.Find<Label>(form, label => label.Text.StartsWith("Текущий сервер")).Text);
    }

    [Fact]
    public void UserCloseHidesToTrayAndExitButtonEndsTheProgram()
    {
        using var form = new MainForm();
        form.Show();

        // A user close only hides the form, so it stays undisposed.
        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);

        form.Show();
        // Only the Exit button ends the program and disposes the form.
        TestEnvironment.Find<Button>(form, button => button.Text == "Отключить").PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ApplyKeepsTheTrayExitClosedUntilItEnds()
    {
        using var form = new MainForm();
        form.Show();
        // As under Application.Run, the code after ApplyAsync's await runs on this thread. Mono's
        // controls would otherwise put in a context that posts to the first thread that made one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        var context = new LoopContext();
        SynchronizationContext.SetSynchronizationContext(context);
        // The tray menu is a private field, so renaming _trayMenu breaks this test.
        var trayMenu = (ContextMenuStrip)typeof(MainForm).GetField("_trayMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        var trayExit = trayMenu.Items.Cast<ToolStripItem>().Single(item => item.Text == "Отключить");
        var status = TestEnvironment.Find<Label>(form, label => label.Text.StartsWith("Текущий сервер"));

        // Answers the confirmation and the result message as soon as each is shown.
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        // The dialogs show "Yes" and "OK", so only those buttons are clicked. The main form is
        // skipped.
        timer.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                open.Controls.OfType<Button>().FirstOrDefault(button => button.Text is "Yes" or "OK")?.PerformClick();
        };
        timer.Start();

        TestEnvironment.Find<Button>(form, button => button.Text == "Применить").PerformClick();
        // Checked right after the click, while ApplyAsync is still waiting.
        Assert.False(trayExit.Enabled);

        // Each pass runs at most one posted continuation, until the status leaves the in-progress
        // text.
        while (status.Text == "Применение конфигурации...")
            context.RunNext();

        Assert.Equal("Текущий сервер: office.example", status.Text);
        Assert.True(trayExit.Enabled);
    }

    /// <summary>
    /// Holds what the awaits post until the test runs it on this thread, as the message loop of
    /// Application.Run would.
    /// </summary>
    private sealed class LoopContext : SynchronizationContext
    {
        /// <summary>
        /// A blocking collection lets RunNext wait for posts made from other threads.
        /// </summary>
        private readonly BlockingCollection<Action> _posted = [];

        /// <summary>
        /// Only Post is queued. Send keeps the base behaviour.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => _posted.Add(() => callback(state));

        public void RunNext()
        {
            // Waits up to 1 s, so the caller's loop re-checks the status even when nothing was
            // posted.
            if (_posted.TryTake(out var action, 1000))
                action();
        }
    }
}
