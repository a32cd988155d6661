/*
 * Relays USB meter readings from one agent to another over TLS on TCP. The server side binds a
 * listener with a persisted self-signed certificate, then RunAsync accepts up to four concurrent
 * connections and hands each to HandleAsync. Each connection carries one length-prefixed JSON
 * packet, which is checked against the shared pairing key and field limits before it reaches the
 * receive callback. The sender's SendAsync pins the server certificate by SHA-256 fingerprint,
 * writes the packet and expects the accepted count back. Both directions use the same framing: a
 * 4-byte big-endian length, then at most 1 MiB of body.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Dradazo.Agent.Core;

public sealed class AgentRelay : IDisposable
{
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly string token;
    private readonly Func<MeterReading[], Task> receive;
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// Caps concurrent handlers at four. RunAsync takes a slot before accepting, and HandleAsync
    /// releases it in its finally block.
    /// </summary>
    private readonly SemaphoreSlim clients = new(4);

    public AgentRelay(AgentConfiguration config, Func<MeterReading[], Task> receive)
    {
        // The sender enforces the same 32-character minimum in SendAsync.
        if (config.RelayToken.Length < 32) throw new InvalidOperationException("A chave de pareamento precisa ter pelo menos 32 caracteres.");
        token = config.RelayToken;
        this.receive = receive;
        certificate = Certificate();
        // Listens on every interface, but nothing is accepted until RunAsync calls Start.
        listener = new TcpListener(IPAddress.Any, config.RelayPort);
    }

    public static X509Certificate2 Certificate()
    {
        // The certificate is persisted so its fingerprint stays stable across restarts, because
        // senders pin that fingerprint.
        string file = Path.Combine(AgentFiles.Root, "relay-certificate.pfx");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(AgentFiles.Root);
            using var key = RSA.Create(3072);
            var request = new CertificateRequest("CN=DRADAZO Agent Local", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Backdating the start by one day tolerates clock skew between machines.
            using var value = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllBytes(file, value.Export(X509ContentType.Pfx));
            // The PFX holds the private key, so on non-Windows systems it is limited to owner read
            // and write.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return new X509Certificate2(File.ReadAllBytes(file));
    }

    /// <summary>
    /// Produces 64 uppercase hex characters from the DER certificate, the form SendAsync compares
    /// with the configured value after removing colons.
    /// </summary>
    public static string Fingerprint(X509Certificate certificate) => Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData()));

    public async Task RunAsync()
    {
        listener.Start();
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                // A fifth connection waits here until a handler releases its slot.
                await clients.WaitAsync(stopping.Token);
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping.Token); }
                catch { clients.Release(); throw; }
                _ = HandleAsync(client);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
        {
            // The handshake, read, callback and reply share one 25-second budget, which Dispose
            // also cancels through the linked token.
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            try
            {
                using var tls = new SslStream(client.GetStream());
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = certificate }, deadline.Token);
                var bytes = await ReadAsync(tls, deadline.Token);
                var packet = JsonSerializer.Deserialize<Packet>(bytes) ?? throw new InvalidDataException();
                // Hashing both keys gives FixedTimeEquals equal-length inputs, so the comparison
                // time does not reveal where they differ.
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(packet.Token)), SHA256.HashData(Encoding.UTF8.GetBytes(token)))) throw new InvalidDataException();
                if (packet.Readings.Length > 100 || packet.Readings.Any(r => r.Printer.Source != PrinterSource.Usb || string.IsNullOrWhiteSpace(r.Printer.SerialNumber) || r.Printer.SerialNumber!.Length > 180 || r.CollectedAt > DateTimeOffset.UtcNow.AddMinutes(1))) throw new InvalidDataException();
                if (packet.Readings.Any(r => r.MonoPages < 0 || r.ColorPages < 0 || r.TotalPages < 0 || r.Printer.Manufacturer.Length > 120 || r.Printer.Model.Length > 180 || r.Metadata?.Any(pair => pair.Value.Length > 12_000) == true)) throw new InvalidDataException();
                if (!Guid.TryParse(packet.InstallationId, out var installation)) throw new InvalidDataException();
                // The device path becomes "relay:{installation}:{serial}", so a printer keeps the
                // same key on this side whatever path the sender had.
                var stableReadings = packet.Readings.Select(r => r with { Printer = r.Printer with { DevicePath = "relay:" + packet.InstallationId + ":" + r.Printer.SerialNumber } }).ToArray();
                await receive(stableReadings);
                // The reply is sent only after receive completes, and SendAsync checks that this
                // count matches what it sent.
                await WriteAsync(tls, JsonSerializer.SerializeToUtf8Bytes(new { accepted = packet.Readings.Length }), deadline.Token);
            }
            catch (Exception) { /* Avoid leaking parser details to unauthenticated peers. */ }
            finally { clients.Release(); }
        }
    }

    public static async Task SendAsync(AgentConfiguration config, MeterReading[] readings, CancellationToken token)
    {
        // A fingerprint given as "AB:CD:…" with colons counts as 64 characters once they are
        // removed.
        if (config.RelayToken.Length < 32 || config.RelayCertificate.Replace(":", "").Length != 64) throw new InvalidOperationException("Configure a chave e a identificação do certificado do Agent servidor.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        using var client = new TcpClient();
        await client.ConnectAsync(config.RelayHost, config.RelayPort, deadline.Token);
        // The callback ignores chain and name errors and accepts only the pinned fingerprint,
        // which lets the self-signed server certificate pass.
        using var tls = new SslStream(client.GetStream(), false, (_, cert, _, _) => cert != null && string.Equals(Fingerprint(cert), config.RelayCertificate.Replace(":", ""), StringComparison.OrdinalIgnoreCase));
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = config.RelayHost }, deadline.Token);
        await WriteAsync(tls, JsonSerializer.SerializeToUtf8Bytes(new Packet(config.RelayToken, config.InstallationId, readings)), deadline.Token);
        using var response = JsonDocument.Parse(await ReadAsync(tls, deadline.Token));
        // GetProperty throws if the server replied without "accepted".
        if (response.RootElement.GetProperty("accepted").GetInt32() != readings.Length) throw new InvalidOperationException("O servidor local não confirmou as leituras.");
    }

    private static async Task WriteAsync(Stream stream, byte[] bytes, CancellationToken token)
    {
        // The 1 MiB cap matches ReadAsync, so an oversized batch fails here before it is sent.
        if (bytes.Length > 1_048_576) throw new InvalidDataException("Lote de leituras muito grande.");
        // For example, a 300-byte body gets the prefix 00 00 01 2C.
        await stream.WriteAsync(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(bytes.Length)), token);
        await stream.WriteAsync(bytes, token);
        await stream.FlushAsync(token);
    }

    private static async Task<byte[]> ReadAsync(Stream stream, CancellationToken token)
    {
        var size = new byte[4];
        await stream.ReadExactlyAsync(size, token);
        var length = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(size));
        // A zero, negative or oversized length is rejected before any buffer is allocated.
        if (length is < 1 or > 1_048_576) throw new InvalidDataException();
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, token);
        return bytes;
    }

    private sealed record Packet(string Token, string InstallationId, MeterReading[] Readings);

    public void Dispose() { stopping.Cancel(); listener.Stop(); }
}
