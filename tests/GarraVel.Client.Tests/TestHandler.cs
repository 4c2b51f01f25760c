/*
 * Stands in for the network in the client tests. It reads each request body to text, appends
 * request and body to Requests in arrival order, then lets the supplied function choose the
 * response.
 */
using System.Net;
using System.Text;

namespace GarraVel.Client.Tests;

/// <summary>
/// HttpMessageHandler des Tests: zeichnet jede Anfrage mit ihrem Inhalt auf und antwortet über die übergebene Funktion.
/// </summary>
internal sealed class TestHandler(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        // The lock keeps concurrent requests, such as timed heartbeats from a background loop,
        // from racing on the list.
        lock (Requests)
        {
            Requests.Add((request, body));
        }

        return respond(request, body);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}
