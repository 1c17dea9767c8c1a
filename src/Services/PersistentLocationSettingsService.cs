/*
 * Reads and writes the persistent location settings as JSON under the user's local application
 * data folder.
 */
using System.IO;
using System.Text.Json;
using ObmeLor.Models;

namespace ObmeLor.Services;

public sealed class PersistentLocationSettingsService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and indented output keeps
    /// the file readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _storagePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObmeLor", "persistent-location.json");

    public PersistentLocationSettings Load()
    {
        try
        {
            // A missing file, a JSON null, an unreadable file or malformed JSON all yield Disabled
            // instead of throwing.
            if (!File.Exists(_storagePath)) return PersistentLocationSettings.Disabled;
            return JsonSerializer.Deserialize<PersistentLocationSettings>(File.ReadAllText(_storagePath), JsonOptions) ?? PersistentLocationSettings.Disabled;
        }
        catch (IOException) { return PersistentLocationSettings.Disabled; }
        catch (UnauthorizedAccessException) { return PersistentLocationSettings.Disabled; }
        catch (JsonException) { return PersistentLocationSettings.Disabled; }
    }

    public async Task SaveAsync(PersistentLocationSettings settings, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_storagePath)!;
        Directory.CreateDirectory(directory);
        // The JSON goes to a temporary file first and then replaces the real file. A failed write
        // therefore leaves the previous settings intact instead of a half-written file.
        var temporaryPath = _storagePath + ".tmp";
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await File.WriteAllTextAsync(temporaryPath, json, cancellationToken);
        File.Move(temporaryPath, _storagePath, overwrite: true);
    }
}
