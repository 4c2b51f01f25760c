/*
 * Wraps the HTTP calls a license client makes to its server: a personal license request, device
 * registration and checks by license key and hardware hash, heartbeats, the catalog, and the
 * print-job calls (reserve, confirm, cancel, store hash, signature, encrypted download). Public
 * methods build URLs with Combine and, for token-protected endpoints, create requests through
 * CreateRequest. They parse replies through ReadJsonAsync into typed response objects. Failures
 * are checked in a fixed order: device-state text first (device calls only), then 401/403 as
 * ApiAuthenticationException, then the success flag and data. Downloads are decrypted in two
 * AES-GCM steps with a key derived from the device token and a per-download token.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarraVel.Client.Exceptions;
using System;
using GarraVel.Client.Models;

namespace GarraVel.Client.Services;

/// <summary>
/// Thrown for a missing device token and for 401/403 replies. It derives from
/// InvalidOperationException, so handlers for that type also catch it unless they test for this one
/// first.
/// </summary>
public sealed class ApiAuthenticationException : InvalidOperationException
{
    public ApiAuthenticationException(string message) : base(message)
    {
    }
}

public sealed class LicenseApiClient
{
    private readonly HttpClient _httpClient;
    private readonly Action<string>? _log;
    /// <summary>
    /// Web defaults match property names case-insensitively in camel case, so snake_case fields
    /// such as file_sha256 need an explicit JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The timeout is set on the HttpClient passed in, so it applies to every request sent through
    /// that instance. HttpClient only accepts a new Timeout before its first request, so the client
    /// must not have been used yet.
    /// </summary>
    public LicenseApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
    }

    public LicenseApiClient(HttpClient httpClient, Action<string>? log)
    {
        _httpClient = httpClient;
        _httpClient.Timeout = TimeSpan.FromSeconds(20);
        _log = log;
    }

    /// <summary>
    /// Needs no device token, because it goes straight through PostAsJsonAsync instead of
    /// CreateRequest. The snake_case anonymous object fixes the field names the server receives.
    /// </summary>
    public async Task SendPersonalLicenseRequestAsync(string serverUrl, PersonalLicenseRequest personalRequest, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            throw new ArgumentException("Server-Adresse fehlt.", nameof(serverUrl));
        }

        var payload = new
        {
            name = personalRequest.Name,
            email = personalRequest.Email,
            company = personalRequest.Company,
            order_number = personalRequest.OrderNumber,
            message = personalRequest.Message,
            computer_name = personalRequest.ComputerName,
            hardware_hash = personalRequest.HardwareHash,
            client_version = personalRequest.ClientVersion,
            client_reference = personalRequest.ClientReference,
            license_key = personalRequest.LicenseKey,
            printer = personalRequest.Printer,
            bed_length_mm = personalRequest.BedLengthMm,
            bed_width_mm = personalRequest.BedWidthMm,
            parts_per_print = personalRequest.PartsPerPrint,
            phone = personalRequest.Phone
        };

        var url = Combine(serverUrl, "/api/v1/personal-license-request");
        using var response = await _httpClient.PostAsJsonAsync(url, payload, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // The body is parsed before the status check so a server-supplied "message" can become the
        // exception text. Non-JSON bodies are ignored, leaving the status code as the fallback
        // text.
        string? errorMessage = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var msgEl))
            {
                errorMessage = msgEl.GetString();
            }
        }
        catch { }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(errorMessage)
                    ? $"Serverfehler: {(int)response.StatusCode}"
                    : errorMessage);
        }

        // Nothing is returned on success; the only signal is the absence of an exception.
        _log?.Invoke("Persönliche Lizenzanfrage erfolgreich übertragen.");
    }

    /// <summary>
    /// Register and check share one payload and response path and differ only in endpoint; neither
    /// sends a device token.
    /// </summary>
    public Task<LicenseDeviceData> RegisterDeviceAsync(string serverUrl, string licenseKey, string hardwareHash, CancellationToken cancellationToken = default)
        => PostLicenseDeviceAsync(Combine(serverUrl, "/api/v1/license/register-device"), licenseKey, hardwareHash, cancellationToken);

    public Task<LicenseDeviceData> CheckDeviceAsync(string serverUrl, string licenseKey, string hardwareHash, CancellationToken cancellationToken = default)
        => PostLicenseDeviceAsync(Combine(serverUrl, "/api/v1/license/check-device"), licenseKey, hardwareHash, cancellationToken);

    /// <summary>
    /// Sends only machine name, OS version and client version; the device is identified by the
    /// bearer token. Errors go through ReadLicenseResponseAsync, so a "blocked" message surfaces as
    /// DeviceBlockedException.
    /// </summary>
    public async Task<LicenseDeviceData> HeartbeatAsync(string serverUrl, string apiToken, CancellationToken cancellationToken = default)
    {
        var payload = ClientInformationPayload();

        using var response = await SendJsonAsync(HttpMethod.Post, Combine(serverUrl, "/api/v1/license/heartbeat"), payload, apiToken, cancellationToken);
        return await ReadLicenseResponseAsync(response, cancellationToken);
    }

    public async Task<LicenseCatalogData> GetCatalogAsync(string serverUrl, string apiToken, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(HttpMethod.Get, Combine(serverUrl, "/api/v1/license/catalog"), apiToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var parsed = await ReadJsonAsync<LicenseCatalogResponse>(response, cancellationToken);
        // The authentication check comes before the success check, so a 401/403 raises
        // ApiAuthenticationException even when the body carries success=false.
        ThrowIfAuthenticationFailed(response, parsed.Error);
        if (!response.IsSuccessStatusCode || !parsed.Success || parsed.Data is null)
        {
            throw new InvalidOperationException(parsed.Error ?? $"Druckdateien konnten nicht geladen werden ({(int)response.StatusCode}).");
        }

        return parsed.Data;
    }

    /// <summary>
    /// Adds machine name, OS version and client version to the key and hash so the server can
    /// record which computer registered.
    /// </summary>
    private async Task<LicenseDeviceData> PostLicenseDeviceAsync(string url, string licenseKey, string hardwareHash, CancellationToken cancellationToken)
    {
        var payload = new
        {
            license_key = licenseKey,
            hardware_hash = hardwareHash,
            computer_name = Environment.MachineName,
            os_version = Environment.OSVersion.VersionString,
            client_version = ClientVersion()
        };

        using var response = await _httpClient.PostAsJsonAsync(url, payload, cancellationToken);
        return await ReadLicenseResponseAsync(response, cancellationToken);
    }

    public async Task<ReserveData> ReserveAsync(string serverUrl, int partLicenseId, int printProfileId, string clientReference, long deviceId, string apiToken, CancellationToken cancellationToken = default)
    {
        var payload = new
        {
            part_license_id = partLicenseId,
            print_profile_id = printProfileId,
            client_reference = clientReference,
            device_id = deviceId,
            client_version = ClientVersion(),
        };

        using var response = await SendJsonAsync(HttpMethod.Post, Combine(serverUrl, "/api/v1/print/reserve"), payload, apiToken, cancellationToken);
        var parsed = await ReadJsonAsync<ReserveResponse>(response, cancellationToken);
        // After this call only non-auth failures remain; the server's error text wins over the
        // generic message with the status code.
        ThrowIfAuthenticationFailed(response, parsed.Error);

        if (!response.IsSuccessStatusCode || !parsed.Success || parsed.Data is null)
        {
            throw new InvalidOperationException(parsed.Error ?? $"Reservierung fehlgeschlagen ({(int)response.StatusCode}).");
        }

        return parsed.Data;
    }

    /// <summary>
    /// Confirm and StoreHashAsync send the same job_uuid and file_sha256 fields; only the endpoint
    /// differs.
    /// </summary>
    public Task ConfirmAsync(string serverUrl, string jobUuid, string fileSha256, string apiToken, CancellationToken cancellationToken = default)
        => PostBasicAsync(Combine(serverUrl, "/api/v1/print/confirm"), new { job_uuid = jobUuid, file_sha256 = fileSha256 }, apiToken, cancellationToken);

    public Task CancelAsync(string serverUrl, string jobUuid, string reason, string apiToken, CancellationToken cancellationToken = default)
        => PostBasicAsync(Combine(serverUrl, "/api/v1/print/cancel"), new { job_uuid = jobUuid, reason }, apiToken, cancellationToken);

    public Task StoreHashAsync(string serverUrl, string jobUuid, string fileHash, string apiToken, CancellationToken cancellationToken = default)
        => PostBasicAsync(Combine(serverUrl, "/api/v1/print/store-hash"), new { job_uuid = jobUuid, file_sha256 = fileHash }, apiToken, cancellationToken);

    /// <summary>
    /// Unlike the other typed calls, a successful reply with missing fields does not throw. Absent
    /// hash or signature come back as empty strings, so callers must check for them.
    /// </summary>
    public async Task<SignatureData> GetSignatureAsync(string serverUrl, string jobUuid, string apiToken, CancellationToken cancellationToken = default)
    {
        using var response = await SendJsonAsync(HttpMethod.Post, Combine(serverUrl, "/api/v1/print/signature"), new { job_uuid = jobUuid }, apiToken, cancellationToken);
        var parsed = await ReadJsonAsync<SignatureResponse>(response, cancellationToken);
        ThrowIfAuthenticationFailed(response, parsed.Error);

        if (!response.IsSuccessStatusCode || !parsed.Success)
        {
            throw new InvalidOperationException(parsed.Error ?? "Signatur konnte nicht geladen werden.");
        }

        return new SignatureData
        {
            FileHash = parsed.FileSha256 ?? "",
            Signature = parsed.Signature ?? ""
        };
    }

    public sealed class SignatureData
    {
        public string FileHash { get; set; } = "";
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Success, Signature and Error bind by case-insensitive name match; only the hash field needs
    /// a mapping because its JSON name is snake_case.
    /// </summary>
    public sealed class SignatureResponse
    {
        public bool Success { get; set; }

        [JsonPropertyName("file_sha256")]
        public string? FileSha256 { get; set; }

        public string? Signature { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Resolves the URL against the configured server and fetches the encrypted file with the
    /// device token. It unwraps the file key, decrypts the body and writes the plain file into
    /// downloadDirectory, returning its full path. Any failed step throws, and the file is written
    /// only after both decryptions succeed.
    /// </summary>
    public async Task<string> DownloadAsync(string serverUrl, string downloadUrl, string downloadDirectory, string apiToken, string downloadToken, CancellationToken cancellationToken = default)
    {
        downloadUrl = ResolveDownloadUrl(serverUrl, downloadUrl);
        Directory.CreateDirectory(downloadDirectory);

        using var request = CreateRequest(HttpMethod.Get, downloadUrl, apiToken);
        // Headers are read first so 401/403 can be rejected before the body is read; the body is
        // still loaded fully into memory below.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new ApiAuthenticationException("Geräte-Token ist ungültig oder wurde widerrufen.");
        }

        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? $"Download fehlgeschlagen ({(int)response.StatusCode})." : error);
        }

        var encryptedFileBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Each of the five headers must be present; GetValues throws InvalidOperationException
        // when one is missing, and Convert throws FormatException for bad Base64.
        var fileNonce = Convert.FromBase64String(response.Headers.GetValues("X-Solbevan-File-Nonce").First());
        var fileTag = Convert.FromBase64String(response.Headers.GetValues("X-Solbevan-File-Tag").First());
        var keyNonce = Convert.FromBase64String(response.Headers.GetValues("X-Solbevan-Key-Nonce").First());
        var keyTag = Convert.FromBase64String(response.Headers.GetValues("X-Solbevan-Key-Tag").First());
        var wrappedKey = Convert.FromBase64String(response.Headers.GetValues("X-Solbevan-Wrapped-Key").First());

        // The wrapping key is HMAC-SHA256 with SHA-256 of the device token as key and a fixed
        // prefix plus the download token as message. That gives 32 bytes (AES-256), so both tokens
        // must match the ones the server used.
        var wrappingKey = HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(apiToken)), Encoding.UTF8.GetBytes("GarraVel:transport:" + downloadToken));
        // GCM ciphertext and plaintext have equal length, so the wrapped key must be exactly 32
        // bytes or Decrypt throws.
        var fileKey = new byte[32];
        
        // A 16-byte tag is required; a wrong tag or wrong key makes Decrypt throw a
        // CryptographicException before fileKey is used.
        using (var gcmKey = new AesGcm(wrappingKey, 16))
        {
            gcmKey.Decrypt(keyNonce, wrappedKey, keyTag, fileKey);
        }
        
        // The plaintext buffer matches the ciphertext length, as GCM adds no padding; the tag
        // travels separately in a header.
        var decryptedFileBytes = new byte[encryptedFileBytes.Length];
        using (var gcmFile = new AesGcm(fileKey, 16))
        {
            gcmFile.Decrypt(fileNonce, encryptedFileBytes, fileTag, decryptedFileBytes);
        }

        // The Content-Disposition name is preferred; otherwise a name with the local timestamp is
        // used. Sanitizing runs before the suffix is removed, so "part.3mf.enc" becomes
        // "part.3mf".
        var fileName = SanitizeFileName(GetFileName(response) ?? $"solbevan-print-{DateTime.Now:yyyyMMdd-HHmmss}.3mf");
        if (fileName.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
        {
            fileName = fileName[..^4];
        }
        
        var targetPath = Path.Combine(downloadDirectory, fileName);
        
        // An existing file with the same name in the directory is overwritten.
        await File.WriteAllBytesAsync(targetPath, decryptedFileBytes, cancellationToken);
        _log?.Invoke("AES-GCM: 3MF-Datei erfolgreich entschlüsselt.");
        return targetPath;
    }

    /// <summary>
    /// Used by calls whose reply carries only a success flag and an optional error; nothing is
    /// returned.
    /// </summary>
    private async Task PostBasicAsync(string url, object payload, string apiToken, CancellationToken cancellationToken)
    {
        using var response = await SendJsonAsync(HttpMethod.Post, url, payload, apiToken, cancellationToken);
        var parsed = await ReadJsonAsync<BasicApiResponse>(response, cancellationToken);
        ThrowIfAuthenticationFailed(response, parsed.Error);
        if (!response.IsSuccessStatusCode || !parsed.Success)
        {
            throw new InvalidOperationException(parsed.Error ?? $"API-Aufruf fehlgeschlagen ({(int)response.StatusCode}).");
        }
    }

    /// <summary>
    /// The request is disposed when this method returns, but the response is handed to the caller,
    /// who must dispose it.
    /// </summary>
    private async Task<HttpResponseMessage> SendJsonAsync(HttpMethod method, string url, object payload, string apiToken, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(method, url, apiToken);
        request.Content = JsonContent.Create(payload);
        return await _httpClient.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// A blank token fails here, before any network traffic, with the same exception type as a
    /// server-side 401/403.
    /// </summary>
    private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string apiToken)
    {
        if (string.IsNullOrWhiteSpace(apiToken))
        {
            throw new ApiAuthenticationException("Kein Geräte-Token vorhanden. Bitte Lizenz erneut prüfen.");
        }

        var request = new HttpRequestMessage(method, url);
        // The token goes out twice, as a standard bearer header and as a custom header, so the
        // server can read either.
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
        request.Headers.Add("X-Solbevan-Device-Token", apiToken);
        return request;
    }

    private static object ClientInformationPayload()
    {
        return new
        {
            computer_name = Environment.MachineName,
            os_version = Environment.OSVersion.VersionString,
            client_version = ClientVersion()
        };
    }

    /// <summary>
    /// Uses the assembly version when the assembly has one, otherwise a fixed fallback string.
    /// </summary>
    private static string ClientVersion()
    {
        return typeof(LicenseApiClient).Assembly.GetName().Version?.ToString() ?? "3.0.0.10";
    }

    /// <summary>
    /// Shared by register, check and heartbeat. The trimmed error text is tested for device states
    /// before the status code. A 403 whose message says the device is blocked therefore becomes
    /// DeviceBlockedException, not ApiAuthenticationException.
    /// </summary>
    private static async Task<LicenseDeviceData> ReadLicenseResponseAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var parsed = await ReadJsonAsync<LicenseDeviceApiResponse>(response, cancellationToken);
        var error = parsed.Error?.Trim();

        ThrowIfDeviceStateFailed(error);
        ThrowIfAuthenticationFailed(response, error);

        if (!response.IsSuccessStatusCode || !parsed.Success || parsed.Data is null)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? $"Lizenzprüfung fehlgeschlagen ({(int)response.StatusCode})."
                : error);
        }

        return parsed.Data;
    }

    /// <summary>
    /// Classifies by substring in German or English, ignoring case. The blocked test runs first, so
    /// a message matching both ends as DeviceBlockedException. Text matching neither returns and is
    /// left to the later checks.
    /// </summary>
    private static void ThrowIfDeviceStateFailed(string? error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            return;
        }

        if (error.Contains("gesperrt", StringComparison.OrdinalIgnoreCase)
            || error.Contains("blocked", StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceBlockedException(error);
        }

        if (error.Contains("nicht registriert", StringComparison.OrdinalIgnoreCase)
            || error.Contains("not registered", StringComparison.OrdinalIgnoreCase))
        {
            throw new DeviceNotRegisteredException(error);
        }
    }

    /// <summary>
    /// Maps only 401 and 403; the server's error text is used when present, else a fixed message.
    /// </summary>
    private static void ThrowIfAuthenticationFailed(HttpResponseMessage response, string? error)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new ApiAuthenticationException(error ?? "Geräte-Token ist ungültig oder wurde widerrufen.");
        }
    }

    /// <summary>
    /// An empty body or invalid JSON raises JsonException and lands in the catch. A literal JSON
    /// null deserializes to null and gets its own message.
    /// </summary>
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);

        try
        {
            return JsonSerializer.Deserialize<T>(text, JsonOptions)
                ?? throw new InvalidOperationException("Leere oder ungültige Serverantwort.");
        }
        catch (JsonException)
        {
            // Lets a 401/403 with a non-JSON body (such as an HTML page) still surface as
            // ApiAuthenticationException; otherwise the raw body is put in the message.
            ThrowIfAuthenticationFailed(response, null);
            throw new InvalidOperationException("Ungültige Serverantwort: " + text);
        }
    }

    /// <summary>
    /// Ensures exactly one slash at the join: a base ending in "/" plus a path starting with "/"
    /// gives one separator, never two.
    /// </summary>
    private static string Combine(string baseUrl, string path)
    {
        return baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
    }

    /// <summary>
    /// Validates both inputs and makes sure the download always goes to the configured server.
    /// </summary>
    private static string ResolveDownloadUrl(string serverUrl, string downloadUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            throw new ArgumentException("Die konfigurierte Server-Adresse fehlt.", nameof(serverUrl));
        }

        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            throw new InvalidOperationException("Der Server hat keine Download-Adresse zurückgegeben.");
        }

        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("Die konfigurierte Server-Adresse ist ungültig.");
        }

        // For an absolute download URL, scheme, host and port are dropped; its path and query are
        // appended to the configured server address, so a path in that address is kept. A relative
        // URL is appended as given.
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var absoluteDownloadUri))
        {
            return Combine(serverUrl, absoluteDownloadUri.PathAndQuery);
        }

        return Combine(serverUrl, downloadUrl);
    }

    /// <summary>
    /// Prefers the RFC 5987 filename* value over the plain filename, trimming surrounding quotes
    /// from either.
    /// </summary>
    private static string? GetFileName(HttpResponseMessage response)
    {
        return response.Content.Headers.ContentDisposition?.FileNameStar?.Trim('"')
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
    }

    /// <summary>
    /// Each invalid file-name character, including directory separators, becomes "_". A name that
    /// is empty or only whitespace falls back to a fixed default.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            fileName = fileName.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(fileName) ? "solbevan-print.3mf" : fileName;
    }

}
