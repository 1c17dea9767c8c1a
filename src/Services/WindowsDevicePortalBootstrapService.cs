/*
 * Makes sure Windows Device Portal is set up before a location is applied. The normal instance
 * checks readiness and, if setup is needed, relaunches itself elevated and polls that process
 * until it ends. The elevated instance sets registry values, installs the Windows capability if it
 * is missing, configures the webmanagement service and sets its credentials. The child rewrites a
 * JSON progress file at each stage for the parent to show, and its exit code (0, 10, 20, 30 or 40)
 * becomes the parent's message; for 30 the parent also reads the child's diagnostic file. Each
 * instance deletes leftover files from earlier attempts when it begins.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace ObmeLor.Services;

/// <summary>
/// Two-process setup: the normal instance relaunches this executable elevated with
/// ElevatedArgument, and the elevated instance runs ConfigureElevated. The two talk only through
/// the exit code and two files under the ObmeLor Logs folders.
/// </summary>
public static class WindowsDevicePortalBootstrapService {
    /// <summary>
    /// Command-line switch the relaunched process receives; the entry point must route it to
    /// ConfigureElevated.
    /// </summary>
    public const string ElevatedArgument = "--configure-windows-location";
    public const int MinimumSupportedWindowsBuild = 17763;

    /// <summary>
    /// Exit codes returned by ConfigureElevated and matched in EnsureConfiguredAsync; 0 means
    /// success, and both sides must keep these values in step.
    /// </summary>
    const int NotElevatedExitCode = 10;
    const int ServiceDidNotStartExitCode = 20;
    const int ConfigurationFailedExitCode = 30;
    const int RestartRequiredExitCode = 40;
    const string DeveloperModeRegistryPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppModelUnlock";
    const string DevicePortalRegistryPath =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\WebManagement\Service";
    const string WebManagementServiceRegistryPath =
        @"SYSTEM\CurrentControlSet\Services\webmanagement";

    /// <summary>
    /// Non-elevated entry point. It returns a result and reports progress rather than throwing;
    /// cancellation during the wait surfaces as OperationCanceledException, which the catch filters
    /// below do not handle.
    /// </summary>
    public static async Task<DevicePortalBootstrapResult> EnsureConfiguredAsync(
        IProgress<DevicePortalBootstrapProgress>? progress = null,
        CancellationToken cancellationToken = default) {
        if (!OperatingSystem.IsWindows() ||
            Environment.OSVersion.Version.Build < MinimumSupportedWindowsBuild) {
            return new DevicePortalBootstrapResult(
                false,
                "ObmeLor requiere Windows 10 versión 1809 (build 17763) o posterior.");
        }

        // Fast path: no elevation prompt when credentials, both registry flags and a running
        // WebManagement process are already present.
        if (IsReady()) {
            progress?.Report(CreateProgress(
                100,
                "Windows Device Portal está preparado.",
                "No se requiere configuración adicional.",
                TimeSpan.Zero));
            return new DevicePortalBootstrapResult(
                true,
                "Windows Device Portal está preparado.");
        }

        // The relaunch needs the current executable's path; a missing or deleted file stops here
        // before any UAC prompt.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)) {
            return new DevicePortalBootstrapResult(
                false,
                "No se pudo localizar el ejecutable para solicitar permisos de administrador.");
        }

        try {
            // Removes a snapshot left by an earlier run so the wait loop does not show stale
            // stages before the child writes its own.
            ClearProgress();
            progress?.Report(CreateProgress(
                5,
                "Solicitando autorización de administrador",
                "Acepta la confirmación de Windows para continuar.",
                TimeSpan.Zero));

            // ShellExecute with the "runas" verb is what raises the UAC prompt; a cancelled prompt
            // makes Process.Start throw Win32Exception, handled below.
            var startInfo = new ProcessStartInfo(executablePath) {
                UseShellExecute = true,
                Verb = "runas"
            };
            startInfo.ArgumentList.Add(ElevatedArgument);

            // Process.Start can return null instead of throwing, which is reported as a plain
            // failure.
            using var process = Process.Start(startInfo);
            if (process is null) {
                return new DevicePortalBootstrapResult(
                    false,
                    "Windows no pudo iniciar la configuración automática.");
            }

            await WaitForElevatedConfigurationAsync(process, progress, cancellationToken);
            // An exit code of 0 is not enough: readiness is checked again from this process before
            // success is reported.
            if (process.ExitCode == 0 && IsReady()) {
                progress?.Report(CreateProgress(
                    100,
                    "Configuración completada",
                    "Windows Device Portal está listo para aplicar una ubicación.",
                    TimeSpan.Zero));
                return new DevicePortalBootstrapResult(
                    true,
                    "Windows Device Portal fue configurado automáticamente.");
            }

            // Turns the child's exit code into a message; any code not listed, such as a crash
            // code, is shown as a number.
            var message = process.ExitCode switch {
                NotElevatedExitCode =>
                    "La configuración necesita una cuenta con permisos de administrador.",
                ServiceDidNotStartExitCode =>
                    "Windows instaló el componente, pero el servicio Device Portal no pudo iniciarse. Reinicia Windows y vuelve a abrir ObmeLor.",
                RestartRequiredExitCode =>
                    "Windows instaló el componente Device Portal y necesita reiniciarse para terminar. Reinicia la PC y vuelve a abrir ObmeLor.",
                ConfigurationFailedExitCode => BuildConfigurationFailureMessage(),
                _ => $"Windows no pudo completar la configuración (código {process.ExitCode})."
            };
            return new DevicePortalBootstrapResult(false, message);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223) {
            // Error 1223 is the cancelled elevation prompt, so progress drops back to 0 and the
            // user may simply retry.
            progress?.Report(CreateProgress(
                0,
                "Configuración pendiente",
                "La confirmación de administrador fue cancelada. Puedes intentarlo de nuevo.",
                TimeSpan.Zero));
            return new DevicePortalBootstrapResult(
                false,
                "El usuario canceló la autorización de administrador.");
        }
        catch (Exception exception) when (
            exception is Win32Exception || exception is InvalidOperationException) {
            // Other launch or process failures keep their exception text; any other exception type
            // propagates to the caller.
            return new DevicePortalBootstrapResult(
                false,
                "No se pudo completar la configuración automática: " + exception.Message);
        }
    }

    /// <summary>
    /// Polls the elevated process every 500 ms, turning its latest file snapshot into progress
    /// events until it exits.
    /// </summary>
    static async Task WaitForElevatedConfigurationAsync(
        Process process,
        IProgress<DevicePortalBootstrapProgress>? progress,
        CancellationToken cancellationToken) {
        var stopwatch = Stopwatch.StartNew();
        BootstrapProgressSnapshot? lastSnapshot = null;
        while (!process.HasExited) {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing or unreadable file (for example one read mid-write) yields null, so the
            // previous snapshot is kept instead of flashing back to the default text.
            lastSnapshot = ReadProgress() ?? lastSnapshot;
            var elapsed = stopwatch.Elapsed;
            // After 10 minutes the detail is replaced by a "still working" notice and the flag is
            // set, while the child's title and percent stay.
            var takingLonger = elapsed >= TimeSpan.FromMinutes(10);
            var title = lastSnapshot?.Title ?? "Esperando confirmación de administrador";
            var detail = lastSnapshot?.Detail ??
                "Acepta la ventana de Windows para iniciar la configuración.";
            if (takingLonger) {
                detail =
                    "La configuración sigue trabajando. Windows puede descargar componentes; no cierres ObmeLor ni reinicies mientras termina.";
            }
            // Before the child has written anything, the bar sits at 5%, matching the value
            // reported just before launch.
            progress?.Report(CreateProgress(
                lastSnapshot?.Percent ?? 5,
                title,
                detail,
                elapsed,
                takingLonger));
            await Task.Delay(TimeSpan.FromMilliseconds(500), cancellationToken);
        }

        // Runs once HasExited is true; it lets ExitCode be read safely afterwards.
        await process.WaitForExitAsync(cancellationToken);
    }

    /// <summary>
    /// Every reported percent is clamped to 0–100, so 120 becomes 100 and -5 becomes 0.
    /// </summary>
    static DevicePortalBootstrapProgress CreateProgress(
        int percent,
        string title,
        string detail,
        TimeSpan elapsed,
        bool takingLongerThanExpected = false) =>
        new(Math.Clamp(percent, 0, 100), title, detail, elapsed, takingLongerThanExpected);

    /// <summary>
    /// Parent-side reader for the snapshot written by WriteProgress; any I/O or JSON error counts
    /// as "no update".
    /// </summary>
    static BootstrapProgressSnapshot? ReadProgress() {
        try {
            return File.Exists(ProgressPath)
                ? JsonSerializer.Deserialize<BootstrapProgressSnapshot>(
                    File.ReadAllText(ProgressPath))
                : null;
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// Child-side writer. It creates the Logs folder when needed and overwrites the whole file, so
    /// only the latest stage is ever visible.
    /// </summary>
    static void WriteProgress(int percent, string title, string detail) {
        try {
            var directory = Path.GetDirectoryName(ProgressPath);
            if (!string.IsNullOrWhiteSpace(directory)) {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(new BootstrapProgressSnapshot(
                Math.Clamp(percent, 0, 100),
                title,
                detail,
                DateTimeOffset.UtcNow));
            File.WriteAllText(ProgressPath, json);
        }
        catch {
            // Progress reporting must never block the bootstrap itself.
        }
    }

    static void ClearProgress() {
        try {
            if (File.Exists(ProgressPath)) {
                File.Delete(ProgressPath);
            }
        }
        catch {
            // Best effort only.
        }
    }

    /// <summary>
    /// JSON shape shared by WriteProgress and ReadProgress; renaming a member changes the file
    /// format on both sides at once.
    /// </summary>
    sealed record BootstrapProgressSnapshot(
        int Percent,
        string Title,
        string Detail,
        DateTimeOffset UpdatedAtUtc);

    const string DiagnosticFileName = "windows-device-portal-setup.txt";
    const string ProgressFileName = "windows-device-portal-setup-progress.json";

    /// <summary>
    /// Used only for exit code 30; the diagnostic text begins with the timestamp WriteDiagnostic
    /// put in front of it.
    /// </summary>
    static string BuildConfigurationFailureMessage() {
        var diagnostic = ReadDiagnostic();
        if (!string.IsNullOrWhiteSpace(diagnostic)) {
            return "Windows no pudo preparar Device Portal: " + diagnostic;
        }

        return
            "Windows no pudo preparar Device Portal. Revisa Windows Update y vuelve a intentarlo.";
    }

    /// <summary>
    /// The diagnostic file is read back by the non-elevated instance, so like the progress file it
    /// lives in CommonApplicationData, which both instances resolve to the same folder even when
    /// another administrator account approves the elevation.
    /// </summary>
    static string DiagnosticPath =>
        Path.Combine(
            AppDataPaths.CommonRoot,
            "Logs",
            DiagnosticFileName);

    /// <summary>
    /// Same shared folder as the diagnostic file, so the parent can read what the elevated child
    /// writes.
    /// </summary>
    static string ProgressPath =>
        Path.Combine(
            AppDataPaths.CommonRoot,
            "Logs",
            ProgressFileName);

    /// <summary>
    /// Returns null when the file is absent, unreadable or empty after trimming, which selects the
    /// generic message.
    /// </summary>
    static string? ReadDiagnostic() {
        try {
            return File.Exists(DiagnosticPath) ? File.ReadAllText(DiagnosticPath).Trim() : null;
        }
        catch {
            return null;
        }
    }

    /// <summary>
    /// Overwrites rather than appends, so only the last diagnostic of a run survives, prefixed with
    /// a round-trip ("O") local timestamp.
    /// </summary>
    static void WriteDiagnostic(string message) {
        try {
            var directory = Path.GetDirectoryName(DiagnosticPath);
            if (!string.IsNullOrWhiteSpace(directory)) {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(
                DiagnosticPath,
                $"{DateTimeOffset.Now:O} {message}");
        }
        catch {
            // Diagnostic logging is best-effort and must never block setup.
        }
    }

    static void ClearDiagnostic() {
        try {
            if (File.Exists(DiagnosticPath)) {
                File.Delete(DiagnosticPath);
            }
        }
        catch {
            // Best effort only.
        }
    }

    /// <summary>
    /// Ready means credentials exist (both environment variables set, or a stored credential), both
    /// registry flags equal 1, and a WebManagement process is running right now.
    /// </summary>
    static bool IsReady() {
        var environmentCredentialsReady =
            !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("BELRIMEX_WDP_USERNAME")) &&
            !string.IsNullOrWhiteSpace(
                Environment.GetEnvironmentVariable("BELRIMEX_WDP_PASSWORD"));
        // The environment variables take precedence, so the credential store is read only when
        // either variable is missing or blank.
        if (!environmentCredentialsReady && WindowsCredentialStore.Read() is null) {
            return false;
        }

        using var developerModeKey = Registry.LocalMachine.OpenSubKey(DeveloperModeRegistryPath);
        using var devicePortalKey = Registry.LocalMachine.OpenSubKey(DevicePortalRegistryPath);
        // A missing key or value counts as 0, so a machine that was never configured reads as not
        // ready.
        var developerModeReady = Convert.ToInt32(
            developerModeKey?.GetValue("AllowDevelopmentWithoutDevLicense", 0)) == 1;
        var devicePortalReady = Convert.ToInt32(
            devicePortalKey?.GetValue("UseDefaultAuthorizer", 0)) == 1;
        // A zero timeout makes WaitForWebManagement check exactly once without sleeping.
        return developerModeReady && devicePortalReady && WaitForWebManagement(TimeSpan.Zero);
    }

    /// <summary>
    /// Elevated entry point. It never throws: every failure becomes a diagnostic and an exit code
    /// for the parent to read.
    /// </summary>
    public static int ConfigureElevated() {
        ClearDiagnostic();
        ClearProgress();
        try {
            WriteProgress(
                8,
                "Verificando permisos",
                "Comprobando requisitos de Windows.");
            // Repeats the parent's version check, since this path can be entered directly with the
            // switch.
            if (!OperatingSystem.IsWindows() ||
                Environment.OSVersion.Version.Build < MinimumSupportedWindowsBuild) {
                WriteDiagnostic(
                    $"Versión no compatible: Windows build {Environment.OSVersion.Version.Build}. " +
                    $"Se requiere build {MinimumSupportedWindowsBuild} o posterior.");
                return ConfigurationFailedExitCode;
            }

            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // The relaunch can start without an administrator token, for example when elevation is
            // declined by policy; registry writes under HKLM would fail then.
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) {
                WriteDiagnostic("La instancia elevada no recibió permisos de administrador.");
                return NotElevatedExitCode;
            }

            WriteProgress(
                18,
                "Activando Developer Mode",
                "Habilitando la configuración requerida por Windows.");

            // Returns whether any registry value had to change, or throws if policy blocks the
            // values.
            var policyChanged = EnableDeveloperModeAndPortal();
            WriteProgress(
                35,
                "Instalando componentes de Windows",
                "Windows puede tardar varios minutos mientras prepara Device Portal.");

            var componentsChanged = EnsureDeveloperModeComponents();
            // On builds below 22000 a policy change also requires a restart before the service is
            // configured; on newer builds setup continues.
            var serviceRestartRequired = Environment.OSVersion.Version.Build < 22000 &&
                                         policyChanged;
            // Setup stops here with 40 when a restart is needed; credentials are set on the next
            // run once the components and policy are in place.
            if (componentsChanged || serviceRestartRequired) {
                WriteProgress(
                    100,
                    "Se requiere reiniciar Windows",
                    "Reinicia la PC y vuelve a abrir ObmeLor para finalizar.");
                WriteDiagnostic("Windows instaló o activó Device Portal y solicitó un reinicio antes de configurar credenciales.");
                return RestartRequiredExitCode;
            }

            // An existing stored credential is reused when it fits WebManagement's rules;
            // otherwise a new one is generated.
            var credential = WindowsCredentialStore.Read();
            if (credential is null || !IsDevicePortalCredentialCompatible(credential)) {
                credential = GenerateCredential();
            }

            WriteProgress(
                58,
                "Configurando Windows Device Portal",
                "Preparando el servicio webmanagement.");
            // Setting automatic start is mandatory; start and stop below are optional because the
            // waits that follow check the actual process state.
            RunRequired("sc.exe", "config", "webmanagement", "start=", "auto");
            RunOptional("sc.exe", "start", "webmanagement");
            // Starts the service once and waits up to 12 s, then stops it; only the stop wait's
            // result is checked.
            WaitForWebManagement(TimeSpan.FromSeconds(12));
            RunOptional("sc.exe", "stop", "webmanagement");
            // The credential tool runs with the service stopped; if the process is still alive
            // after 20 s, the code asks for a restart instead.
            if (!WaitForWebManagementStopped(TimeSpan.FromSeconds(20))) {
                WriteDiagnostic("El servicio webmanagement no terminó de detenerse para actualizar sus credenciales.");
                return RestartRequiredExitCode;
            }

            var webManagement = Path.Combine(
                Environment.SystemDirectory,
                "WebManagement.exe");
            WriteProgress(
                76,
                "Protegiendo acceso local",
                "Guardando credenciales de Device Portal.");

            // The username and password are passed as separate arguments; ArgumentList quotes each
            // one.
            var exitCode = Run(
                webManagement,
                "-Credentials",
                credential.Username,
                credential.Password);
            // One retry after 1.5 s for a transient failure.
            if (exitCode != 0) {
                Thread.Sleep(1_500);
                exitCode = Run(
                    webManagement,
                    "-Credentials",
                    credential.Username,
                    credential.Password);
            }

            // On builds below 22000, one more attempt is made with the service running, but only
            // if its process actually appeared within 12 s.
            if (exitCode != 0 && Environment.OSVersion.Version.Build < 22000) {
                RunOptional("sc.exe", "start", "webmanagement");
                if (WaitForWebManagement(TimeSpan.FromSeconds(12))) {
                    exitCode = Run(
                        webManagement,
                        "-Credentials",
                        credential.Username,
                        credential.Password);
                }
            }

            // Thrown into the catch below, which records it as exit code 30 with this text in the
            // diagnostic.
            if (exitCode != 0) {
                throw new InvalidOperationException(
                    $"WebManagement.exe no pudo guardar las credenciales (código {exitCode}). " +
                    "Reinicia Windows y vuelve a intentarlo.");
            }

            RunOptional("sc.exe", "start", "webmanagement");
            WriteProgress(
                91,
                "Verificando Windows Device Portal",
                "Confirmando que el servicio quedó disponible.");
            // Final check that the service is running; the no-argument overload waits 12 s,
            // matching the diagnostic text.
            if (!WaitForWebManagement()) {
                WriteDiagnostic("El servicio webmanagement no apareció como iniciado después de 12 segundos.");
                return ServiceDidNotStartExitCode;
            }

            // The credential is saved only after the service is confirmed running, so a failed
            // attempt leaves the stored credential unchanged.
            WindowsCredentialStore.Write(credential.Username, credential.Password);
            WriteProgress(
                100,
                "Configuración completada",
                "Windows Device Portal está listo.");
            return 0;
        }
        catch (Exception exception) {
            // Any exception, including the component and policy errors, resets progress to 0 and
            // records type, message, OS version and architecture.
            WriteProgress(
                0,
                "Configuración pendiente",
                "Windows no pudo completar este intento. Revisa el mensaje en ObmeLor.");
            WriteDiagnostic(
                $"{exception.GetType().Name}: {exception.Message} " +
                $"Windows {Environment.OSVersion.Version}; {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}.");
            return ConfigurationFailedExitCode;
        }
    }

    /// <summary>
    /// Returns true when the capability had to be installed and a restart is expected, false when
    /// it was already present or installed cleanly.
    /// </summary>
    static bool EnsureDeveloperModeComponents() {
        using var serviceKey = Registry.LocalMachine.OpenSubKey(WebManagementServiceRegistryPath);
        var webManagementPath = Path.Combine(Environment.SystemDirectory, "WebManagement.exe");
        // The capability counts as present only when both the service registry key and the
        // executable exist.
        if (serviceKey is not null && File.Exists(webManagementPath)) {
            return false;
        }

        var dism = Path.Combine(Environment.SystemDirectory, "dism.exe");
        var exitCode = Run(
            dism,
            "/Online",
            "/Add-Capability",
            "/CapabilityName:Tools.DeveloperMode.Core~~~~0.0.1.0",
            "/NoRestart");
        // Only exit codes 0 and 3010 are accepted; any other code throws and ends as exit code 30.
        switch (exitCode) {
            case 0:
            case 3010:
                using (var installedKey =
                           Registry.LocalMachine.OpenSubKey(WebManagementServiceRegistryPath)) {
                    var installed = installedKey is not null && File.Exists(webManagementPath);
                    // Worked cases: 3010 gives true; 0 with service and executable now present
                    // gives false; 0 with either still missing gives true.
                    return exitCode == 3010 || !installed;
                }
            default:
                throw new InvalidOperationException(
                    $"dism.exe terminó con el código {exitCode}.");
        }
    }

    /// <summary>
    /// Sets the Developer Mode flag and three Device Portal flags to DWORD 1, writing only values
    /// that differ, and reports whether anything was written.
    /// </summary>
    static bool EnableDeveloperModeAndPortal() {
        var changed = false;
        // CreateSubKey opens the key or creates it; the null checks keep a missing handle from
        // throwing here, and the check below catches it instead.
        using (var developerModeKey = Registry.LocalMachine.CreateSubKey(
                   DeveloperModeRegistryPath,
                   writable: true)) {
            var current = Convert.ToInt32(
                developerModeKey?.GetValue("AllowDevelopmentWithoutDevLicense", 0));
            if (current != 1) {
                developerModeKey?.SetValue(
                    "AllowDevelopmentWithoutDevLicense",
                    1,
                    RegistryValueKind.DWord);
                changed = true;
            }
        }

        using (var devicePortalKey = Registry.LocalMachine.CreateSubKey(
                   DevicePortalRegistryPath,
                   writable: true)) {
            var useDynamicPorts = Convert.ToInt32(
                devicePortalKey?.GetValue("UseDynamicPorts", 0));
            var current = Convert.ToInt32(
                devicePortalKey?.GetValue("UseDefaultAuthorizer", 0));
            var meansEnableAuthorizers = Convert.ToInt32(
                devicePortalKey?.GetValue(
                    "UseDefaultAuthorizerMeansEnableAuthorizers",
                    0));
            if (useDynamicPorts != 1) {
                devicePortalKey?.SetValue(
                    "UseDynamicPorts",
                    1,
                    RegistryValueKind.DWord);
                changed = true;
            }

            if (current != 1) {
                devicePortalKey?.SetValue(
                    "UseDefaultAuthorizer",
                    1,
                    RegistryValueKind.DWord);
                changed = true;
            }

            if (meansEnableAuthorizers != 1) {
                devicePortalKey?.SetValue(
                    "UseDefaultAuthorizerMeansEnableAuthorizers",
                    1,
                    RegistryValueKind.DWord);
                changed = true;
            }
        }

        // Re-reading through fresh handles detects values that policy overrides or reverts after
        // the write.
        using var verificationDeveloperModeKey =
            Registry.LocalMachine.OpenSubKey(DeveloperModeRegistryPath);
        using var verificationDevicePortalKey =
            Registry.LocalMachine.OpenSubKey(DevicePortalRegistryPath);
        var developerModeApplied = Convert.ToInt32(
            verificationDeveloperModeKey?.GetValue(
                "AllowDevelopmentWithoutDevLicense",
                0)) == 1;
        var devicePortalApplied = Convert.ToInt32(
            verificationDevicePortalKey?.GetValue(
                "UseDefaultAuthorizer",
                0)) == 1;
        // Only the Developer Mode flag and UseDefaultAuthorizer are verified; a mismatch raises
        // the organisation-policy error.
        if (!developerModeApplied || !devicePortalApplied) {
            throw new InvalidOperationException(
                "Una directiva de la organización impidió habilitar Developer Mode o Device Portal. " +
                "El administrador debe autorizar App Package Deployment y Windows Device Portal.");
        }

        return changed;
    }

    static bool WaitForWebManagement() {
        return WaitForWebManagement(TimeSpan.FromSeconds(12));
    }

    /// <summary>
    /// Checks for a process named WebManagement every 250 ms until the deadline, so a 12 s timeout
    /// allows about 48 checks.
    /// </summary>
    static bool WaitForWebManagement(TimeSpan timeout) {
        var deadline = DateTime.UtcNow + timeout;
        do {
            var processes = Process.GetProcessesByName("WebManagement");
            try {
                if (processes.Length > 0) {
                    return true;
                }
            }
            finally {
                // Process handles from GetProcessesByName are disposed on every pass, including
                // the one that returns true.
                foreach (var process in processes) {
                    process.Dispose();
                }
            }

            // A zero timeout means a single check without sleeping.
            if (timeout == TimeSpan.Zero) {
                return false;
            }

            Thread.Sleep(250);
        } while (DateTime.UtcNow < deadline);

        return false;
    }

    /// <summary>
    /// Mirror of WaitForWebManagement that succeeds once no WebManagement process is left; it has
    /// no zero-timeout shortcut.
    /// </summary>
    static bool WaitForWebManagementStopped(TimeSpan timeout) {
        var deadline = DateTime.UtcNow + timeout;
        do {
            var processes = Process.GetProcessesByName("WebManagement");
            try {
                if (processes.Length == 0) {
                    return true;
                }
            }
            finally {
                foreach (var process in processes) {
                    process.Dispose();
                }
            }

            Thread.Sleep(250);
        } while (DateTime.UtcNow < deadline);

        return false;
    }

    /// <summary>
    /// Builds a fixed username and a password made of a fixed prefix plus 48 hex characters from 24
    /// random bytes, 58 characters in all.
    /// </summary>
    static StoredCredential GenerateCredential() {
        var secretBytes = RandomNumberGenerator.GetBytes(24);
        try {
            var password = "Belrimex1!" + Convert.ToHexString(secretBytes);
            return new StoredCredential("obmelor", password);
        }
        finally {
            // Clears the random bytes once the hex string has been made; the password string
            // itself is not cleared.
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// A reused credential must have a username of only ASCII letters or digits and a password of
    /// at least 12 characters with no CR, LF or colon; generated ones always pass.
    /// </summary>
    static bool IsDevicePortalCredentialCompatible(StoredCredential credential) {
        if (string.IsNullOrWhiteSpace(credential.Username) ||
            string.IsNullOrWhiteSpace(credential.Password)) {
            return false;
        }

        if (!credential.Username.All(char.IsAsciiLetterOrDigit)) {
            return false;
        }

        return credential.Password.Length >= 12 &&
               credential.Password.IndexOfAny(['\r', '\n', ':']) < 0;
    }

    /// <summary>
    /// Throws with the tool's file name and exit code when the tool does not return 0.
    /// </summary>
    static void RunRequired(string fileName, params string[] arguments) {
        var exitCode = Run(fileName, arguments);
        if (exitCode != 0) {
            throw new InvalidOperationException(
                $"{Path.GetFileName(fileName)} terminó con el código {exitCode}.");
        }
    }

    /// <summary>
    /// Runs a tool and ignores its exit code; failures surface later through process-state checks.
    /// </summary>
    static void RunOptional(string fileName, params string[] arguments) {
        Run(fileName, arguments);
    }

    /// <summary>
    /// Runs a tool without a shell or window and blocks until it exits, returning its exit code; it
    /// throws only if the process cannot be started.
    /// </summary>
    static int Run(string fileName, params string[] arguments) {
        var startInfo = new ProcessStartInfo(fileName) {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"No se pudo iniciar {fileName}.");
        process.WaitForExit();
        return process.ExitCode;
    }
}
