/*
 * Defines the JSON shapes exchanged with the licensing API: a device check result and a catalog
 * entry of an active license, each bound to snake_case property names through JsonPropertyName,
 * plus a plain request form whose properties carry no JSON attributes. Text properties start as
 * empty strings, so a property missing from the JSON leaves "" rather than null; only the
 * properties declared nullable can end up null.
 */
using System.Text.Json.Serialization;

namespace GarraVel.Client.Models;

/// <summary>
/// Gerätestatus, den die API nach einer Lizenzprüfung liefert.
/// </summary>
public sealed class LicenseDeviceData
{
    [JsonPropertyName("licensed")]
    public bool Licensed { get; set; }

    [JsonPropertyName("device_allowed")]
    public bool DeviceAllowed { get; set; }

    /// <summary>
    /// A long, the same type as the deviceId that the watermark service writes into the XML record
    /// of a 3MF file.
    /// </summary>
    [JsonPropertyName("device_id")]
    public long DeviceId { get; set; }

    /// <summary>Lizenzstatus, z. B. aktiv oder test.</summary>
    [JsonPropertyName("license_status")]
    public string LicenseStatus { get; set; } = "";

    [JsonPropertyName("new_registration")]
    public bool NewRegistration { get; set; }

    /// <summary>
    /// Kept as the raw string from the server; no date parsing happens here, and null means the
    /// value was absent or null.
    /// </summary>
    [JsonPropertyName("valid_until")]
    public string? ValidUntil { get; set; }

    /// <summary>
    /// A plain int, so a missing max_devices reads as 0.
    /// </summary>
    [JsonPropertyName("max_devices")]
    public int MaxDevices { get; set; }

    /// <summary>
    /// Serverseitig vergebener Sitzungsbearer-Token.
    /// </summary>
    [JsonPropertyName("api_token")]
    public string? ApiToken { get; set; }
}

/// <summary>
/// Eintrag einer aktiven Lizenz mit Ressourcen-IDs und Anzeigenamen.
/// </summary>
public sealed class LicenseCatalogItem
{
    [JsonPropertyName("part_license_id")]
    public int PartLicenseId { get; set; }

    [JsonPropertyName("print_profile_id")]
    public int PrintProfileId { get; set; }

    [JsonPropertyName("part_id")]
    public int PartId { get; set; }

    [JsonPropertyName("project_name")]
    public string ProjectName { get; set; } = "";

    [JsonPropertyName("part_name")]
    public string PartName { get; set; } = "";

    [JsonPropertyName("profile_name")]
    public string ProfileName { get; set; } = "";

    [JsonPropertyName("printer_model")]
    public string PrinterModel { get; set; } = "";

    [JsonPropertyName("material")]
    public string Material { get; set; } = "";

    [JsonPropertyName("layer_height")]
    public string LayerHeight { get; set; } = "";

    [JsonPropertyName("file_version")]
    public string FileVersion { get; set; } = "";

    [JsonPropertyName("original_filename")]
    public string OriginalFilename { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    /// <summary>Optionaler Rahmen einer Druckkontingentlizenz.</summary>
    [JsonPropertyName("print_limit")]
    public int? PrintLimit { get; set; }

    /// <summary>
    /// Used, reserved and remaining counts are each taken as sent; nothing in this type computes
    /// one from another.
    /// </summary>
    [JsonPropertyName("prints_used")]
    public int PrintsUsed { get; set; }

    [JsonPropertyName("prints_reserved")]
    public int PrintsReserved { get; set; }

    /// <summary>
    /// Null when the server sends no value, which the display property below shows as unlimited.
    /// </summary>
    [JsonPropertyName("remaining_prints")]
    public int? RemainingPrints { get; set; }


    /// <summary>
    /// Example: RemainingPrints 3 yields "3", while null falls through the ?? and yields
    /// "unbegrenzt".
    /// </summary>
    public string RemainingPrintsDisplay => RemainingPrints?.ToString() ?? "unbegrenzt";
}

/// <summary>
/// Freiwillige Eckdaten für einen Zeitlizenz-Antrag.
/// </summary>
public sealed class PersonalLicenseRequest
{
    /// <summary>
    /// All fields are free text with empty defaults, so an omitted field stays "" and is never
    /// null.
    /// </summary>
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Company { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string Message { get; set; } = "";
    public string Printer { get; set; } = "";
    /// <summary>
    /// Bed dimensions and parts per print are strings, so no numeric check or unit conversion
    /// happens in this type.
    /// </summary>
    public string BedLengthMm { get; set; } = "";
    public string BedWidthMm { get; set; } = "";
    public string PartsPerPrint { get; set; } = "";
    public string Phone { get; set; } = "";
    public string ComputerName { get; set; } = "";
    public string HardwareHash { get; set; } = "";
    public string ClientVersion { get; set; } = "";
    public string ClientReference { get; set; } = "";
    /// <summary>Lizenznachweis des Kunden.</summary>
    public string LicenseKey { get; set; } = "";
}
