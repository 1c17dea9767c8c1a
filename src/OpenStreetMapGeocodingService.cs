/*
 * Looks up addresses by text and coordinates by address through the public Nominatim service of
 * OpenStreetMap, and returns them as AddressSearchResult values. Both public searches build a
 * query URL and hand it to RequestPlacesAsync. That method admits one request at a time through a
 * semaphore and waits until at least one second has passed since the previous request ended. It
 * then turns the JSON reply into results and drops entries whose name is blank, whose coordinates
 * don't parse, or that GlobalLocationPolicy.Contains rejects. The HttpClient carries a fixed
 * User-Agent and Spanish-first Accept-Language, and times out after 12 seconds.
 */
using System.Collections;using System.Globalization;using System.Net.Http;using System.Text.Json;namespace ObmeLor.Services;public sealed record AddressSearchResult(string DisplayName,double Latitude,double Longitude,string Category,string Type){public override string ToString()=>DisplayName;}public sealed class OpenStreetMapGeocodingService:IDisposable{private static readonly TimeSpan MinimumRequestInterval=TimeSpan.FromSeconds(1);private readonly HttpClient _client;private readonly SemaphoreSlim _requestGate=new(1,1);private DateTimeOffset _lastRequestCompleted=DateTimeOffset.MinValue;private bool _disposed;public OpenStreetMapGeocodingService(){_client=new HttpClient{Timeout=TimeSpan.FromSeconds(12)};_client.DefaultRequestHeaders.UserAgent.ParseAdd("ObmeLor/2.1 (Windows desktop map)");_client.DefaultRequestHeaders.AcceptLanguage.ParseAdd("es-US,es;q=0.9,en-US;q=0.8,en;q=0.7");}
/// <summary>
/// A blank or whitespace query returns an empty list without any network call. Otherwise the query
/// is trimmed and escaped, and the service returns at most 5 matches.
/// </summary>
public Task<IReadOnlyList<AddressSearchResult>> SearchGlobalAsync(string query,CancellationToken cancellationToken=default){if(string.IsNullOrWhiteSpace(query))return Task.FromResult<IReadOnlyList<AddressSearchResult>>(Array.Empty<AddressSearchResult>());var endpoint=new Uri("https://nominatim.openstreetmap.org/search?format=jsonv2&addressdetails=1&layer=address&limit=5&q="+Uri.EscapeDataString(query.Trim()));return RequestPlacesAsync(endpoint,cancellationToken);}
/// <summary>
/// Coordinates that GlobalLocationPolicy.Contains rejects return null without a request. Invariant
/// formatting keeps the decimal point as '.', so 40.5 never becomes "40,5" under a Spanish culture.
/// The result is the single parsed place, or null when it was filtered out.
/// </summary>
public async Task<AddressSearchResult?> ReverseGlobalAsync(double latitude,double longitude,CancellationToken cancellationToken=default){if(!GlobalLocationPolicy.Contains(latitude,longitude))return null;var endpoint=new Uri("https://nominatim.openstreetmap.org/reverse?format=jsonv2&addressdetails=1&zoom=18&lat="+latitude.ToString(CultureInfo.InvariantCulture)+"&lon="+longitude.ToString(CultureInfo.InvariantCulture));return (await RequestPlacesAsync(endpoint,cancellationToken)).FirstOrDefault();}
/// <summary>
/// The wait is measured from when the last request ended. If it ended 0.3 s ago, this call sleeps
/// 0.7 s first. The finally block updates that time even after a failed or cancelled call, so
/// failures also count toward the spacing. The reverse endpoint returns one JSON object while
/// search returns an array, so the path picks the shape to parse. A non-success status throws
/// before any parsing.
/// </summary>
private async Task<IReadOnlyList<AddressSearchResult>> RequestPlacesAsync(Uri endpoint,CancellationToken cancellationToken){ObjectDisposedException.ThrowIf(_disposed,this);await _requestGate.WaitAsync(cancellationToken);try{var wait=MinimumRequestInterval-(DateTimeOffset.UtcNow-_lastRequestCompleted);if(wait>TimeSpan.Zero)await Task.Delay(wait,cancellationToken);using var response=await _client.GetAsync(endpoint,cancellationToken);response.EnsureSuccessStatusCode();await using var stream=await response.Content.ReadAsStreamAsync(cancellationToken);var places=endpoint.AbsolutePath.EndsWith("/reverse",StringComparison.OrdinalIgnoreCase)?(await JsonSerializer.DeserializeAsync<NominatimPlace>(stream,cancellationToken:cancellationToken))is {} single?new List<NominatimPlace>{single}:new():await JsonSerializer.DeserializeAsync<List<NominatimPlace>>(stream,cancellationToken:cancellationToken)??new();return places.Select(ToResult).Where(result=>result is not null&&GlobalLocationPolicy.Contains(result.Latitude,result.Longitude)).Cast<AddressSearchResult>().ToArray();}finally{_lastRequestCompleted=DateTimeOffset.UtcNow;_requestGate.Release();}}
/// <summary>
/// Returns null for a blank name or for latitude or longitude text that is not a number. The JSON
/// carries coordinates as strings, which are parsed with invariant culture. Missing category or
/// type become empty strings.
/// </summary>
private static AddressSearchResult? ToResult(NominatimPlace place){if(string.IsNullOrWhiteSpace(place.DisplayName)||!double.TryParse(place.Latitude,NumberStyles.Float,CultureInfo.InvariantCulture,out var latitude)||!double.TryParse(place.Longitude,NumberStyles.Float,CultureInfo.InvariantCulture,out var longitude))return null;return new(place.DisplayName.Trim(),latitude,longitude,place.Category??string.Empty,place.Type??string.Empty);}
/// <summary>
/// A second call does nothing. Any later search throws ObjectDisposedException at the start of
/// RequestPlacesAsync.
/// </summary>
public void Dispose(){if(_disposed)return;_disposed=true;_client.Dispose();_requestGate.Dispose();}
/// <summary>
/// Every field is nullable, so a reply that lacks a property still deserializes and is then
/// screened by ToResult.
/// </summary>
private sealed record NominatimPlace([property:System.Text.Json.Serialization.JsonPropertyName("display_name")]string? DisplayName,[property:System.Text.Json.Serialization.JsonPropertyName("lat")]string? Latitude,[property:System.Text.Json.Serialization.JsonPropertyName("lon")]string? Longitude,[property:System.Text.Json.Serialization.JsonPropertyName("category")]string? Category,[property:System.Text.Json.Serialization.JsonPropertyName("type")]string? Type);}
