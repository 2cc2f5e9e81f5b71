using System;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main() {
        // Both settings must be applied before any window exists, so they come before
        // Uninstall.Run.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Uninstall.Run();
    }
}
