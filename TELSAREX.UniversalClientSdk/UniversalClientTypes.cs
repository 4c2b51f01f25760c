using System.Text.Json.Serialization;
namespace TELSAREX.UniversalClientSdk;
public sealed record ServerInfo(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("build")] string Build);

public sealed record ClientIdentity(
    [property: JsonPropertyName("application")] string Application,
    [property: JsonPropertyName("client_type")] string ClientType,
    [property: JsonPropertyName("client_version")] string ClientVersion);

public sealed record InstallationInfo(
    [property: JsonPropertyName("installation_id")] string InstallationId,
    [property: JsonPropertyName("device_id")] string DeviceId);

public sealed record AuthenticationInfo(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("expires_at")] DateTimeOffset ExpiresAt);

public sealed record ClientPolicy(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("heartbeat_interval_seconds")] int HeartbeatIntervalSeconds);

public sealed record CapabilityNegotiation(
    [property: JsonPropertyName("accepted")] IReadOnlyList<string> Accepted,
    [property: JsonPropertyName("rejected")] IReadOnlyList<string> Rejected);

public enum UniversalClientLogLevel
{
    Trace,
    Information,
    Warning,
    Error
}

public interface IUniversalClientLogger
{
    void Log(UniversalClientLogLevel level, string message, Exception? exception = null);
}
