using System.Net;
using System.Net.Sockets;

namespace Dradazo.Agent.Tests;

public class RelayTests
{
    [Fact]
    public async Task AUsbClientsReadingsReachTheServerOverPinnedTlsAndNothingElseDoes()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new AgentConfiguration { Role = "server", RelayEnabled = true, RelayPort = port, RelayToken = "8F14E45FCEEA167A5A36DEDD4BEA2543A1B2C3D4E5F60718" };
        var received = new List<MeterReading>();
        using var relay = new AgentRelay(server, readings => { lock (received) received.AddRange(readings); return Task.CompletedTask; });
        _ = relay.RunAsync();
        using var certificate = AgentRelay.Certificate();
        var client = new AgentConfiguration
        {
            Role = "client", RelayHost = "127.0.0.1", RelayPort = port, RelayToken = server.RelayToken, InstallationId = Guid.NewGuid().ToString(),
            RelayCertificate = string.Join(':', AgentRelay.Fingerprint(certificate).Chunk(2).Select(pair => new string(pair)))
        };

        await AgentRelay.SendAsync(client, [TestSupport.UsbReading("VNB3K12345", 7)], default);
        Assert.Equal($"relay:{client.InstallationId}:VNB3K12345", Assert.Single(received).Printer.DevicePath);

        await Assert.ThrowsAnyAsync<Exception>(() => AgentRelay.SendAsync(client with { RelayToken = new string('0', 48) }, [TestSupport.UsbReading("X1", 1)], default));
        await Assert.ThrowsAnyAsync<Exception>(() => AgentRelay.SendAsync(client with { RelayCertificate = new string('A', 64) }, [TestSupport.UsbReading("X2", 1)], default));
        var usb = TestSupport.UsbReading("X3", 1);
        var network = usb with { Printer = usb.Printer with { Source = PrinterSource.Network } };
        await Assert.ThrowsAnyAsync<Exception>(() => AgentRelay.SendAsync(client, [network], default));
        Assert.Single(received);
        Assert.Throws<InvalidOperationException>(() => new AgentRelay(server with { RelayToken = "curta" }, _ => Task.CompletedTask));
    }
}
