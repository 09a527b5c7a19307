// Stand-in for the servers FenviRa calls: the service's own servers and its report upload (diag.vpnhost.example),
// ipinfo.io, Cloudflare at 1.1.1.1 (trace and DNS-over-HTTPS) and the control sites. stubs/run.sh starts it on port 443
// of the stand-in network; every answer is computed from the request, the hosts file and ipinfo.tsv.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

var app = WebApplication.Create(args);
var reports = Environment.GetEnvironmentVariable("STUB_REPORTS") ?? Path.GetTempPath();
// DoH's JSON keeps its names as written ("Status", "Answer"), unlike ASP.NET's camelCase default.
var dohJson = new JsonSerializerOptions();

// The identity row of an address in ipinfo.tsv (address, org, country, city), or null.
string[]? Identity(IPAddress? address) => File.ReadLines(Path.Combine(app.Environment.ContentRootPath, "ipinfo.tsv"))
    .Select(line => line.Split('\t'))
    .FirstOrDefault(row => row.Length == 4 && row[0] == address?.MapToIPv4().ToString());

// Every answer closes its connection, so the runner's next request to a name looks it up again.
app.Use((context, next) =>
{
    context.Response.Headers.Connection = "close";
    return next(context);
});

app.MapGet("/", () => Results.Ok());
app.MapGet("/generate_204", () => Results.NoContent());

app.MapGet("/json", (HttpContext context) =>
{
    var ip = context.Connection.RemoteIpAddress?.MapToIPv4().ToString();
    var row = Identity(context.Connection.RemoteIpAddress);
    return Results.Json(row is null
        ? new Dictionary<string, string?> { ["ip"] = ip }
        : new Dictionary<string, string?> { ["ip"] = ip, ["org"] = row[1], ["country"] = row[2], ["city"] = row[3] });
});

app.MapGet("/cdn-cgi/trace", (HttpContext context) =>
{
    var row = Identity(context.Connection.RemoteIpAddress);
    var lines = $"h={context.Request.Host.Host}\nip={context.Connection.RemoteIpAddress?.MapToIPv4()}\nts={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}\n";
    return Results.Text(row is null ? lines : lines + $"loc={row[2]}\n");
});

app.MapGet("/dns-query", async (string name) =>
{
    try
    {
        var addresses = await Dns.GetHostAddressesAsync(name, AddressFamily.InterNetwork);
        return Results.Json(new { Status = 0, Answer = addresses.Select(a => new { name, type = 1, data = a.ToString() }) },
            dohJson, "application/dns-json");
    }
    catch (SocketException)
    {
        return Results.Json(new { Status = 3 }, dohJson, "application/dns-json");
    }
});

app.MapPost("/api/report", async (HttpRequest request) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    try
    {
        JsonDocument.Parse(body).Dispose();
    }
    catch (JsonException ex)
    {
        return Results.Text(ex.Message, statusCode: 400);
    }

    var id = $"report-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json";
    await File.WriteAllTextAsync(Path.Combine(reports, id), body);
    return Results.Json(new { id });
});

app.Run();
