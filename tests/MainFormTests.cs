using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RustDeskConfChg.Tests;

public sealed class MainFormTests : IDisposable
{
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

        form.Close();
        Assert.False(form.Visible);
        Assert.False(form.IsDisposed);

        form.Show();
        TestEnvironment.Find<Button>(form, button => button.Text == "Отключить").PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ApplyKeepsTheTrayExitClosedUntilItEnds()
    {
        using var form = new MainForm();
        form.Show();
        var trayMenu = (ContextMenuStrip)typeof(MainForm).GetField("_trayMenu", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
        var trayExit = trayMenu.Items.Cast<ToolStripItem>().Single(item => item.Text == "Отключить");
        var status = TestEnvironment.Find<Label>(form, label => label.Text.StartsWith("Текущий сервер"));

        // Answers the confirmation and the result message as soon as each is shown.
        using var timer = new Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
                open.Controls.OfType<Button>().FirstOrDefault(button => button.Text is "Yes" or "OK")?.PerformClick();
        };
        timer.Start();

        TestEnvironment.Find<Button>(form, button => button.Text == "Применить").PerformClick();
        Assert.False(trayExit.Enabled);

        while (status.Text == "Применение конфигурации...")
            Application.DoEvents();

        Assert.Equal("Текущий сервер: office.example", status.Text);
        Assert.True(trayExit.Enabled);
    }
}
