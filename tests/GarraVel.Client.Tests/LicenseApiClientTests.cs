/*
 * Exercises the license API client against a TestHandler that records every request and answers
 * through a per-test function. Each test can therefore check both the parsed result and the exact
 * URL, headers and JSON body that were sent. The tests cover device registration and checking, how
 * refusal status codes map to exception types, bearer-token heartbeats, catalog and reservation
 * parsing, encrypted file download, the print-job calls and the personal license request. The
 * download test builds its response with EncryptedDownload, which reproduces the two-layer AES-GCM
 * scheme the client has to undo.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarraVel.Client.Exceptions;
using GarraVel.Client.Models;
using GarraVel.Client.Services;

namespace GarraVel.Client.Tests;

public class LicenseApiClientTests
{
    /// <summary>
    /// Base URL without a trailing slash; the first test passes it once with a slash and once
    /// without, and both must resolve to the same single-slash path.
    /// </summary>
    private const string Server = "https://lizenz.test";

    /// <summary>
    /// The handler is returned with the client so tests can read Requests after the calls; respond
    /// receives each request together with its already-read body text.
    /// </summary>
    private static (LicenseApiClient Client, TestHandler Handler) Create(Func<HttpRequestMessage, string, HttpResponseMessage> respond)
    {
        var handler = new TestHandler(respond);
        return (new LicenseApiClient(new HttpClient(handler)), handler);
    }

    [Fact]
    public async Task RegisterAndCheckDevice_PostKeyAndHash_ReturnDeviceWithToken()
    {
        // Both calls get the same canned success answer, so the test tells them apart only by the
        // recorded URLs and bodies.
        var (client, handler) = Create((_, _) => TestHandler.Json(
            """{"success":true,"data":{"licensed":true,"device_allowed":true,"device_id":42,"license_status":"aktiv","api_token":"geraet-token"}}"""));

        // Server + "/" here and plain Server on the next call must both produce the single-slash
        // endpoint URIs asserted below.
        var registered = await client.RegisterDeviceAsync(Server + "/", "LIZ-1", "hash-1");
        var checkedDevice = await client.CheckDeviceAsync(Server, "LIZ-1", "hash-1");

        Assert.Equal(42, registered.DeviceId);
        Assert.Equal("geraet-token", checkedDevice.ApiToken);
        Assert.Equal(Server + "/api/v1/license/register-device", handler.Requests[0].Request.RequestUri!.ToString());
        Assert.Equal(Server + "/api/v1/license/check-device", handler.Requests[1].Request.RequestUri!.ToString());
        using var body = JsonDocument.Parse(handler.Requests[1].Body);
        Assert.Equal("LIZ-1", body.RootElement.GetProperty("license_key").GetString());
        Assert.Equal("hash-1", body.RootElement.GetProperty("hardware_hash").GetString());
    }

    /// <summary>
    /// Each status selects one exception: 403 gives DeviceBlockedException, 404 gives
    /// DeviceNotRegisteredException, 401 gives ApiAuthenticationException, and the 400 case gives
    /// InvalidOperationException; in every case the server's error text must become the message.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Forbidden, "Gerät ist gesperrt.", typeof(DeviceBlockedException))]
    [InlineData(HttpStatusCode.NotFound, "Gerät ist nicht registriert.", typeof(DeviceNotRegisteredException))]
    [InlineData(HttpStatusCode.Unauthorized, "Token abgelaufen.", typeof(ApiAuthenticationException))]
    [InlineData(HttpStatusCode.BadRequest, "Lizenz ist abgelaufen.", typeof(InvalidOperationException))]
    public async Task CheckDevice_Refusal_GivesMatchingException(HttpStatusCode status, string error, Type expected)
    {
        var (client, _) = Create((_, _) => TestHandler.Json(JsonSerializer.Serialize(new { success = false, error }), status));

        // ThrowsAnyAsync<Exception> accepts any exception; IsType below then demands the exact
        // type, so a subclass would fail.
        var exception = await Assert.ThrowsAnyAsync<Exception>(() => client.CheckDeviceAsync(Server, "LIZ-1", "hash-1"));

        Assert.IsType(expected, exception);
        Assert.Equal(error, exception.Message);
    }

    [Fact]
    public async Task Heartbeat_SendsBearerToken_WithoutTokenSendsNothing_AndBareRefusalIsAuthenticationError()
    {
        var revoked = false;
        // Once revoked is set, the handler answers a bare 401 with no JSON body, which still has
        // to map to ApiAuthenticationException.
        var (client, handler) = Create((_, _) => revoked
            ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
            : TestHandler.Json("""{"success":true,"data":{"device_id":7}}"""));

        var data = await client.HeartbeatAsync(Server, "geraet-token");
        // An empty token has to throw without sending anything: the handler ends up with two
        // recorded requests, not three.
        await Assert.ThrowsAsync<ApiAuthenticationException>(() => client.HeartbeatAsync(Server, ""));
        revoked = true;
        await Assert.ThrowsAsync<ApiAuthenticationException>(() => client.HeartbeatAsync(Server, "geraet-token"));

        Assert.Equal(7, data.DeviceId);
        // These are the first heartbeat and the revoked one; the empty-token call never reached
        // the handler.
        Assert.Equal(2, handler.Requests.Count);
        var request = handler.Requests[0].Request;
        Assert.Equal("Bearer geraet-token", request.Headers.Authorization!.ToString());
        Assert.EndsWith("/api/v1/license/heartbeat", request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task CatalogAndReserve_ReadServerJson()
    {
        // Routes by path suffix: the catalog path gets the catalog payload, and every other
        // request, here the reservation, gets the reservation payload.
        var (client, handler) = Create((request, _) => request.RequestUri!.AbsolutePath.EndsWith("catalog")
            ? TestHandler.Json("""{"success":true,"data":{"count":1,"items":[{"part_license_id":3,"print_profile_id":5,"part_name":"Halter","remaining_prints":null}]}}""")
            : TestHandler.Json("""{"success":true,"data":{"job_uuid":"job-1","remaining_prints":4,"reservation_minutes":30,"download_url":"/api/v1/print/download/job-1","download_token":"dl","creator_name":"Ersteller","customer_name":"Kunde"}}"""));

        var catalog = await client.GetCatalogAsync(Server, "geraet-token");
        var reservation = await client.ReserveAsync(Server, 3, 5, "Ref", 42, "geraet-token");

        var item = Assert.Single(catalog.Items);
        Assert.Equal(1, catalog.Count);
        // remaining_prints is null in the JSON and must show as "unbegrenzt" in
        // RemainingPrintsDisplay, so null stands for no print limit.
        Assert.Equal((3, 5, "Halter", "unbegrenzt"), (item.PartLicenseId, item.PrintProfileId, item.PartName, item.RemainingPrintsDisplay));
        Assert.Equal(("job-1", 4, 30, "dl", "Ersteller", "Kunde"),
            (reservation.JobUuid, reservation.RemainingPrints, reservation.ReservationMinutes, reservation.DownloadToken, reservation.CreatorName, reservation.CustomerName));
        using var body = JsonDocument.Parse(handler.Requests[1].Body);
        Assert.Equal(3, body.RootElement.GetProperty("part_license_id").GetInt32());
        // The reservation body must carry the 42 passed as the fifth argument, read as a 64-bit
        // number.
        Assert.Equal(42, body.RootElement.GetProperty("device_id").GetInt64());
    }

    [Fact]
    public async Task Download_DecryptsFile_AndWrongDownloadTokenFails()
    {
        // Random GUIDs in the content and the file name keep repeated runs from picking up each
        // other's files.
        var original = Encoding.UTF8.GetBytes("3MF-Inhalt " + Guid.NewGuid());
        var fileName = $"teil-{Guid.NewGuid():N}.3mf";
        // The served name ends in ".enc"; the asserted path shows that the client saves the file
        // without that suffix.
        var (client, handler) = Create((_, _) => EncryptedDownload(original, "geraet-token", "dl-token", fileName + ".enc"));
        var downloadDirectory = Path.Combine(Path.GetTempPath(), "GarraVelTests", Guid.NewGuid().ToString("N"));

        // An absolute URL on another host is passed, yet the recorded request goes to Server with
        // the same path, so only the URL's path is used.
        var path = await client.DownloadAsync(Server, "https://anderer.host/api/v1/print/download/job-1", downloadDirectory, "geraet-token", "dl-token");

        Assert.Equal(Path.Combine(downloadDirectory, fileName), path);
        Assert.Equal(original, await File.ReadAllBytesAsync(path));
        Assert.Equal(Server + "/api/v1/print/download/job-1", handler.Requests[0].Request.RequestUri!.ToString());
        File.Delete(path);
        // The response is still keyed to "dl-token"; with another download token the client
        // derives a different wrapping key, and the GCM tag check on the wrapped key throws.
        await Assert.ThrowsAnyAsync<CryptographicException>(
            () => client.DownloadAsync(Server, "/api/v1/print/download/job-1", downloadDirectory, "geraet-token", "falsches-token"));
    }

    /// <summary>Verschlüsselt wie der Server: Dateischlüssel unter AES-GCM, eingepackt unter HMAC-SHA256(SHA-256(Token), Transportkontext).</summary>
    internal static HttpResponseMessage EncryptedDownload(byte[] original, string apiToken, string downloadToken, string fileName)
    {
        // 32 random bytes, so the file itself is encrypted with AES-256-GCM.
        var fileKey = RandomNumberGenerator.GetBytes(32);
        var (fileNonce, fileTag, encryptedFile) = Encrypt(fileKey, original);
        // The wrapping key is HMAC-SHA256, keyed by the SHA-256 of the API token, over the context
        // prefix plus the download token; unwrapping needs both tokens to match. The 32-byte
        // output is again an AES-256 key.
        var wrappingKey = HMACSHA256.HashData(SHA256.HashData(Encoding.UTF8.GetBytes(apiToken)), Encoding.UTF8.GetBytes("GarraVel:transport:" + downloadToken));
        var (keyNonce, keyTag, wrappedKey) = Encrypt(wrappingKey, fileKey);

        // The body carries only the file ciphertext; nonces, tags and the wrapped key travel
        // Base64-encoded in five custom headers, and the Content-Disposition name becomes the
        // saved file name.
        var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(encryptedFile) };
        response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = fileName };
        response.Headers.Add("X-Solbevan-File-Nonce", Convert.ToBase64String(fileNonce));
        response.Headers.Add("X-Solbevan-File-Tag", Convert.ToBase64String(fileTag));
        response.Headers.Add("X-Solbevan-Key-Nonce", Convert.ToBase64String(keyNonce));
        response.Headers.Add("X-Solbevan-Key-Tag", Convert.ToBase64String(keyTag));
        response.Headers.Add("X-Solbevan-Wrapped-Key", Convert.ToBase64String(wrappedKey));
        return response;
    }

    /// <summary>
    /// Each call draws a fresh 12-byte nonce and yields a 16-byte tag; GCM ciphertext has the
    /// plaintext's length, so a 32-byte file key wraps to 32 bytes.
    /// </summary>
    private static (byte[] Nonce, byte[] Tag, byte[] Cipher) Encrypt(byte[] key, byte[] plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        // With tag size 16 fixed here, Encrypt requires the tag buffer to be exactly 16 bytes.
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);
        return (nonce, tag, cipher);
    }

    [Fact]
    public async Task PrintCalls_CarryJobAndHash_AndRefusalSurfacesServerError()
    {
        // Routes by path ending: signature answers with hash and signature at top level, without a
        // data wrapper; cancel answers success:false with an error; everything else answers
        // success:true.
        var (client, handler) = Create((request, _) => request.RequestUri!.AbsolutePath.EndsWith("signature")
            ? TestHandler.Json("""{"success":true,"file_sha256":"abc","signature":"sig"}""")
            : request.RequestUri.AbsolutePath.EndsWith("cancel")
                ? TestHandler.Json("""{"success":false,"error":"Auftrag bereits bestätigt."}""")
                : TestHandler.Json("""{"success":true}"""));

        await client.StoreHashAsync(Server, "job-1", "abc", "geraet-token");
        var signature = await client.GetSignatureAsync(Server, "job-1", "geraet-token");
        await client.ConfirmAsync(Server, "job-1", "abc", "geraet-token");
        // The refusal arrives with HTTP 200, so the client must check the success flag itself and
        // raise the error text as the message.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => client.CancelAsync(Server, "job-1", "Grund", "geraet-token"));

        Assert.Equal(("abc", "sig"), (signature.FileHash, signature.Signature));
        Assert.Equal("Auftrag bereits bestätigt.", refusal.Message);
        // The calls are awaited one after another, so the recorded last segments appear in exactly
        // the call order.
        Assert.Equal(["store-hash", "signature", "confirm", "cancel"], handler.Requests.Select(r => r.Request.RequestUri!.Segments[^1]));
        foreach (var (_, body) in handler.Requests)
        {
            Assert.Equal("job-1", JsonDocument.Parse(body).RootElement.GetProperty("job_uuid").GetString());
        }

        // Requests[2] is the confirm call, which must repeat the file hash as file_sha256.
        Assert.Equal("abc", JsonDocument.Parse(handler.Requests[2].Body).RootElement.GetProperty("file_sha256").GetString());
    }

    [Fact]
    public async Task PersonalLicenseRequest_SendsSnakeCase_AndRefusalSurfacesMessage()
    {
        var refuse = false;
        // After the switch, the answer is 422 with its text under "message" instead of "error",
        // and that text must still surface as the exception message.
        var (client, handler) = Create((_, _) => refuse
            ? TestHandler.Json("""{"success":false,"message":"E-Mail-Adresse fehlt."}""", HttpStatusCode.UnprocessableEntity)
            : TestHandler.Json("""{"success":true}"""));
        var request = new PersonalLicenseRequest { Name = "Eva", Email = "eva@example.test", OrderNumber = "B-7", BedLengthMm = "250", HardwareHash = "hash-1" };

        await client.SendPersonalLicenseRequestAsync(Server, request);
        refuse = true;
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SendPersonalLicenseRequestAsync(Server, request));

        Assert.Equal("E-Mail-Adresse fehlt.", refusal.Message);
        // Body of the first, accepted request: property names are snake_case, and the bed length
        // is sent as a string.
        var body = JsonDocument.Parse(handler.Requests[0].Body).RootElement;
        Assert.Equal(("eva@example.test", "B-7", "250", "hash-1"),
            (body.GetProperty("email").GetString(), body.GetProperty("order_number").GetString(), body.GetProperty("bed_length_mm").GetString(), body.GetProperty("hardware_hash").GetString()));
        Assert.EndsWith("/api/v1/personal-license-request", handler.Requests[0].Request.RequestUri!.AbsolutePath);
    }
}
