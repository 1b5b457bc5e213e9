using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using StandIn;

/// <summary>The stand-in online services started on a data object, with the parts' settings pointed at them.</summary>
public static class StandInServices
{
    public static async Task<StandInServer> StartAsync(object data)
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("stand-in").FullName, "data.json");
        File.WriteAllText(file, JsonSerializer.Serialize(data));
        var server = await StandInServer.StartAsync(file, certificatePemPath: Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
        foreach (var (name, value) in server.Settings)
            Environment.SetEnvironmentVariable(name, value);
        return server;
    }
}
