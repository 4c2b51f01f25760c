using System.Text.Json.Serialization;

namespace GarraVel.Client.Models;

/// <summary>
/// Reservierter Druckauftrag mit Download-Zugang und Zuordnung für die Wasserzeichen.
/// </summary>
public sealed class ReserveData
{
    [JsonPropertyName("job_uuid")]
    public string JobUuid { get; set; } = "";

    [JsonPropertyName("remaining_prints")]
    public int? RemainingPrints { get; set; }

    [JsonPropertyName("reservation_minutes")]
    public int ReservationMinutes { get; set; }

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("download_token")]
    public string DownloadToken { get; set; } = "";

    [JsonPropertyName("creator_name")]
    public string CreatorName { get; set; } = "";

    [JsonPropertyName("customer_name")]
    public string CustomerName { get; set; } = "";
}

/// <summary>
/// Aktive Druckdateien der Lizenz ("Meine Druckdateien").
/// </summary>
public sealed class LicenseCatalogData
{
    [JsonPropertyName("items")]
    public List<LicenseCatalogItem> Items { get; set; } = [];

    [JsonPropertyName("count")]
    public int Count { get; set; }
}

public sealed class ReserveResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public ReserveData? Data { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class LicenseCatalogResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public LicenseCatalogData? Data { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class LicenseDeviceApiResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("data")]
    public LicenseDeviceData? Data { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}

public sealed class BasicApiResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }
}
