/*
 * After an error, asks the user for consent before sending a problem report. Only on acceptance
 * does it build a report with the installation ID, a context string, a shortened error message,
 * and the app and OS versions. It then tells the user whether sending worked.
 */
using System.Windows;
using ObmeLor.Models;

namespace ObmeLor.Services;

public static class ProblemReportPrompt
{
    public static async Task OfferAsync(Window? owner, string context, Exception exception)
    {
        var consent = new ProblemReportConsentWindow();
        if (owner is not null) consent.Owner = owner;
        // A dialog result of false or null means the user declined, and nothing is built or sent.
        if (consent.ShowDialog() is not true) return;

        var report = new ProblemReport(
            ProblemReportInstallationId.GetOrCreate(),
            context,
            Sanitize(exception.Message),
            typeof(ProblemReportPrompt).Assembly.GetName().Version?.ToString() ?? "unknown",
            Environment.OSVersion.VersionString,
            DateTimeOffset.UtcNow,
            consent.UserNotes);

        try
        {
            using var service = new ProblemReportService();
            var sent = await service.TrySendAsync(report);
            MessageBox.Show(owner, sent ? "El reporte fue enviado. Gracias por ayudarnos a mejorar ObmeLor." : "El reporte no pudo enviarse en este momento. No se transmitió información.", "ObmeLor", MessageBoxButton.OK, sent ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch
        {
            MessageBox.Show(owner, "El reporte no pudo enviarse en este momento. No se transmitió información.", "ObmeLor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Keeps only the first 500 characters, so a 620-character message is cut to 500.
    /// </summary>
    private static string Sanitize(string message) => message.Length <= 500 ? message : message[..500];
}
