/*
 * Defines the data shapes of a client SDK. These are JSON-mapped response records whose snake_case
 * wire names come from JsonPropertyName attributes, a heartbeat request, event-argument wrappers
 * that each carry one response or exception, a logger that discards everything, an exception
 * carrying a code and an optional HTTP status, and an options class. The options pair required
 * identity values with tunable defaults. The types only hold data and share no state, and
 * BootstrapResponse nests BootstrapDetails and CompatibilityInfo, so one bootstrap payload
 * deserializes as a single tree.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
namespace TELSAREX.UniversalClientSdk;
public sealed record BootstrapDetails(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("installation")] InstallationInfo Installation,
    [property: JsonPropertyName("authentication")] AuthenticationInfo Authentication,
    [property: JsonPropertyName("policy")] ClientPolicy Policy,
    [property: JsonPropertyName("capabilities")] CapabilityNegotiation Capabilities);

public sealed record CompatibilityInfo(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("minimum_sdk_version")] string MinimumSdkVersion);

public sealed record BootstrapResponse(
    [property: JsonPropertyName("server")] ServerInfo Server,
    [property: JsonPropertyName("client")] ClientIdentity Client,
    [property: JsonPropertyName("bootstrap")] BootstrapDetails Bootstrap,
    [property: JsonPropertyName("links")] IReadOnlyDictionary<string, string> Links,
    [property: JsonPropertyName("compatibility")] CompatibilityInfo Compatibility);

public sealed record ClientConfigResponse(
    [property: JsonPropertyName("installation")] InstallationInfo Installation,
    [property: JsonPropertyName("policy")] ClientPolicy Policy,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities);

public sealed record HeartbeatResponse(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("installation")] InstallationInfo Installation,
    [property: JsonPropertyName("client_status")] string ClientStatus,
    [property: JsonPropertyName("server_time")] DateTimeOffset ServerTime);

/// <summary>
/// Unlike the response records, this has no JsonPropertyName attributes, so its serialized member
/// names depend on the serializer's naming policy; Metrics is null unless a caller supplies it.
/// </summary>
public sealed record HeartbeatRequest(
    string Status,
    IReadOnlyDictionary<string, object?>? Metrics = null);

public sealed class BootstrapCompletedEventArgs(BootstrapResponse response) : EventArgs
{
    public BootstrapResponse Response { get; } = response;
}

public sealed class HeartbeatCompletedEventArgs(HeartbeatResponse response) : EventArgs
{
    public HeartbeatResponse Response { get; } = response;
}

public sealed class ClientErrorEventArgs(Exception exception) : EventArgs
{
    public Exception Exception { get; } = exception;
}

public sealed class NullUniversalClientLogger : IUniversalClientLogger
{
    /// <summary>
    /// One shared instance; the private constructor below means no other instance can be created.
    /// </summary>
    public static NullUniversalClientLogger Instance { get; } = new();

    private NullUniversalClientLogger()
    {
    }

    /// <summary>
    /// Ignores every call, so code holding this logger can log unconditionally without null checks.
    /// </summary>
    public void Log(UniversalClientLogLevel level, string message, Exception? exception = null)
    {
    }
}

/// <summary>
/// Code is a string identifier kept apart from Message, and StatusCode stays null unless the
/// creator passes one.
/// </summary>
public sealed class UniversalClientException(string code, string message, HttpStatusCode? statusCode = null, Exception? innerException = null) : Exception(message, innerException)
{
    public string Code { get; } = code;

    public HttpStatusCode? StatusCode { get; } = statusCode;
}

public sealed class UniversalClientOptions
{
    public required Uri ServerUri { get; init; }

    public required string Application { get; init; }

    public required string ClientType { get; init; }

    public required string ClientVersion { get; init; }

    public required string InstallationId { get; init; }

    public required string DeviceId { get; init; }

    /// <summary>
    /// Evaluated per options instance unless overridden: Windows is checked first, then Linux, then
    /// macOS, and any other OS yields "unknown".
    /// </summary>
    public string Platform { get; init; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? "windows"
        : RuntimeInformation.IsOSPlatform(OSPlatform.Linux)
            ? "linux"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? "macos"
                : "unknown";

    /// <summary>
    /// The enum name is lowercased, so Architecture.X64 becomes "x64" and Arm64 becomes "arm64".
    /// </summary>
    public string Architecture { get; init; } = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// Defaults to an empty array rather than null, so enumeration needs no null check.
    /// </summary>
    public IReadOnlyCollection<string> Capabilities { get; init; } = Array.Empty<string>();

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan TokenRefreshSkew { get; init; } = TimeSpan.FromSeconds(60);

    public int MaxRetryAttempts { get; init; } = 3;

    public TimeSpan InitialRetryDelay { get; init; } = TimeSpan.FromMilliseconds(250);

    public TimeSpan MinimumHeartbeatInterval { get; init; } = TimeSpan.FromSeconds(15);

    public IUniversalClientLogger Logger { get; init; } = NullUniversalClientLogger.Instance;
}
