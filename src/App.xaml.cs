/*
 * Chooses a startup path from the command line. A single elevated argument runs the device portal
 * configuration and exits with its result code. A single session-cleanup argument clears the
 * location override, with retries, and then exits. A single background argument exits after the
 * legacy cleanup. Any other input checks the license, may show the activation dialog, and then
 * opens the main window.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using ObmeLor.Services;

namespace ObmeLor;

public partial class App : Application
{
    /// <summary>
    /// When this is the only argument, the process just clears the location override and exits. It
    /// is matched without regard to case.
    /// </summary>
    internal const string SessionCleanupArgument = "--clear-session-location";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length == 1
            && e.Args[0].Equals(WindowsDevicePortalBootstrapService.ElevatedArgument,
                StringComparison.OrdinalIgnoreCase))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The integer returned by ConfigureElevated becomes the process exit code.
            Shutdown(WindowsDevicePortalBootstrapService.ConfigureElevated());
            return;
        }

        // In explicit mode, closing the activation dialog does not end the app while no main
        // window exists yet. Only Shutdown ends the process.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        if (e.Args.Length == 1
            && e.Args[0].Equals(SessionCleanupArgument, StringComparison.OrdinalIgnoreCase))
        {
            // This is not awaited, because the method calls Shutdown itself in its finally block.
            _ = ClearSessionLocationAndExitAsync();
            return;
        }

        // Runs for both the background and interactive launches, but not for the two argument
        // modes above.
        LegacySessionStateCleanup.RemoveLegacyStartupRegistration();
        if (e.Args.Length == 1
            && e.Args[0].Equals("--background", StringComparison.OrdinalIgnoreCase))
        {
            Shutdown();
            return;
        }

        _ = StartInteractiveAsync();
    }

    /// <summary>
    /// Tries ClearAsync up to six times and waits five seconds after each failure. Six failures
    /// therefore add about 30 seconds of waiting. The finally block still shuts down if an
    /// exception is thrown.
    /// </summary>
    private async Task ClearSessionLocationAndExitAsync()
    {
        try
        {
            using WindowsLocationOverrideService locationOverride = new();
            for (var attempt = 0; attempt < 6; attempt++)
            {
                var result = await locationOverride.ClearAsync();
                if (result.Succeeded)
                    break;

                await Task.Delay(TimeSpan.FromSeconds(5));
            }
        }
        finally
        {
            Shutdown();
        }
    }

    private async Task StartInteractiveAsync()
    {
        try
        {
            using var licenseService = new LicenseService();
            var status = await licenseService.GetStatusAsync();
            if (!status.CanUseApplication)
            {
                // Only expired or invalid licenses clear the location override before activation
                // is offered.
                if (status.State is Models.LicenseState.Expired or Models.LicenseState.Invalid)
                {
                    using var locationOverride = new WindowsLocationOverrideService();
                    await locationOverride.ClearAsync();
                }

                var activation = new LicenseActivationWindow(status);
                var activated = activation.ShowDialog() == true;
                if (!activated)
                {
                    Shutdown();
                    return;
                }

                // Keeps the earlier status if the dialog returned true without setting
                // ActivatedStatus.
                status = activation.ActivatedStatus ?? status;
            }

            var mainWindow = new MainWindow(status);
            MainWindow = mainWindow;
            mainWindow.Show();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Only these two exception types get this message and the problem-report offer before
            // shutdown.
            MessageBox.Show($"ObmeLor no pudo comprobar la licencia comercial. {ex.Message}",
                "ObmeLor Commercial", MessageBoxButton.OK, MessageBoxImage.Error);
            await ProblemReportPrompt.OfferAsync(null, "startup", ex);
            Shutdown();
        }
    }
}
