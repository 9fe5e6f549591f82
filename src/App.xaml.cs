using System.Windows;

namespace MetalLauncher;

/// <summary>The program's start: checks the catalogs, clears an earlier update's leftovers and opens the window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        I18n.ValidateCatalogs();
        SelfUpdater.CleanupLeftovers();
        new MainWindow(new LauncherCore(LauncherConfig.Load())).Show();
    }
}
