using System.Windows;

namespace ObmeLor;

/// <summary>
/// Asks before a problem report is sent; only Enviar sets DialogResult to true, so Cancelar or
/// closing the window refuses.
/// </summary>
public partial class ProblemReportConsentWindow : Window
{
    public ProblemReportConsentWindow()
    {
        InitializeComponent();
    }

    public string UserNotes => NotesTextBox.Text.Trim();

    private void OnSendClicked(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
