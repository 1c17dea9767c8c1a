/*
 * Defines three preflight outcomes, valued zero to two: pass, warning, blocked.
 */
namespace ObmeLor.Models
{
    public enum PreflightStatus
    {
        Pass,
        Warning,
        Blocked
    }
}
