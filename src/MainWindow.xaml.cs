using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ObmeLor.Models;
using ObmeLor.Services;
using ObmeLor.Services.Preflight;

namespace ObmeLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively; the same options post points
    /// to the page and read its click messages.
    /// </summary>
    private static readonly JsonSerializerOptions MapJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly LicenseService _licenseService = new();
    private readonly LocationSimulatorService _simulator = new();
    private readonly WindowsLocationOverrideService _locationOverride = new();
    private readonly OpenStreetMapGeocodingService _geocoding = new();
    private readonly DispatcherTimer _licenseTimer = new() { Interval = LicenseService.OnlineValidationInterval };
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Set while a licence check runs; the timer keeps ticking during the await, and without this
    /// flag checks would overlap.
    /// </summary>
    private bool _checkingLicense;

    public MainWindow(LicenseStatus licenseStatus)
    {
        InitializeComponent();
        ShowLicense(licenseStatus);
        TimeZoneComboBox.ItemsSource = TimeZoneInfo.GetSystemTimeZones();
        // Stays null when no system zone has the local Id; OnApplyClicked then falls back to
        // TimeZoneInfo.Local.
        TimeZoneComboBox.SelectedItem = TimeZoneComboBox.Items.Cast<TimeZoneInfo>()
            .FirstOrDefault(zone => zone.Id == TimeZoneInfo.Local.Id);
        // CoreWebView2 does not exist yet, so only the text is filled; the map gets the point on
        // NavigationCompleted.
        ShowCurrentLocation();
        _licenseTimer.Tick += OnLicenseTimerTick;
        _licenseTimer.Start();
        // Both handlers start in this order, but the map setup begins once the checks first await,
        // so the two interleave.
        Loaded += async (_, _) => await RunActionAsync("startup-checks", PrepareWindowsAsync);
        Loaded += async (_, _) => await RunActionAsync("map", ShowMapAsync);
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

    /// <summary>
    /// Runs the EveryStart preflight probes; only when nothing blocks does the automatic Device
    /// Portal setup follow, and a blocked report keeps Apply off.
    /// </summary>
    private async Task PrepareWindowsAsync()
    {
        IPreflightProbe[] probes = [new WindowsPlatformProbe(), new LocationPolicyProbe()];
        var checks = new List<PreflightCheckResult>();
        // Only probes declaring EveryStart run, one at a time; closing the window cancels the one
        // in progress.
        foreach (var probe in probes.Where(probe => probe.Scopes.Contains(PreflightRunScope.EveryStart)))
        {
            checks.AddRange(await probe.RunAsync(_closing.Token));
        }

        var report = new PreflightReport(DateTimeOffset.Now, checks);
        PreflightSummaryText.Text = $"{report.StatusLabel}: {report.Summary}";
        PreflightChecksList.ItemsSource = report.Checks;
        ApplyButton.IsEnabled = report.Status != PreflightStatus.Blocked;
        if (report.Status == PreflightStatus.Blocked)
        {
            SetupResultText.Text = "La configuración automática espera a que se resuelvan los requisitos bloqueantes.";
            return;
        }

        // Progress<T> is created on the UI thread, so each step is posted back there before
        // touching the controls.
        var progress = new Progress<DevicePortalBootstrapProgress>(step =>
        {
            SetupProgressBar.Value = step.Percent;
            SetupTitleText.Text = step.Title;
            SetupDetailText.Text = step.Detail;
        });
        var result = await WindowsDevicePortalBootstrapService.EnsureConfiguredAsync(progress, _closing.Token);
        SetupResultText.Text = result.Message;
    }

    private void ShowCurrentLocation()
    {
        var current = _simulator.Current;
        LatitudeTextBox.Text = current.Latitude.ToString(CultureInfo.InvariantCulture);
        LongitudeTextBox.Text = current.Longitude.ToString(CultureInfo.InvariantCulture);
        // Up to six decimals with trailing zeros dropped, e.g. 40.41680012 shows as 40.4168.
        CurrentLocationText.Text = string.Create(CultureInfo.InvariantCulture,
            $"{current.Name} ({current.Latitude:0.######}, {current.Longitude:0.######})");
        MapView.CoreWebView2?.PostWebMessageAsJson(
            JsonSerializer.Serialize(new MapPoint(current.Latitude, current.Longitude), MapJsonOptions));
    }

    /// <summary>
    /// Shows the local Leaflet map from the Map folder beside the program, or the list of missing
    /// files in its place.
    /// </summary>
    private async Task ShowMapAsync()
    {
        var mapFolder = Path.Combine(AppContext.BaseDirectory, "Map");
        try
        {
            // Throws FileNotFoundException naming every missing asset; that message replaces the
            // map.
            MapAssetCatalog.EnsureComplete(mapFolder);
        }
        catch (FileNotFoundException exception)
        {
            MapView.Visibility = Visibility.Collapsed;
            MapMessageText.Text = exception.Message;
            MapMessageText.Visibility = Visibility.Visible;
            return;
        }

        await MapView.EnsureCoreWebView2Async();
        MapView.CoreWebView2.SetVirtualHostNameToFolderMapping("obmelor.map", mapFolder, CoreWebView2HostResourceAccessKind.DenyCors);
        // Handlers are attached before Navigate so the first load already receives the current
        // point.
        MapView.CoreWebView2.WebMessageReceived += OnMapClicked;
        MapView.CoreWebView2.NavigationCompleted += (_, _) => ShowCurrentLocation();
        MapView.CoreWebView2.Navigate("https://obmelor.map/map.html");
    }

    private async void OnMapClicked(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        await RunActionAsync("map-point", async () =>
        {
            var point = JsonSerializer.Deserialize<MapPoint>(e.WebMessageAsJson, MapJsonOptions)!;
            var place = await _geocoding.ReverseGlobalAsync(point.Latitude, point.Longitude, _closing.Token);
            SetLocation(point.Latitude, point.Longitude, place?.DisplayName);
        });
    }

    private async void OnSearchClicked(object sender, RoutedEventArgs e)
    {
        SearchMessageText.Text = string.Empty;
        await RunActionAsync("address-search", async () =>
        {
            var results = await _geocoding.SearchGlobalAsync(SearchTextBox.Text, _closing.Token);
            SearchResultsList.ItemsSource = results;
            SearchMessageText.Text = results.Count == 0 ? "No se encontraron resultados." : string.Empty;
        });
    }

    private void OnSearchResultSelected(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResultsList.SelectedItem is AddressSearchResult result)
        {
            SetLocation(result.Latitude, result.Longitude, result.DisplayName);
        }
    }

    /// <summary>
    /// A rejected position leaves the current location as it was and shows why.
    /// </summary>
    private void SetLocation(double latitude, double longitude, string? name = null)
    {
        try
        {
            _simulator.SetLocation(latitude, longitude, name: name ?? string.Empty);
            LocationMessageText.Text = string.Empty;
        }
        catch (ArgumentOutOfRangeException exception)
        {
            LocationMessageText.Text = exception.Message;
        }

        // Runs on both paths, so after a rejected position the boxes and map return to the kept
        // location.
        ShowCurrentLocation();
    }

    private void OnUseCoordinatesClicked(object sender, RoutedEventArgs e)
    {
        // Only '.' is accepted as the decimal separator; "40,4168" fails here in any culture.
        if (!double.TryParse(LatitudeTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude) ||
            !double.TryParse(LongitudeTextBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
        {
            LocationMessageText.Text = "Escribe la latitud y la longitud con punto decimal, por ejemplo 40.4168.";
            return;
        }

        SetLocation(latitude, longitude);
    }

    private async void OnApplyClicked(object sender, RoutedEventArgs e)
    {
        // Read before the await, so changes made while applying don't affect this run.
        var location = _simulator.Current;
        var timeZone = TimeZoneComboBox.SelectedItem as TimeZoneInfo ?? TimeZoneInfo.Local;
        ApplyButton.IsEnabled = false;
        WindowsLocationResultText.Text = "Aplicando la ubicación en Windows…";
        TimeZoneResultText.Text = string.Empty;
        await RunActionAsync("apply-location", async () =>
        {
            // The time zone step runs only after the Windows step succeeds; otherwise
            // result.TimeZone is null and its text stays empty.
            var result = await LocationApplicationWorkflow.ExecuteAsync(
                async token =>
                {
                    var applied = await _locationOverride.ApplyAsync(location, token);
                    return new LocationApplicationStep(applied.Succeeded, applied.Message);
                },
                token => SetWindowsTimeZoneAsync(timeZone, token),
                _closing.Token);
            WindowsLocationResultText.Text = result.WindowsLocation.Message;
            TimeZoneResultText.Text = result.TimeZone?.Message ?? string.Empty;
        });
        // RunActionAsync catches the action's exceptions, so the button comes back on after a
        // failure too.
        ApplyButton.IsEnabled = true;
    }

    private static async Task<LocationApplicationStep> SetWindowsTimeZoneAsync(TimeZoneInfo timeZone, CancellationToken cancellationToken)
    {
        // With UseShellExecute off, ArgumentList passes the zone Id as one argument even when it
        // contains spaces.
        var startInfo = new ProcessStartInfo("tzutil.exe") { UseShellExecute = false, CreateNoWindow = true };
        startInfo.ArgumentList.Add("/s");
        startInfo.ArgumentList.Add(timeZone.Id);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("No se pudo iniciar tzutil.exe.");
        // Cancelling on close ends only the wait; tzutil itself keeps running.
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode == 0
            ? new LocationApplicationStep(true, $"Zona horaria de Windows: {timeZone.DisplayName}.")
            : new LocationApplicationStep(false, $"tzutil.exe no pudo cambiar la zona horaria (código {process.ExitCode}).");
    }

    private async void OnClearClicked(object sender, RoutedEventArgs e)
    {
        ClearButton.IsEnabled = false;
        WindowsLocationResultText.Text = "Quitando la ubicación aplicada…";
        TimeZoneResultText.Text = string.Empty;
        await RunActionAsync("clear-location", async () =>
            WindowsLocationResultText.Text = (await _locationOverride.ClearAsync(_closing.Token)).Message);
        ClearButton.IsEnabled = true;
    }

    /// <summary>
    /// Rechecks the licence online; once it can no longer be used, expired or invalid licences
    /// clear the override first, as at start, and the program ends after showing why.
    /// </summary>
    private async void OnLicenseTimerTick(object? sender, EventArgs e)
    {
        if (_checkingLicense) return;
        _checkingLicense = true;
        await RunActionAsync("license-check", async () =>
        {
            var status = await _licenseService.GetStatusAsync(_closing.Token);
            ShowLicense(status);
            if (status.CanUseApplication) return;

            // Stopped before the awaits below so no further tick starts while this one clears and
            // closes.
            _licenseTimer.Stop();
            // Other unusable states end the program without clearing the override.
            if (status.State is LicenseState.Expired or LicenseState.Invalid)
            {
                await _locationOverride.ClearAsync(_closing.Token);
            }

            MessageBox.Show(this, status.Message, "ObmeLor Commercial", MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
        });
        // Always reached, since RunActionAsync catches the action's exceptions; otherwise every
        // later tick would stop at the guard.
        _checkingLicense = false;
    }

    private void OnAboutClicked(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// A failure is shown and offered as a problem report; work cut short by closing the window
    /// is not.
    /// </summary>
    private async Task RunActionAsync(string context, Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception) when (!_closing.IsCancellationRequested)
        {
            MessageBox.Show(this, $"ObmeLor no pudo completar la acción. {exception.Message}",
                "ObmeLor", MessageBoxButton.OK, MessageBoxImage.Error);
            await ProblemReportPrompt.OfferAsync(this, context, exception);
        }
        catch (Exception) when (_closing.IsCancellationRequested)
        {
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelled first, so failures of pending work, including from the services disposed
        // below, fall into RunActionAsync's silent branch.
        _closing.Cancel();
        _licenseTimer.Stop();
        _licenseService.Dispose();
        _locationOverride.Dispose();
        _geocoding.Dispose();
        MapView.Dispose();
        base.OnClosed(e);
        // App uses OnExplicitShutdown, so closing the main window has to end the program itself.
        Application.Current.Shutdown();
    }

    private sealed record MapPoint(double Latitude, double Longitude);
}
