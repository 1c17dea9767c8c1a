using System.Text.Json.Serialization;

namespace ObmeLor.Models
{
    /// <summary>
    /// Stage of preparing the device's location service, from Ready through cases needing setup,
    /// user action or policy.
    /// </summary>
    public enum WdpPreparationState {
        Ready,
        NeedsSetup,
        UserAction,
        PolicyBlocked,
        Error
    }
}
