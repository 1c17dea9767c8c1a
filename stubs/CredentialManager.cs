// Stand-in for the Windows Credential Manager behind Meziantou.Framework.Win32.CredentialManager,
// which needs Windows: the members WindowsCredentialStore calls, keeping credentials in memory for
// the life of the test process. Compiled into the test build in place of the package.
using System.Collections.Concurrent;

namespace Meziantou.Framework.Win32;

public enum CredentialPersistence
{
    Session = 1,
    LocalMachine = 2,
    Enterprise = 3
}

public sealed class Credential(string userName, string password)
{
    public string UserName { get; } = userName;
    public string Password { get; } = password;
}

public static class CredentialManager
{
    private static readonly ConcurrentDictionary<string, Credential> Credentials = new(StringComparer.OrdinalIgnoreCase);

    public static Credential? ReadCredential(string applicationName) =>
        Credentials.TryGetValue(applicationName, out var credential) ? credential : null;

    public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence) =>
        Credentials[applicationName] = new Credential(userName, secret);

    public static bool TryDeleteCredential(string applicationName) => Credentials.TryRemove(applicationName, out _);
}
