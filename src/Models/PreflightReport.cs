/*
 * Reduces a list of preflight check results to one overall status, with a label, the blocking
 * checks and summary text, all recomputed from Checks on each access.
 */
namespace ObmeLor.Models;

/// <summary>
/// Immutable collection of preflight results.
/// </summary>
public sealed record PreflightReport(DateTimeOffset GeneratedAt, IReadOnlyList<PreflightCheckResult> Checks)
{
    /// <summary>
    /// Blocked outranks Warning, which outranks Pass: one Warning plus one Blocked check gives
    /// Blocked, and an empty list gives Pass.
    /// </summary>
    public PreflightStatus Status =>
        Checks.Any(check => check.Status == PreflightStatus.Blocked)
            ? PreflightStatus.Blocked
            : Checks.Any(check => check.Status == PreflightStatus.Warning)
                ? PreflightStatus.Warning
                : PreflightStatus.Pass;

    public string StatusLabel => Status switch
    {
        PreflightStatus.Pass => "PASS",
        PreflightStatus.Warning => "WARNING",
        _ => "BLOCKED"
    };

    /// <summary>
    /// Builds a new array on each access.
    /// </summary>
    public IReadOnlyList<PreflightCheckResult> BlockingChecks =>
        Checks.Where(check => check.Status == PreflightStatus.Blocked).ToArray();

    public string Summary => Status switch
    {
        PreflightStatus.Pass => "El entorno de ubicación está listo para la comprobación pasiva.",
        PreflightStatus.Warning => "El entorno requiere revisión antes de confirmar ubicación en Windows.",
        _ => "Hay requisitos que bloquean la aplicación de ubicación."
    };
}
