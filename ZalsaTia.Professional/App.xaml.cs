using System.Windows;
using ZalsaTia.Professional.Services;

namespace ZalsaTia.Professional;

/// <summary>
/// Start-up: settings, then the licence gate, then the main window. No StartupUri is set, because
/// the main window is created only once the gate has passed.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settingsService = new SettingsService();
        var settings = settingsService.Load();
        var licenseStatus = await new LicenseService().GetSavedLicenseStatusAsync();

        // A licensed copy may skip the window; an unlicensed one, trial included, always sees it.
        var showLicenseWindow = !licenseStatus.IsValid || !settings.HideLicensedStartupSplash;
        if (showLicenseWindow &&
            new LicenseWindow(settings, settingsService, licenseStatus.IsValid, licenseStatus.Message).ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        // MainWindow loads its own copy of the settings, so what the gate changed is saved first.
        settingsService.Save(settings);

        // When the licence window was shown, the start-up checks are started here once the main
        // window is shown, instead of from its Loaded event.
        var mainWindow = new MainWindow(e.Args.FirstOrDefault(), deferStartupChecks: showLicenseWindow);
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
        if (showLicenseWindow)
        {
            mainWindow.RunDeferredStartupChecks();
        }
    }
}
