namespace System.Windows.Forms;

/// <summary>
/// net48 sets high-DPI awareness in the app's configuration, not in code, and has neither this
/// enum nor Application.SetHighDpiMode: these keep Program.ConfigureApplication as written.
/// </summary>
public enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled
}

internal static class HighDpiApplication
{
    extension(Application)
    {
        /// <summary>Changes nothing on net48 and says so by returning false.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
