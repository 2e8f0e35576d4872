using System;
using System.IO;
using System.Linq;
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
        File.Delete(_connectPath);
        File.Delete(TestEnvironment.TomlPath);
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
}
