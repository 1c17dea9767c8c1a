// Stand-in for the Windows registry, which this machine lacks: an in-memory tree of keys and values
// that replaces Microsoft.Win32.Registry and RegistryKey in the test build only. Tests seed values
// through the same members the program calls.
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
}

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, object> _values = new(StringComparer.OrdinalIgnoreCase);

    internal RegistryKey(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// writable is ignored here, so any returned key accepts SetValue; the real RegistryKey throws
    /// UnauthorizedAccessException on read-only keys.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var key = this;
        foreach (var part in Split(name))
        {
            if (!key._subKeys.TryGetValue(part, out var next)) return null;
            key = next;
        }

        return key;
    }

    public RegistryKey CreateSubKey(string subkey, bool writable)
    {
        var key = this;
        foreach (var part in Split(subkey))
        {
            if (!key._subKeys.TryGetValue(part, out var next))
            {
                next = new RegistryKey(key.Name + "\\" + part);
                key._subKeys[part] = next;
            }

            key = next;
        }

        return key;
    }

    public object? GetValue(string? name, object? defaultValue = null) =>
        _values.TryGetValue(name ?? string.Empty, out var value) ? value : defaultValue;

    public void SetValue(string? name, object value, RegistryValueKind valueKind = RegistryValueKind.Unknown) =>
        _values[name ?? string.Empty] = value;

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        if (!_values.Remove(name) && throwOnMissingValue)
        {
            throw new ArgumentException($"No value named '{name}' exists in {Name}.", nameof(name));
        }
    }

    public void Dispose()
    {
    }

    private static string[] Split(string path) =>
        path.Split('\\', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
