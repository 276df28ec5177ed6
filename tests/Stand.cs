namespace NorbeVik.Tests;

using System.Net;
using System.Net.Sockets;

/// <summary>
/// Every test runs in this collection, one at a time: the user's folders are swapped for a fresh
/// temporary one, and the panel stand-in listens on a free port with the device token "device".
/// The Xprinter stand-in (stubs/printer) must have run.
/// </summary>
[CollectionDefinition(nameof(Stand))]
public sealed class Stand : ICollectionFixture<Stand>
{
    public const string Token = "device";
    public static readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),
        "norbevik-" + Guid.NewGuid().ToString("N"))).FullName;
    public readonly string Url;

    public Stand()
    {
        foreach (string name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME" })
            Environment.SetEnvironmentVariable(name, Home);
        TcpListener free = new(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        new Panel(port, Token);
        Url = $"http://127.0.0.1:{port}/";
    }

    public JsonNode Call(string path, string? body = null)
    {
        using WebClient web = new();
        return JsonNode.Parse(body == null ? web.DownloadString(Url + path) : web.UploadString(Url + path, body))!;
    }
}
