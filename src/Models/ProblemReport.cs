namespace ObmeLor.Models;

/// <summary>
/// Problem report. No geolocation data is retained by this model.
/// </summary>
public sealed record ProblemReport(
    Guid InstallationId,
    string Context,
    string Message,
    string AppVersion,
    string WindowsVersion,
    DateTimeOffset ConsentedAtUtc,
    string UserNotes);
