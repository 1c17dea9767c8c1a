using System.Windows;
using ObmeLor.Models;

namespace ObmeLor;

public partial class MainWindow : Window
{
    public MainWindow(LicenseStatus licenseStatus)
    {
        InitializeComponent();
        ShowLicense(licenseStatus);
    }

    private void ShowLicense(LicenseStatus status)
    {
        LicenseMessageText.Text = status.Message;
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(status.Plan)) details.Add($"Plan: {status.Plan}");
        if (status.ExpiresAtUtc is { } expiresAt) details.Add($"Vence: {expiresAt.ToLocalTime():d}");
        if (status.IsOfflineGracePeriod) details.Add("Sin conexión: periodo de gracia de 72 horas.");
        LicenseDetailsText.Text = string.Join(" · ", details);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // App uses OnExplicitShutdown, so closing the main window has to end the program itself.
        Application.Current.Shutdown();
    }
}
