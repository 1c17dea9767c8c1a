using Meziantou.Framework.Win32;

namespace ObmeLor.Services;

public sealed record StoredCredential(string Username, string Password);

/// <summary>
/// Generic credentials of ObmeLor in the Windows Credential Manager. The overloads without a
/// target keep the Windows Device Portal account; failures surface as Win32Exception.
/// </summary>
public static class WindowsCredentialStore
{
    private const string DevicePortalTarget = "ObmeLor/WindowsDevicePortal";

    public static StoredCredential? Read() => Read(DevicePortalTarget);

    public static void Write(string username, string password) => Write(DevicePortalTarget, username, password);

    public static StoredCredential? Read(string target)
    {
        var credential = CredentialManager.ReadCredential(target);
        return credential is null
            ? null
            : new StoredCredential(credential.UserName ?? string.Empty, credential.Password ?? string.Empty);
    }

    public static void Write(string target, string username, string password) =>
        CredentialManager.WriteCredential(target, username, password, CredentialPersistence.LocalMachine);

    /// <summary>
    /// A missing entry is not an error.
    /// </summary>
    public static void Delete(string target) => CredentialManager.TryDeleteCredential(target);
}
