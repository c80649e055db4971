/*
 * Configures Windows Forms visual styles, GDI-based text rendering and per-monitor DPI awareness
 * before any window exists.
 */
using System.Windows.Forms;

namespace App.Activation;

internal static partial class Program
{
    public static void ConfigureApplication()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
