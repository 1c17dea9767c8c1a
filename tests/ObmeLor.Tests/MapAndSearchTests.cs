/*
 * Tests OpenStreetMapGeocodingService search and reverse lookup against _nominatim, an HTTP
 * handler that answers from four fixed places and records each request. It also tests
 * MapAssetCatalog checks of the map folder. The constructor swaps the service's private HttpClient
 * for one over that handler, so no test reaches the public Nominatim service. The asset tests
 * build a partial temporary folder and then inspect the built program's own Map folder.
 */
using System.Reflection;
using ObmeLor.Services;
using ObmeLor.Stubs;

namespace ObmeLor.Tests;

public sealed class MapAndSearchTests : IDisposable
{
    /// <summary>
    /// Two usable places, one with a blank name and one whose latitude is not a number; the last
    /// two let the filtering test see what is dropped.
    /// </summary>
    private readonly NominatimStandIn _nominatim = new(
        new NominatimPlace("Puerta del Sol, Centro, Madrid, España", "40.4169", "-3.7035", "place", "square"),
        new NominatimPlace("Plaza de Mayo, Buenos Aires, Argentina", "-34.6081", "-58.3702", "place", "square"),
        new NominatimPlace("  ", "40.4200", "-3.7000", "place", "square"),
        new NominatimPlace("Plaza sin coordenadas, Madrid", "norte", "-3.7", "place", "square"));
    private readonly OpenStreetMapGeocodingService _geocoding = new();

    public MapAndSearchTests()
    {
        // Uses reflection on the private field named _client. Renaming that field makes GetField
        // return null, and every test here then fails in the constructor.
        typeof(OpenStreetMapGeocodingService).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(_geocoding, new HttpClient(_nominatim));
    }

    public void Dispose() => _geocoding.Dispose();

    [Fact]
    public async Task Search_returns_the_places_found()
    {
        // The query is trimmed and percent-encoded, and the assertion expects q to be the last
        // parameter.
        var results = await _geocoding.SearchGlobalAsync(" Puerta del Sol ");

        Assert.Equal(new AddressSearchResult("Puerta del Sol, Centro, Madrid, España", 40.4169, -3.7035, "place", "square"), Assert.Single(results));
        Assert.EndsWith("&q=Puerta%20del%20Sol", Assert.Single(_nominatim.Requests).Query);
    }

    [Fact]
    public async Task Search_drops_places_without_a_name_or_coordinates()
    {
        var results = await _geocoding.SearchGlobalAsync("square");

        // Only the two complete places come back, in their original order.
        Assert.Equal(["Puerta del Sol, Centro, Madrid, España", "Plaza de Mayo, Buenos Aires, Argentina"], results.Select(result => result.DisplayName));
    }

    [Fact]
    public async Task Blank_search_sends_nothing()
    {
        Assert.Empty(await _geocoding.SearchGlobalAsync("   "));
        Assert.Empty(_nominatim.Requests);
    }

    [Fact]
    public async Task Map_point_is_named_by_the_nearest_place()
    {
        var place = await _geocoding.ReverseGlobalAsync(-34.6, -58.37);

        Assert.Equal("Plaza de Mayo, Buenos Aires, Argentina", place?.DisplayName);
        // The coordinates appear in the query exactly as passed.
        Assert.Contains("lat=-34.6&lon=-58.37", Assert.Single(_nominatim.Requests).Query);
    }

    [Fact]
    public async Task Point_outside_the_globe_is_not_looked_up()
    {
        // Latitude 91 fails the globe check, so the lookup returns null before any request.
        Assert.Null(await _geocoding.ReverseGlobalAsync(91, 0));
        Assert.Empty(_nominatim.Requests);
    }

    [Fact]
    public void Map_folder_lists_every_missing_asset_in_order()
    {
        // Three assets exist as empty files. The expected list gives the missing ones in a fixed
        // order, not alphabetical order.
        var folder = Directory.CreateTempSubdirectory("obmelor-map-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "images"));
        foreach (var present in new[] { "leaflet.js", "images/marker-icon.png", "images/layers.png" })
        {
            File.WriteAllText(Path.Combine(folder, present), "");
        }

        var missing = MapAssetCatalog.GetMissingAssets(folder);

        Assert.Equal(["map.html", "leaflet.css", "images/marker-icon-2x.png", "images/marker-shadow.png", "images/layers-2x.png"], missing);
        // EnsureComplete throws for the same folder, and its message names every missing asset.
        var exception = Assert.Throws<FileNotFoundException>(() => MapAssetCatalog.EnsureComplete(folder));
        Assert.All(missing, asset => Assert.Contains(asset, exception.Message));
    }

    [Fact]
    public void Built_program_has_a_complete_map_folder()
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory);
        // For an output folder such as tests/ObmeLor.Tests/bin/Debug/net10.0, five steps up reach
        // the folder that holds tests, and Parent.Name supplies Debug, giving
        // src/bin/Debug/net10.0-windows/Map. The main project must have been built in the same
        // configuration.
        var mapFolder = Path.Combine(testOutput.FullName, "../../../../../src/bin", testOutput.Parent!.Name, "net10.0-windows", "Map");

        Assert.Empty(MapAssetCatalog.GetMissingAssets(mapFolder));
    }
}
