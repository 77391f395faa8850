/*
 * Starts the app in one of two modes. With a --uninstall argument it runs a cleanup, reports the
 * result and exits without the main window. Otherwise it shows a consent dialog on first run,
 * initializes the services and shows the main window. Consent is kept only as the presence of a
 * marker file, which both paths check. Unhandled exceptions are reported in message boxes rather
 * than closing the app silently.
 */
using System.IO;
using System.Windows;
using PriveLix.Services;

namespace PriveLix;

public partial class App : Application
{
    /// <summary>
    /// Only the file's existence is checked; the "1" written into it is never read back.
    /// </summary>
    private static string ConsentPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveLix", "consent");

    private static bool ConsentGiven() => File.Exists(ConsentPath);

    private static void SaveConsent()
    {
        // The PriveLix folder may not exist yet on first run, and WriteAllText would fail without
        // it.
        Directory.CreateDirectory(Path.GetDirectoryName(ConsentPath)!);
        File.WriteAllText(ConsentPath, "1");
    }

    private void OnAppStartup(object sender, StartupEventArgs e)
    {
        // App-driven uninstaller: run full cleanup, then exit without showing
        // the main window.
        if (e.Args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
        {
            RunUninstall();
            Shutdown();
            return;
        }
        // First-run consent gate.
        if (!ConsentGiven())
        {
            var consent = new ConsentWindow();
            // ShowDialog returns bool?, so closing the dialog without a button gives null and
            // counts as a decline.
            var accepted = consent.ShowDialog() == true;
            if (!accepted)
            {
                Shutdown();
                return;
            }
            // Written only after acceptance, so a declined run asks again on the next launch.
            SaveConsent();
        }
        // Started only after the consent gate above.
        TelemetryService.Initialize();
        LicenseService.Initialize();
        UninstallService.RegisterUninstallEntry();
        // Explicit shutdown (App.xaml) kept the consent dialog's closing from ending the app; from
        // here on, closing the main window does.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        new MainWindow().Show();
    }

    private static void RunUninstall()
    {
        if (ConsentGiven())
        {
            // Telemetry is initialized only if consent was recorded on an earlier run.
            TelemetryService.Initialize();
        }
        TelemetryService.Track("stretch_uninstall_run", new { source = "uninstall" });

        var displayService = new DisplayService();
        var edid = new EdidOverrideService();
        var nv = new NvCustomDisplayService();
        // Initialization failures are ignored so the cleanup below still runs with whatever state
        // the services reached.
        try
        {
            displayService.Initialize();
            edid.Initialize(displayService.PrimaryDeviceName);
            nv.Initialize(displayService.PrimaryDeviceString);
        }
        catch
        {
        }

        // The result is a flag for complete removal plus detail text, which is both logged and
        // shown to the user.
        var (allRemoved, detail) = UninstallService.RunCleanup(displayService, edid, nv, restoreWidth: true);
        Log.Line($"uninstall: ok={allRemoved} detail={detail}");

        UninstallService.DeleteLocalAppData();

        // ProcessPath can be null, so a bare file name is shown instead.
        var exe = Environment.ProcessPath ?? "PriveLix.exe";
        var openFolder = MessageBox.Show(
            $"PriveLix removed its custom resolutions, registry entries and settings.\n\n"
            + (allRemoved ? "" : $"Some items could not be removed:\n{detail}\n\n")
            + $"The app file itself can now be deleted:\n{exe}\n\n"
            + "Open its folder now?",
            "PriveLix uninstall",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (openFolder == MessageBoxResult.Yes)
        {
            UninstallService.OpenExeFolder();
        }
    }

    public App()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Covers exceptions outside the dispatcher; these cannot be marked handled, so this only
        // reports them.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                MessageBox.Show(
                    $"An unexpected error occurred:\n\n{(e.ExceptionObject as Exception)?.Message}",
                    "PriveLix",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
            }
        };
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        MessageBox.Show(
            $"An unexpected error occurred:\n\n{e.Exception.Message}",
            "PriveLix",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
        // Marking the exception handled keeps the app running after the user dismisses the error.
        e.Handled = true;
    }
}
