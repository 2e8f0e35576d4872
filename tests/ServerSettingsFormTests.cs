using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RustDeskConfChg.Tests;

public sealed class ServerSettingsFormTests : IDisposable
{
    /// <summary>
    /// ServerSettingsForm is given no schedule path, so schedule.ini goes beside the test binaries.
    /// </summary>
    private readonly string _schedulePath = Path.Combine(AppContext.BaseDirectory, "schedule.ini");
    /// <summary>
    /// The file that the schtasks stub writes for the task name. Deleted in Dispose, because it is
    /// shared between tests.
    /// </summary>
    private readonly string _taskPath = Path.Combine(TestEnvironment.ConfigHome, "schtasks", "RustDesk Conf.chg auto-return");
    private readonly string _connectPath = Path.Combine(TestEnvironment.NewFolder(), "connect.ini");
    private readonly List<GatewayConfig> _gateways;

    public ServerSettingsFormTests()
    {
        var repository = new GatewayRepository(_connectPath);
        // Two profiles, "Main gateway" and "Backup gateway", with a placeholder key.
        repository.CreateExampleFile();
        _gateways = repository.Load();
    }

    public void Dispose()
    {
        File.Delete(_schedulePath);
        File.Delete(_taskPath);
    }

    [Fact]
    public void EditsAddsAndDeletesProfilesOnCopiesAndSavesConnectIni()
    {
        using var form = new ServerSettingsForm(new GatewayRepository(_connectPath), _gateways);
        form.Show();
        var list = TestEnvironment.Find<ListBox>(form);
        // The first TextBox found is the profile name box.
        var nameBox = TestEnvironment.Find<TextBox>(form);

        nameBox.Text = "Office";
        // The list item follows the name as it is typed.
        Assert.Equal("Office [rust.vendor.example]", list.Items[0].ToString());

        list.SelectedIndex = 1;
        Click(form, "Удалить");
        Click(form, "Добавить");
        nameBox.Text = "Home";
        // The next TextBox after the name box is the rendezvous server of the added profile.
        TestEnvironment.Find<TextBox>(form, box => box != nameBox).Text = "home.example";
        Click(form, "Сохранить");

        Assert.Equal(DialogResult.OK, form.DialogResult);
        // The form edits copies, so the list passed in keeps its names after saving.
        Assert.Equal(["Main gateway", "Backup gateway"], _gateways.Select(gateway => gateway.Name));
        var saved = new GatewayRepository(_connectPath).Load();
        Assert.Equal(["Office", "Home"], saved.Select(gateway => gateway.Name));
        Assert.Equal("home.example", saved[1].RendezvousServer);
        // Renaming keeps the other fields of the edited profile.
        Assert.Equal("INSERT_RUSTDESK_PUBLIC_KEY_HERE", saved[0].Key);
    }

    [Fact]
    public void AutoReturnIsSavedToScheduleIniAndRegisteredAsADailyTask()
    {
        using (var form = new ServerSettingsForm(new GatewayRepository(_connectPath), _gateways))
        {
            form.Show();
            TestEnvironment.Find<CheckBox>(form).Checked = true;
            // Index 1 is "Backup gateway", the second profile.
            TestEnvironment.Find<ComboBox>(form).SelectedIndex = 1;
            TestEnvironment.Find<DateTimePicker>(form).Value = DateTime.Today.AddHours(6).AddMinutes(30);
            Click(form, "Сохранить");
        }

        var settings = new AutoReturnSettingsRepository(_schedulePath).Load();
        Assert.True(settings.Enabled);
        Assert.Equal("Backup gateway", settings.MainProfileName);
        Assert.Equal(new TimeSpan(6, 30, 0), settings.TimeOfDay);
        var task = File.ReadAllLines(_taskPath);
        // The stub's lines hold a daily schedule, an HH:mm start, and the quoted exe path with
        // --apply-main.
        Assert.Equal("schedule=DAILY", task[0]);
        Assert.Equal("start=06:30", task[1]);
        Assert.EndsWith(".exe\" --apply-main", task[2]);

        using (var form = new ServerSettingsForm(new GatewayRepository(_connectPath), _gateways))
        {
            form.Show();
            // A new form reads the saved main profile back from schedule.ini.
            Assert.Equal("Backup gateway", TestEnvironment.Find<ComboBox>(form).Text);
            TestEnvironment.Find<CheckBox>(form).Checked = false;
            Click(form, "Сохранить");
        }

        Assert.False(new AutoReturnSettingsRepository(_schedulePath).Load().Enabled);
        // Disabling auto-return removes the scheduled task.
        Assert.False(File.Exists(_taskPath));
    }

    private static void Click(Form form, string text)
    {
        TestEnvironment.Find<Button>(form, button => button.Text == text).PerformClick();
    }
}
