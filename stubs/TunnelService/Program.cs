// Stand-in for the AzureGrok tunnel service, which can't be reached from here: it provisions endpoints that the
// Microsoft.Azure.Relay stand-in serves on this machine, and serves the releases in the folder named by the setting Releases.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
var releases = app.Configuration["Releases"] ?? "releases";

app.MapGet("/ProvisionEndpoint", (string remoteAddr) =>
{
    var socket = new TcpListener(IPAddress.Loopback, 0);
    socket.Start();
    var port = ((IPEndPoint)socket.LocalEndpoint).Port;
    socket.Stop();
    var name = remoteAddr ?? "t" + Guid.NewGuid().ToString("N")[..12];
    var versions = Directory.Exists(releases) ? Directory.GetDirectories(releases).Select(Path.GetFileName) : [];
    return new
    {
        token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
        endpoint = $"http://{name}.localhost:{port}/",
        serviceEndpoint = $"localhost:{port}",
        latestVersion = versions.MaxBy(v => Version.TryParse(v, out var version) ? version : null),
    };
});

app.MapGet("/releases/AzureGrok/{version}/AzureGrok.exe", (string version) =>
{
    var file = Path.GetFullPath(Path.Combine(releases, version, "AzureGrok.exe"));
    return File.Exists(file) ? Results.File(file) : Results.NotFound();
});

app.Run();
