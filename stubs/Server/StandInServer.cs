// Stand-in online services: one small server on 127.0.0.1 that reads calendars and events from a JSON
// data file and answers the Microsoft Graph, EWS (over HTTPS with a self-signed certificate for
// localhost) and Google OAuth/Calendar calls that the parts make.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn;

public sealed partial class StandInServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    public StandInData Data { get; }
    public string HttpAddress { get; private set; }
    public string HttpsAddress { get; private set; }
    public string CertificatePemPath { get; }

    /// <summary>The settings that point the parts at this server, as environment variables.</summary>
    public (string name, string value)[] Settings =>
    [
        ("GRAPH_BASE_URL", HttpAddress + "/v1.0"),
        ("EWS_URL", HttpsAddress + "/EWS/Exchange.asmx"),
        ("GOOGLE_TOKEN_URL", HttpAddress + "/token"),
        ("GOOGLE_CALENDAR_BASE_URL", HttpAddress + "/calendar/v3"),
        ("SSL_CERT_FILE", CertificatePemPath),
    ];

    private StandInServer(StandInData data, int httpPort, int httpsPort, string certificatePemPath)
    {
        Data = data;
        CertificatePemPath = Path.GetFullPath(certificatePemPath);
        var certificate = Certificate.Value;
        File.WriteAllText(CertificatePemPath, certificate.ExportCertificatePem());

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            // The HTTPS listener uses a self-signed certificate made in this process and written
            // out as PEM for SSL_CERT_FILE, unlike the real EWS service, whose certificate comes
            // from a public authority.
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        _app = builder.Build();
        MapGraph(_app);
        MapEws(_app);
        MapGoogle(_app);
    }

    partial void MapGraph(WebApplication app);
    partial void MapEws(WebApplication app);
    partial void MapGoogle(WebApplication app);

    public static async Task<StandInServer> StartAsync(string dataFile, int httpPort = 0, int httpsPort = 0, string certificatePemPath = null)
    {
        var data = JsonSerializer.Deserialize<StandInData>(File.ReadAllText(dataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var server = new StandInServer(data, httpPort, httpsPort,
            certificatePemPath ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataFile)), "stand-in-cert.pem"));
        await server._app.StartAsync();
        var addresses = server._app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
        server.HttpAddress = addresses.First(a => a.StartsWith("http:")).Replace("127.0.0.1", "localhost");
        server.HttpsAddress = addresses.First(a => a.StartsWith("https:")).Replace("127.0.0.1", "localhost");
        return server;
    }

    // One certificate a process, so that a client that trusted it once trusts every server started after.
    private static readonly Lazy<X509Certificate2> Certificate = new(CreateCertificate);

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    public static async Task Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: server <data.json> [http-port] [https-port]");
            return;
        }
        await using var server = await StartAsync(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080, args.Length > 2 ? int.Parse(args[2]) : 5443);
        foreach (var (name, value) in server.Settings)
            Console.WriteLine($"export {name}={value}");
        await server._app.WaitForShutdownAsync();
    }
}

/// <summary>The data file: the credentials that the services accept and the calendars with their events.
/// Event times are wall-clock times in the mailbox time zone (a Windows zone id).</summary>
public partial class StandInData
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string TimeZone { get; set; } = "UTC";
    public StandInCalendar[] Calendars { get; set; } = [];
}

public partial class StandInCalendar
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Color { get; set; }
    public bool IsDefault { get; set; }
    public StandInEvent[] Events { get; set; } = [];
}

public partial class StandInEvent
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDay { get; set; }
    public string[] Categories { get; set; } = [];
}
