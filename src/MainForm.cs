/*
 * Builds the main window that lists connection profiles read from connect.ini in the application
 * folder, shows the current server and applies a chosen profile through RustDeskService. The
 * constructor creates the repository, lays out the controls, sets up the tray icon and then loads
 * the profiles, creating an example file first if none exists. A user close is cancelled and
 * turned into hiding to the tray, while ExitApplication and a Windows shutdown let the form close;
 * OnFormClosed then removes and disposes the tray resources. While a profile is being applied
 * asynchronously, SetBusy disables the controls and the tray exit item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RustDeskConfChg;

/// <summary>
/// Compact main window with an INI configuration file,
/// system tray icon and application logging.
/// Form client size: 450×350.
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Wraps connect.ini and is also handed to ServerSettingsForm, so edits made there and reloads
    /// here use the same file.
    /// </summary>
    private readonly GatewayRepository _repository;
    /// <summary>
    /// Supplies the current server text for the status label and carries out the apply step.
    /// </summary>
    private readonly RustDeskService _rustDeskService = new();

    private readonly ListBox _gatewayList = new();
    private readonly Button _refreshButton = new();
    private readonly Button _settingsButton = new();
    private readonly Button _applyButton = new();
    private readonly Button _minimizeButton = new();
    private readonly Button _exitButton = new();
    private readonly Label _statusLabel = new();
    private readonly ProgressBar _progressBar = new();
    private readonly NotifyIcon _trayIcon = new();
    private readonly ContextMenuStrip _trayMenu = new();

    /// <summary>
    /// Icon taken from the executable, kept in a field so OnFormClosed can dispose it; stays null
    /// when extraction yields nothing.
    /// </summary>
    private Icon? _applicationIcon;
    /// <summary>
    /// Kept so SetBusy can disable the tray exit item during an apply. It is set in
    /// InitializeTrayIcon during construction, before any apply can start, which is why SetBusy
    /// dereferences it without a null check.
    /// </summary>
    private ToolStripItem? _trayExitItem;
    /// <summary>
    /// Set only by ExitApplication and read by MainFormClosing, where it lets the close go through
    /// instead of hiding to the tray.
    /// </summary>
    private bool _allowExit;
    /// <summary>
    /// Last list loaded from connect.ini; the list box holds these same objects, and the settings
    /// dialog receives this list.
    /// </summary>
    private List<GatewayConfig> _gateways = [];

    public MainForm()
    {
        var connectionFile = Path.Combine(AppContext.BaseDirectory, "connect.ini");
        _repository = new GatewayRepository(connectionFile);

        // The interface must exist before LoadGateways runs, because loading fills _gatewayList
        // and _statusLabel.
        InitializeInterface();
        InitializeTrayIcon();

        FormClosing += MainFormClosing;

        LoadGateways(showCreatedMessage: true);
    }

    /// <summary>
    /// Creates the system tray icon and its context menu.
    /// </summary>
    private void InitializeTrayIcon()
    {
        // ExtractAssociatedIcon can return null, so the branch below falls back to the stock
        // application icon.
        _applicationIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        if (_applicationIcon != null)
        {
            Icon = _applicationIcon;
            _trayIcon.Icon = _applicationIcon;
        }
        else
        {
            Icon = SystemIcons.Application;
            _trayIcon.Icon = SystemIcons.Application;
        }

        _trayMenu.Items.Add("Открыть", null, (_, _) => RestoreFromTray());
        _trayMenu.Items.Add(new ToolStripSeparator());
        // Add returns the created item; it is stored so SetBusy can toggle it.
        _trayExitItem = _trayMenu.Items.Add("Отключить", null, (_, _) => ExitApplication());

        _trayIcon.Text = "RustDesk Conf.chg";
        _trayIcon.ContextMenuStrip = _trayMenu;
        // The tray icon is visible from startup, not only after the window is hidden.
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    /// <summary>
    /// Hides the main window to the system tray.
    /// </summary>
    private void MinimizeToTray()
    {
        // Hiding and removing the taskbar entry leaves the tray icon as the only way back; the
        // balloon tip is requested with a 2000 ms timeout.
        Hide();
        ShowInTaskbar = false;
        _trayIcon.Visible = true;

        _trayIcon.ShowBalloonTip(
            2000,
            "RustDesk Conf.chg",
            "Программа свёрнута в системный трей.",
            ToolTipIcon.Info);
    }

    /// <summary>
    /// Restores the main window from the system tray.
    /// </summary>
    private void RestoreFromTray()
    {
        // Normal state is set after Show because the window may have been minimized by the
        // minimize button rather than hidden to the tray.
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Exits the application and removes the tray icon.
    /// </summary>
    private void ExitApplication()
    {
        // The flag must be set before Close, because Close raises FormClosing, which checks it.
        _allowExit = true;
        _trayIcon.Visible = false;
        Close();
    }

    private void MainFormClosing(object? sender, FormClosingEventArgs eventArgs)
    {
        if (_allowExit || eventArgs.CloseReason == CloseReason.WindowsShutDown)
        {
            return;
        }

        // Other close reasons, such as an application exit call or a task manager close, are not
        // cancelled and let the form close.
        if (eventArgs.CloseReason == CloseReason.UserClosing)
        {
            eventArgs.Cancel = true;
            MinimizeToTray();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs eventArgs)
    {
        // The icon is hidden before disposal so it leaves the notification area straight away.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayMenu.Dispose();
        _applicationIcon?.Dispose();
        base.OnFormClosed(eventArgs);
    }

    /// <summary>
    /// Loads the logo shown in the application header.
    /// Returns <see langword="null"/> if logo.png is absent or cannot be read;
    /// the caller then falls back to the vector logo.
    /// </summary>
    private static Image? LoadHeaderLogo()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "logo.png");
            if (!File.Exists(path))
            {
                return null;
            }

            // Image.FromStream needs its stream for the image's lifetime; copying into a new
            // Bitmap lets both the stream and the source image be disposed here.
            using var stream = File.OpenRead(path);
            using var source = Image.FromStream(stream);
            return new Bitmap(source);
        }
        catch
        {
            // Any read or decode failure yields null, which selects the vector logo instead of
            // failing startup.
            return null;
        }
    }

    private void InitializeInterface()
    {
        Text = "RustDesk Conf.chg";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = true;
        ClientSize = new Size(450, 350);
        BackColor = Color.FromArgb(240, 240, 240);
        Font = new Font("Segoe UI", 9F);

        var headerLogo = LoadHeaderLogo();

        Control logoControl;
        if (headerLogo is null)
        {
            // Fallback: vector logo.
            logoControl = new LogoControl
            {
                Location = new Point(22, 18),
                Size = new Size(44, 44)
            };
        }
        else
        {
            logoControl = new PictureBox
            {
                Image = headerLogo,
                Location = new Point(18, 13),
                Size = new Size(54, 54),
                SizeMode = PictureBoxSizeMode.Zoom
            };
        }

        var titleLabel = new Label
        {
            Text = "RustDesk Conf.chg",
            Font = new Font("Segoe UI Semibold", 16F),
            ForeColor = Color.FromArgb(0, 120, 215),
            Location = new Point(76, 19),
            Size = new Size(330, 30)
        };

        var subtitleLabel = new Label
        {
            Text = "Переключатель конфигураций RustDesk",
            ForeColor = Color.DimGray,
            Location = new Point(78, 48),
            Size = new Size(330, 20)
        };

        var profilesLabel = new Label
        {
            Text = "Доступные профили:",
            Location = new Point(22, 85),
            Size = new Size(300, 20)
        };

        _gatewayList.Location = new Point(22, 108);
        _gatewayList.Size = new Size(406, 112);
        _gatewayList.BorderStyle = BorderStyle.FixedSingle;
        // The Apply button follows the selection, enabled only while a profile is selected.
        _gatewayList.SelectedIndexChanged += (_, _) => UpdateButtons();

        _statusLabel.Location = new Point(22, 230);
        _statusLabel.Size = new Size(406, 39);
        _statusLabel.ForeColor = Color.FromArgb(33, 150, 243);
        _statusLabel.Text = "Текущий сервер: загрузка…";
        _statusLabel.AutoEllipsis = true;

        _refreshButton.Text = "Обновить";
        _refreshButton.Location = new Point(22, 280);
        _refreshButton.Size = new Size(70, 30);
        // Refresh passes false so an example file recreated here raises no message box.
        _refreshButton.Click += (_, _) => LoadGateways(showCreatedMessage: false);

        _settingsButton.Text = "Настройки";
        _settingsButton.Location = new Point(98, 280);
        _settingsButton.Size = new Size(75, 30);
        _settingsButton.Click += SettingsButtonClick;

        _applyButton.Text = "Применить";
        _applyButton.Location = new Point(179, 280);
        _applyButton.Size = new Size(65, 30);
        _applyButton.BackColor = Color.FromArgb(0, 150, 96);
        _applyButton.ForeColor = Color.White;
        _applyButton.FlatStyle = FlatStyle.Flat;
        _applyButton.Click += ApplyButtonClick;

        _minimizeButton.Text = "Свернуть";
        _minimizeButton.Location = new Point(250, 280);
        _minimizeButton.Size = new Size(88, 30);
        // Minimizes to the taskbar; only a user close hides the window to the tray.
        _minimizeButton.Click += (_, _) => WindowState = FormWindowState.Minimized;

        _exitButton.Text = "Отключить";
        _exitButton.Location = new Point(344, 280);
        _exitButton.Size = new Size(84, 30);
        _exitButton.BackColor = Color.FromArgb(220, 80, 80);
        _exitButton.ForeColor = Color.White;
        _exitButton.FlatStyle = FlatStyle.Flat;
        _exitButton.Click += (_, _) => ExitApplication();

        _progressBar.Location = new Point(22, 322);
        _progressBar.Size = new Size(406, 8);
        _progressBar.Visible = false;

        Controls.AddRange(
        [
            logoControl,
            titleLabel,
            subtitleLabel,
            profilesLabel,
            _gatewayList,
            _statusLabel,
            _refreshButton,
            _settingsButton,
            _applyButton,
            _minimizeButton,
            _exitButton,
            _progressBar
        ]);
    }

    /// <summary>
    /// Ensures the file exists, reloads the profiles, refills the list, selects the first entry,
    /// refreshes the status text and button state; any failure is logged and reported, and the list
    /// is not reset on that path.
    /// </summary>
    private void LoadGateways(bool showCreatedMessage)
    {
        try
        {
            if (!_repository.Exists())
            {
                _repository.CreateExampleFile();

                if (showCreatedMessage)
                {
                    MessageBox.Show(
                        "Файл connect.ini не найден.\n\n" +
                        "Рядом с программой создан пример файла.",
                        "RustDesk Conf.chg",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }

            _gateways = _repository.Load();

            // BeginUpdate and EndUpdate suppress redrawing while the items are replaced one by
            // one.
            _gatewayList.BeginUpdate();
            _gatewayList.Items.Clear();

            foreach (var gateway in _gateways)
            {
                // With no DisplayMember set, the list box shows each profile through its ToString.
                _gatewayList.Items.Add(gateway);
            }

            _gatewayList.EndUpdate();

            // An empty file leaves nothing selected, so UpdateButtons then disables Apply.
            if (_gatewayList.Items.Count > 0)
            {
                _gatewayList.SelectedIndex = 0;
            }

            _statusLabel.ForeColor = Color.FromArgb(0, 120, 215);
            _statusLabel.Text = $"Текущий сервер: {_rustDeskService.GetCurrentServer()}";

            UpdateButtons();
        }
        catch (Exception exception)
        {
            AppLogger.Write($"ERROR loading connect.ini: {exception.Message}");

            MessageBox.Show(
                $"Не удалось загрузить connect.ini:\n{exception.Message}",
                "Ошибка",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void UpdateButtons()
    {
        _applyButton.Enabled = _gatewayList.SelectedItem is GatewayConfig;
    }

    private void SettingsButtonClick(object? sender, EventArgs eventArgs)
    {
        // The dialog is given the current list; profiles are reloaded from the file only when it
        // closes with OK.
        using var settingsForm = new ServerSettingsForm(_repository, _gateways);

        if (settingsForm.ShowDialog(this) == DialogResult.OK)
        {
            LoadGateways(showCreatedMessage: false);
        }
    }

    /// <summary>
    /// Confirms with the user, locks the window, awaits the apply and reports the result; async
    /// void suits an event handler, and the try block catches failures from the apply.
    /// </summary>
    private async void ApplyButtonClick(object? sender, EventArgs eventArgs)
    {
        if (_gatewayList.SelectedItem is not GatewayConfig gateway)
        {
            return;
        }

        var answer = MessageBox.Show(
            $"Применить профиль «{gateway.Name}»?\n\n" +
            "RustDesk будет остановлен, конфигурация изменена, после чего RustDesk будет запущен снова.",
            "Подтверждение",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (answer != DialogResult.Yes)
        {
            return;
        }

        SetBusy(true);

        try
        {
            _statusLabel.ForeColor = Color.DarkOrange;
            _statusLabel.Text = "Применение конфигурации...";

            // Awaiting keeps the window responsive during the stop, rewrite and restart, and the
            // code after it resumes on the UI thread, so the labels can be updated directly.
            var message = await _rustDeskService.ApplyAsync(gateway);

            _statusLabel.ForeColor = Color.Green;
            // The status shows the applied profile's RendezvousServer rather than re-reading the
            // current server.
            _statusLabel.Text = $"Текущий сервер: {gateway.RendezvousServer}";

            MessageBox.Show(
                message,
                "RustDesk Conf.chg",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            _statusLabel.ForeColor = Color.Red;
            _statusLabel.Text = "Ошибка применения конфигурации";

            // The error message includes the log path so the user can find details of the failure.
            MessageBox.Show(
                $"Конфигурация не была применена:\n\n{exception.Message}\n\n" +
                $"Журнал:\n{AppLogger.LogPath}",
                "Ошибка",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on both success and failure, so the window is always unlocked afterwards.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Switching busy on or off toggles every button, the list and the tray exit item together;
    /// with busy false, Apply is enabled even when nothing is selected.
    /// </summary>
    private void SetBusy(bool busy)
    {
        UseWaitCursor = busy;
        _gatewayList.Enabled = !busy;
        _refreshButton.Enabled = !busy;
        _settingsButton.Enabled = !busy;
        _applyButton.Enabled = !busy;
        _minimizeButton.Enabled = !busy;
        _exitButton.Enabled = !busy;
        _trayExitItem!.Enabled = !busy;
        _progressBar.Visible = busy;
        // Marquee animates without progress values; Blocks restores the normal style once the bar
        // is hidden.
        _progressBar.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
    }
}
