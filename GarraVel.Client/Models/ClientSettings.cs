namespace GarraVel.Client.Models;

/// <summary>
/// Lokale Einstellungen des Clients (client-settings.json).
/// </summary>
public sealed class ClientSettings
{
    public string ServerUrl { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string ApiToken { get; set; } = "";

    /// <summary>Startwert 1, bis der Katalog nach der Lizenzprüfung die Auswahl liefert.</summary>
    public int PartLicenseId { get; set; } = 1;
    public int PrintProfileId { get; set; } = 1;
    public string ClientReference { get; set; } = "";

    public string DownloadDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarraVel",
        "Downloads");

    public string OrcaSlicerPath { get; set; } = "";
}
