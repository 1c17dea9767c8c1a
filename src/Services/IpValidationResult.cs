/*
 * Holds the result of a location lookup for a public IP address as a positional record with
 * value-based equality.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeLor.Services;

/// <summary>
/// Latitude and Longitude may be null when there are no coordinates, and Message is empty unless
/// the caller passes one.
/// </summary>
public sealed record IpValidationResult(
    bool IsLocationAvailable,
    string CountryName,
    string CountryCode,
    string PublicIp,
    string TimeZone,
    string City,
    string Region,
    double? Latitude,
    double? Longitude,
    string Message = "");
