namespace ObmeLor.Services;

/// <summary>
/// Outcome of EnsureConfiguredAsync; Message is shown to the user either way.
/// </summary>
public sealed record DevicePortalBootstrapResult(bool Succeeded, string Message);

/// <summary>
/// One progress report of the automatic Device Portal setup, with Percent already clamped to
/// 0..100.
/// </summary>
public sealed record DevicePortalBootstrapProgress(
    int Percent,
    string Title,
    string Detail,
    TimeSpan Elapsed,
    bool TakingLongerThanExpected);
