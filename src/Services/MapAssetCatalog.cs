/*
 * Lists the files the local Leaflet map needs, and checks a folder for them so a missing file is
 * reported up front.
 */
using System.IO;

namespace ObmeLor.Services;

public static class MapAssetCatalog
{
    public static readonly IReadOnlyList<string> RequiredRelativePaths =
    [
        "map.html",
        "leaflet.js",
        "leaflet.css",
        "images/marker-icon.png",
        "images/marker-icon-2x.png",
        "images/marker-shadow.png",
        "images/layers.png",
        "images/layers-2x.png"
    ];

    public static IReadOnlyList<string> GetMissingAssets(string mapFolder)
    {
        // Paths are resolved relative to mapFolder, and the missing ones come back in catalog
        // order. An empty list means everything is present.
        return RequiredRelativePaths.Where(relativePath => !File.Exists(Path.Combine(mapFolder, relativePath))).ToArray();
    }

    public static void EnsureComplete(string mapFolder)
    {
        var missing = GetMissingAssets(mapFolder);
        // The exception message names every missing file, not only the first one.
        if (missing.Count != 0)
        {
            throw new FileNotFoundException($"Faltan recursos locales del mapa en '{mapFolder}': {string.Join(", ", missing)}.");
        }
    }
}
