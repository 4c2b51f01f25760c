/*
 * Posts one security event as JSON with eventType, fileName and jobUuid to the server's
 * /api/v1/security/event endpoint, adding a Bearer token only when one is given.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GarraVel.Client.Services;

public class SecurityEventService
{
    private readonly HttpClient _httpClient;

    public SecurityEventService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task SendAsync(
        string serverUrl,
        string apiToken,
        string eventType,
        string fileName,
        string? jobUuid = null)
    {
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                eventType,
                fileName,
                jobUuid
            });

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                $"{serverUrl}/api/v1/security/event");

            request.Content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            if (!string.IsNullOrWhiteSpace(apiToken))
                request.Headers.Add("Authorization", $"Bearer {apiToken}");

            // The response status is not checked and every exception is swallowed, so callers get
            // no signal that an event was lost.
            await _httpClient.SendAsync(request);
        }
        catch
        {
        }
    }
}
