using System.Windows.Forms;

namespace RustDeskConfChg;

/// <summary>
/// Application-wide start-up settings, the net48 counterpart of the class that newer Windows
/// Forms templates generate.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Turns on visual styles and GDI+ text rendering; call it before the first form is created.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
