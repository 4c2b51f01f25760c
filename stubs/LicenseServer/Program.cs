// Stand-in des TELSAREX-Lizenzservers (API v1 und v3), der hier nicht verfügbar ist.
// Er lehnt jede Anfrage ab (403) und besteht damit keine Lizenz-, Geräte- oder Slicer-Prüfung, niemals.
// Start: dotnet run --project stubs/LicenseServer [-- http://127.0.0.1:5080/]
using System.Net;
using System.Text;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
if (!prefix.EndsWith('/'))
{
    prefix += "/";
}

var refusal = Encoding.UTF8.GetBytes("""{"success":false,"error":"Lizenz abgelehnt.","message":"Lizenz abgelehnt."}""");
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Lizenzserver-Stand-in hört auf {prefix} und lehnt jede Anfrage ab.");

while (true)
{
    var context = await listener.GetContextAsync();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.PathAndQuery} -> 403");
    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.ContentLength64 = refusal.Length;
    await context.Response.OutputStream.WriteAsync(refusal);
    context.Response.Close();
}
