/*
 * Checks that the process runs on Windows with a high enough build and a non-x86 architecture. Off
 * Windows it returns one blocked result; otherwise it returns two results, for version and
 * architecture. RunAsync reads the product name and display version from the registry for the
 * evidence text. It takes each status from the static EvaluateBuild and EvaluateArchitecture and
 * picks its own description and action text from that status. The work is synchronous and returned
 * as a completed task.
 */
using System.Runtime.InteropServices;
using ObmeLor.Models;

namespace ObmeLor.Services.Preflight;

public sealed class WindowsPlatformProbe : IPreflightProbe
{
    public string Id => "windows";
    public Task<IReadOnlyList<PreflightCheckResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult<IReadOnlyList<PreflightCheckResult>>(new[] {
                Blocked("windows.platform","Windows",RuntimeInformation.OSDescription,"ObmeLor requiere Windows.","Usa Windows 10 o Windows 11 de 64 bits.")
            });
        }
        // The key or its values may be missing; each falls back to a placeholder, so the evidence
        // string is always built.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var product = key?.GetValue("ProductName")?.ToString() ?? "Windows";
        var version = key?.GetValue("DisplayVersion")?.ToString() ?? "versión no disponible";
        // The build comes from Environment.OSVersion, not the registry, and alone decides the
        // version status.
        var build = Environment.OSVersion.Version.Build;
        var arch = RuntimeInformation.OSArchitecture;
        var buildCheck = EvaluateBuild(build);
        var architectureCheck = EvaluateArchitecture(arch);
        return Task.FromResult<IReadOnlyList<PreflightCheckResult>>(new[]
        {
            new PreflightCheckResult("windows.version","Windows",buildCheck.Status,
                $"{product} · {version} · build {build}",
                buildCheck.Status == PreflightStatus.Pass ? "La versión cumple el mínimo técnico; requiere prueba real antes de declararla soportada." : "La versión es anterior al mínimo técnico de Windows 10 1809.",
                buildCheck.Status == PreflightStatus.Pass ? "Continúa con las comprobaciones de ubicación." : "Actualiza Windows a build 17763 o posterior.", false, false),
            new PreflightCheckResult("windows.architecture","Arquitectura", architectureCheck.Status, arch.ToString(),
                architectureCheck.Status == PreflightStatus.Pass ? "Arquitectura compatible con los paquetes publicados." : "No hay paquete x86 disponible.",
                architectureCheck.Status == PreflightStatus.Pass ? "No se requiere acción." : "Usa Windows x64 o ARM64.", false, false)
        });
    }
    private static PreflightCheckResult Blocked(string id,string name,string evidence,string description,string action)=>new(id,name,PreflightStatus.Blocked,evidence,description,action,false,false);
    /// <summary>
    /// Pass when the build is at or above
    /// WindowsDevicePortalBootstrapService.MinimumSupportedWindowsBuild, otherwise Blocked; Warning
    /// is never produced here.
    /// </summary>
    public static PreflightCheckResult EvaluateBuild(int build)=>new("windows.version","Windows",build>=WindowsDevicePortalBootstrapService.MinimumSupportedWindowsBuild?PreflightStatus.Pass:PreflightStatus.Blocked,$"build {build}","Comprobación de build mínima.","Actualiza Windows si el build es inferior a 17763.",false,false);
    /// <summary>
    /// Only X86 is blocked, so X64, Arm64 and any other architecture value pass.
    /// </summary>
    public static PreflightCheckResult EvaluateArchitecture(Architecture architecture)=>new("windows.architecture","Arquitectura",architecture!=Architecture.X86?PreflightStatus.Pass:PreflightStatus.Blocked,architecture.ToString(),"Comprobación de arquitectura.","Usa x64 o ARM64 si la arquitectura es x86.",false,false);
    /// <summary>
    /// Registered for installer, first-run, every-start and on-demand runs.
    /// </summary>
    public IReadOnlyCollection<PreflightRunScope> Scopes { get; } = [PreflightRunScope.Installer,PreflightRunScope.FirstRun,PreflightRunScope.EveryStart,PreflightRunScope.OnDemand];
}
