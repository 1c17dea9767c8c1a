/*
 * Activation dialog that hands a usable status back to its caller through ActivatedStatus and a
 * true DialogResult. It keeps one LicenseService for its whole lifetime and disposes it when the
 * window closes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Models;
using ObmeLor.Services;

namespace ObmeLor;

public partial class LicenseActivationWindow : Window
{
    private readonly LicenseService _licenseService = new();
    /// <summary>
    /// Stops a second activation from starting while one is still being awaited.
    /// </summary>
    private bool _activating;

    public LicenseStatus? ActivatedStatus { get; private set; }

    public LicenseActivationWindow(LicenseStatus initialStatus)
    {
        InitializeComponent();
        StatusText.Text = initialStatus.Message;
    }

    private async void OnActivateClicked(object sender, RoutedEventArgs e)
    {
        if (_activating) return;

        _activating = true;
        ActivateButton.IsEnabled = false;
        LicenseCodeTextBox.IsEnabled = false;
        StatusText.Text = "Activando de forma segura para este equipo…";

        try
        {
            var status = await _licenseService.ActivateAsync(LicenseCodeTextBox.Text);
            if (status.CanUseApplication)
            {
                ActivatedStatus = status;
                // Setting DialogResult closes the dialog, but the finally block still runs first.
                DialogResult = true;
                return;
            }

            // A refused activation shows the service message and leaves the dialog open for
            // another attempt.
            StatusText.Text = status.Message;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            StatusText.Text = $"No se pudo preparar la activación: {ex.Message}";
        }
        finally
        {
            _activating = false;
            ActivateButton.IsEnabled = true;
            LicenseCodeTextBox.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _licenseService.Dispose();
        base.OnClosed(e);
    }
}
