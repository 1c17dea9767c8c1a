/*
 * Reports three check results on whether the Windows location stack looks usable, and only reads
 * state without changing it. RunAsync first reads policy values from HKLM and the current user's
 * consent value from HKCU. It then queries the lfsvc service through sc.exe and returns the
 * service, policy and app-permission results in that fixed order. EvaluatePolicy builds the policy
 * result from a plain flag, so it can be called without touching the registry. A cancelled caller
 * token propagates from the service query; any other failure there becomes a Warning.
 */
using System.Diagnostics;
using Microsoft.Win32;
using ObmeLor.Models;

namespace ObmeLor.Services.Preflight;

/// <summary>
/// Observa los estados del proveedor de ubicación global y de las políticas
/// corporativas que pueden impedir su uso. Esta etapa no concede permisos ni
/// habilita servicios; sólo lee el estado local.
/// </summary>
public sealed class LocationPolicyProbe : IPreflightProbe
{
    private const string LocationPolicies = @"SOFTWARE\Policies\Microsoft\Windows\LocationAndSensors";
    private const string AppPrivacyPolicies = @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";
    private const string LocationConsent = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

    public string Id => "location";

    public IReadOnlyCollection<PreflightRunScope> Scopes { get; } =
    [
        PreflightRunScope.FirstRun,
        PreflightRunScope.EveryStart,
        PreflightRunScope.OnDemand
    ];

    public async Task<IReadOnlyList<PreflightCheckResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        // Any of these keys may be absent, which yields null; the reads below then treat the
        // setting as not set.
        using var policyKey = Registry.LocalMachine.OpenSubKey(LocationPolicies);
        using var appPrivacyKey = Registry.LocalMachine.OpenSubKey(AppPrivacyPolicies);
        using var consentKey = Registry.CurrentUser.OpenSubKey(LocationConsent);

        // A missing key or value reaches Convert.ToInt32 as null, which gives 0. So only an exact
        // 1 counts as disabled.
        var disabledByPolicy = Convert.ToInt32(policyKey?.GetValue("DisableLocation", 0)) == 1;
        // Only the value 2 is treated as a forced denial. The values 0 and 1, any other number,
        // and a missing value all leave forceDenied false.
        var appLocationPolicy = Convert.ToInt32(appPrivacyKey?.GetValue("LetAppsAccessLocation", 0));
        var forceDenied = appLocationPolicy == 2;
        // An absent key or value gives null, which never equals "Deny", so no denial is inferred.
        // The comparison ignores case, so "deny" also counts.
        var consentValue = consentKey?.GetValue("Value")?.ToString();
        var consentDenied = string.Equals(consentValue, "Deny", StringComparison.OrdinalIgnoreCase);

        // Only Running passes. Any other state, including a failed query, gives Warning, never
        // Blocked, so the service alone cannot block.
        var service = await GetServiceStateAsync("lfsvc", cancellationToken);
        // There are always exactly three results. In the app-permission result, forceDenied takes
        // precedence over consentDenied for the detail and action text, so when both are set the
        // user is pointed to the administrator. When neither is set the status stays Warning,
        // never Pass.
        return
        [
            new PreflightCheckResult(
                "location.service",
                "Location Services",
                service == ServiceState.Running ? PreflightStatus.Pass : PreflightStatus.Warning,
                service.ToString(),
                service == ServiceState.Running
                    ? "El servicio de ubicación está en ejecución."
                    : "No se puede confirmar Location Services activo. WDP no se modifica ni se verifica con este check.",
                service == ServiceState.Running ? "No se requiere acción." : "Revisa Location Services desde Configuración; ObmeLor no lo activa automáticamente.",
                false,
                false),
            EvaluatePolicy(disabledByPolicy),
            new PreflightCheckResult(
                "location.desktop-apps",
                "Permisos de ubicación para apps",
                forceDenied || consentDenied ? PreflightStatus.Blocked : PreflightStatus.Warning,
                forceDenied ? "LetAppsAccessLocation=2" : consentDenied ? "Permiso del usuario: Deny" : "No hay denegación observable",
                forceDenied || consentDenied
                    ? "Las apps no pueden usar la ubicación con la configuración observada."
                    : "El permiso efectivo debe confirmarse con un consumidor independiente en una fase posterior.",
                forceDenied
                    ? "Contacta al administrador para revisar la política."
                    : consentDenied
                        ? "Revisa los permisos de ubicación en Configuración."
                        : "Ejecuta la prueba de consumidor independiente cuando esté disponible.",
                false,
                false)
        ];
    }

    /// <summary>
    /// Evalúa el valor de política sin depender de cada entorno: cuando está
    /// ausente, la ubicación no queda bloqueada localmente.
    /// </summary>
    public static PreflightCheckResult EvaluatePolicy(bool disabledByPolicy)
    {
        // The status depends only on the flag: true gives Blocked with detail DisableLocation=1,
        // and false gives Pass. RunAsync passes false when the value is missing.
        return new PreflightCheckResult(
            "location.policy",
            "Política de ubicación",
            disabledByPolicy ? PreflightStatus.Blocked : PreflightStatus.Pass,
            disabledByPolicy ? "DisableLocation=1" : "No se detectó DisableLocation=1",
            disabledByPolicy
                ? "Una política de la organización desactiva la ubicación."
                : "No se detectó una política local que desactive la ubicación.",
            disabledByPolicy
                ? "Contacta al administrador; ObmeLor no modifica políticas corporativas."
                : "No se requiere acción.",
            false,
            false);
    }

    /// <summary>
    /// Every non-running outcome, including a process that failed to start, collapses into this one
    /// value.
    /// </summary>
    private enum ServiceState { Running, StoppedOrUnavailable }

    private static async Task<ServiceState> GetServiceStateAsync(string serviceName, CancellationToken cancellationToken)
    {
        try
        {
            // Standard output is redirected so the sc query text can be scanned; no shell and no
            // window are used.
            var startInfo = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };
            startInfo.ArgumentList.Add("query");
            startInfo.ArgumentList.Add(serviceName);

            using var process = Process.Start(startInfo);
            // Process.Start can return null when no new process is started, and that is reported
            // as not running.
            if (process is null) return ServiceState.StoppedOrUnavailable;

            // The output is read to the end before waiting for exit, so a child blocked on a full
            // output pipe cannot stall WaitForExitAsync.
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // Running requires both exit code 0 and the word RUNNING somewhere in the output,
            // matched without regard to case.
            return process.ExitCode == 0 && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)
                ? ServiceState.Running
                : ServiceState.StoppedOrUnavailable;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation requested through the caller's token propagates to RunAsync. A
            // cancellation exception not tied to that token falls through to the catch-all below.
            throw;
        }
        catch
        {
            // Any other exception, such as sc.exe failing to start, maps to StoppedOrUnavailable,
            // so the probe reports a Warning instead of throwing.
            return ServiceState.StoppedOrUnavailable;
        }
    }
}
