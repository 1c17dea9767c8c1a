/*
 * Result of applying a location override: whether it worked, plus a message.
 */
namespace ObmeLor.Services;

public sealed record WindowsLocationOverrideResult(bool Succeeded, string Message);
