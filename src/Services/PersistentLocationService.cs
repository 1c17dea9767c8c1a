/*
 * Stores the location-restore choice as camel-case JSON in one file, by default
 * background-location.json under AppDataPaths.CommonRoot. EnableForStartup and Disable each build
 * a settings record stamped with the injected clock's UTC time and write it through Save. Save
 * writes to a temporary file first. Load reads the file back and returns Disabled whenever the
 * file is missing, unreadable or deserializes to null.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObmeLor.Models;

namespace ObmeLor.Services;

/// <summary>Persiste el estado deseado de ubicación y lo restaura únicamente tras un inicio de sesión.</summary>
public sealed class PersistentLocationService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _settingsPath;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// Both arguments are optional so another file path and a fixed TimeProvider can be supplied,
    /// for example in tests.
    /// </summary>
    public PersistentLocationService(string? settingsPath = null, TimeProvider? timeProvider = null)
    {
        _settingsPath = settingsPath ?? Path.Combine(
            AppDataPaths.CommonRoot,
            "background-location.json");
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public PersistentLocationSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return PersistentLocationSettings.Disabled;
            }

            var json = File.ReadAllText(_settingsPath);
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // Disabled.
            return JsonSerializer.Deserialize<PersistentLocationSettings>(json, SerializerOptions)
                ?? PersistentLocationSettings.Disabled;
        }
        catch (Exception exception)
        {
            Debug.WriteLine($"No se pudo leer la configuración persistente de ubicación: {exception.Message}");
            return PersistentLocationSettings.Disabled;
        }
    }

    public PersistentLocationSettings EnableForStartup(Guid? locationId)
    {
        var result = new PersistentLocationSettings(
            true,
            locationId,
            _timeProvider.GetUtcNow());

        Save(result);
        return result;
    }

    public PersistentLocationSettings Disable()
    {
        // Copying Disabled keeps restore off and the location cleared while still recording when
        // the change was made.
        var result = PersistentLocationSettings.Disabled with
        {
            UpdatedAtUtc = _timeProvider.GetUtcNow()
        };

        Save(result);
        return result;
    }

    private void Save(PersistentLocationSettings settings)
    {
        var directory = Path.GetDirectoryName(_settingsPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing the full JSON to a sibling .tmp file first means the real file is only replaced
        // once the write has finished.
        var temporaryPath = _settingsPath + ".tmp";
        var json = JsonSerializer.Serialize(settings, SerializerOptions);
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }
}
