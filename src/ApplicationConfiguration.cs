using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first window is created, as Program.Main does.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Crisper text and sliders on high‑DPI displays
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
