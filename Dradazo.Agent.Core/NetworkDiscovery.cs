namespace Dradazo.Agent.Core;

public sealed class NetworkDiscovery
{
    private readonly PrinterSnmpReader reader;

    public NetworkDiscovery(PrinterSnmpReader reader) => this.reader = reader;

    /// <summary>
    /// Asks each address of the expanded targets in turn, after awaiting pause, and reports each
    /// one that answers with a page counter. The callbacks run on the caller's context.
    /// </summary>
    public async Task ScanAsync(IEnumerable<NetworkPrinterConfiguration> targets, Func<CancellationToken, Task> pause, Action<DiscoveredPrinter> found, Action<string> progress, CancellationToken token)
    {
        var addresses = NetworkTargets.Expand(targets);
        for (var i = 0; i < addresses.Count; i++)
        {
            await pause(token);
            var target = addresses[i];
            progress($"Consultando {target.Address} ({i + 1} de {addresses.Count})…");
            MeterReading reading;
            try { reading = await reader.ReadAsync(target, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception) { continue; }
            if (reading.TotalPages is not null) found(new DiscoveredPrinter(target, reading.Printer.Model, reading.Printer.SerialNumber, DateTimeOffset.UtcNow));
        }
    }
}
