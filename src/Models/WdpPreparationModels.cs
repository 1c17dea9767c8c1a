namespace ObmeLor.Models;

/// <summary>
/// Readiness of the Windows Device Portal location API.
/// </summary>
public enum WdpPreparationState
{
    Ready,
    NeedsSetup,
    SdkMissing,
    UnsupportedDevice
}

public sealed record WdpPreparationAssessment(
    WdpPreparationState State,
    string Message,
    string RecommendedAction)
{
    /// <summary>
    /// Only Ready allows applying and only NeedsSetup allows setup, so SdkMissing and
    /// UnsupportedDevice allow neither.
    /// </summary>
    public bool CanApplyLocation => State == WdpPreparationState.Ready;
    public bool CanRunSetup => State == WdpPreparationState.NeedsSetup;
}
