/*
 * Entry point with two modes. With the --apply-main argument it runs headless, applies the
 * scheduled main profile once and exits; otherwise it starts the Windows Forms UI. The headless
 * path reads schedule.ini and connect.ini from the executable's folder and checks each
 * precondition in turn. It reports every outcome only through AppLogger, never through an
 * exception or a window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace RustDeskConfChg;

internal static class Program
{
    private const string ApplyMainArgument = "--apply-main";

    [STAThread]
    private static void Main(string[] args)
    {
        // The flag may appear anywhere in the arguments and matches case-insensitively, e.g.
        // "--APPLY-MAIN".
        if (args.Any(argument => string.Equals(argument, ApplyMainArgument, StringComparison.OrdinalIgnoreCase)))
        {
            RunAutoReturnMode();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

    private static void RunAutoReturnMode()
    {
        try
        {
            var baseDirectory = AppContext.BaseDirectory;
            var gatewayPath = Path.Combine(baseDirectory, "connect.ini");
            var settingsPath = Path.Combine(baseDirectory, "schedule.ini");

            var settingsRepository = new AutoReturnSettingsRepository(settingsPath);
            var settings = settingsRepository.Load();

            if (!settings.Enabled)
            {
                AppLogger.Write("Auto-return skipped: schedule is disabled.");
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.MainProfileName))
            {
                AppLogger.Write("Auto-return failed: main profile is not selected.");
                return;
            }

            var gatewayRepository = new GatewayRepository(gatewayPath);

            if (!gatewayRepository.Exists())
            {
                AppLogger.Write("Auto-return failed: connect.ini was not found.");
                return;
            }

            var profiles = gatewayRepository.Load();

            // Profile names compare case-insensitively; if two share a name, the first in the file
            // is used.
            var mainProfile = profiles.FirstOrDefault(profile =>
                string.Equals(profile.Name, settings.MainProfileName, StringComparison.OrdinalIgnoreCase));

            if (mainProfile == null)
            {
                AppLogger.Write("Auto-return failed: profile \"" + settings.MainProfileName +
                                "\" was not found in connect.ini.");
                return;
            }

            AppLogger.Write($"Auto-return started. Main profile: {mainProfile.Name}; " +
                            $"time: {settings.TimeOfDay:hh\\:mm}.");

            var service = new RustDeskService();
            // Blocks synchronously because this mode has no message loop. GetResult rethrows the
            // original exception rather than an AggregateException, so its message reaches the log
            // below.
            service.ApplyAsync(mainProfile).GetAwaiter().GetResult();

            AppLogger.Write("Auto-return completed successfully: " + mainProfile.Name + ".");
        }
        catch (Exception ex)
        {
            AppLogger.Write("Auto-return ERROR: " + ex.Message);
        }
    }
}
