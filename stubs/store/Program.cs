// Stand-in for the store's server, which receives the agents' readings and commands them from
// its web panel. Not the real service: it runs on this machine over HTTPS with a self-signed
// certificate that it makes on its first start, and serves only the routes that the agent
// calls. Its enrolments and releases come from a data file; /panel/... lets a person queue a
// remote command and see what the agents sent.
// Usage: dotnet run --project stubs/store -- DATA_FILE CERTIFICATE_PEM_OUT [PORT]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(args[0]))!;
var port = args.Length > 2 ? int.Parse(args[2]) : 8443;

// The certificate is made once and kept beside the PEM, so agents keep trusting a restarted store.
var pfx = Path.ChangeExtension(args[1], ".pfx");
if (!File.Exists(pfx))
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddIpAddress(IPAddress.Loopback);
    names.AddDnsName("localhost");
    request.CertificateExtensions.Add(names.Build());
    using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
    File.WriteAllText(args[1], created.ExportCertificatePem());
}
var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

var commands = new List<JsonObject>();
var received = new List<JsonObject>();
long nextCommand = 1;

// The enrolment of the request's Bearer token, or null for an unknown one.
JsonNode? Enrolment(HttpRequest http) =>
    data["enrolments"]!.AsArray().FirstOrDefault(e => "Bearer " + e!["token"]!.GetValue<string>() == http.Headers.Authorization.ToString());

IResult Received(string route, JsonNode enrolment, JsonNode? body, IResult answer)
{
    lock (received) received.Add(new JsonObject { ["at"] = DateTimeOffset.Now, ["route"] = route, ["token"] = enrolment["token"]!.GetValue<string>(), ["body"] = body?.DeepClone() });
    Console.WriteLine($"{route} {body?.ToJsonString()}");
    return answer;
}

app.MapGet("/agent/identity", (HttpRequest http) => Enrolment(http) is { } enrolment
    ? Received("identity", enrolment, null, Results.Json(new { organization_name = enrolment["organization_name"]!.GetValue<string>(), installation_name = enrolment["installation_name"]!.GetValue<string>() }))
    : Results.Unauthorized());

app.MapPost("/agent/poll", async (HttpRequest http) =>
{
    if (Enrolment(http) is not { } enrolment) return Results.Unauthorized();
    JsonObject? next;
    lock (commands) next = commands.FirstOrDefault(c => c["token"]!.GetValue<string>() == enrolment["token"]!.GetValue<string>() && c["completed"] is null);
    return Received("poll", enrolment, await http.ReadFromJsonAsync<JsonNode>(), Results.Json(new { command = next is null ? null : new { id = next["id"]!.GetValue<long>() } }));
});

app.MapPost("/agent/commands/{id:long}/complete", async (HttpRequest http, long id) =>
{
    if (Enrolment(http) is not { } enrolment) return Results.Unauthorized();
    var body = await http.ReadFromJsonAsync<JsonNode>();
    JsonObject? command;
    lock (commands)
    {
        command = commands.FirstOrDefault(c => c["id"]!.GetValue<long>() == id && c["token"]!.GetValue<string>() == enrolment["token"]!.GetValue<string>());
        // A completion closes the command unless it carries the agent's paused message; that one runs later.
        if (command is not null && body is not null && (string?)body["message"] != "Coleta pausada localmente pelo operador.") command["completed"] = body.DeepClone();
    }
    return Received("complete " + id, enrolment, body, command is null ? Results.NotFound() : Results.Ok());
});

app.MapPost("/agent/readings", async (HttpRequest http) =>
{
    if (Enrolment(http) is not { } enrolment) return Results.Unauthorized();
    var body = await http.ReadFromJsonAsync<JsonNode>();
    return Received("readings", enrolment, body, Results.Json(new { accepted = body?["readings"]?.AsArray().Count ?? 0 }));
});

app.MapGet("/agent/updates/{product}", (string product) => data["releases"]?[product] is { } release ? Results.Json(release) : Results.NotFound());

// For a person: queue a remote command for an enrolment, and see what the agents sent.
app.MapPost("/panel/commands", (string token) =>
{
    lock (commands)
    {
        var command = new JsonObject { ["id"] = nextCommand++, ["token"] = token };
        commands.Add(command);
        return Results.Json(command);
    }
});
app.MapGet("/panel/received", () => { lock (received) return Results.Json(received); });

app.Run();
