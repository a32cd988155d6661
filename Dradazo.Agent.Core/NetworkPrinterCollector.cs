namespace Dradazo.Agent.Core;

public sealed class NetworkPrinterCollector : IPrinterCollector
{
    private readonly IReadOnlyList<NetworkPrinterConfiguration> printers;
    private readonly PrinterSnmpReader reader;
    private readonly Action<string, bool> log;

    public NetworkPrinterCollector(IReadOnlyList<NetworkPrinterConfiguration> printers, PrinterSnmpReader reader, Action<string, bool> log)
    {
        this.printers = printers;
        this.reader = reader;
        this.log = log;
    }

    public string Name => "Rede SNMP";

    /// <summary>
    /// Reads every printer; the ones that do not answer are logged and reported together as one
    /// failure once the others were read.
    /// </summary>
    public async Task CollectAsync(ICollection<MeterReading> readings, CancellationToken token)
    {
        var silent = new List<string>();
        foreach (var printer in printers)
        {
            try
            {
                var reading = await reader.ReadAsync(printer, token);
                readings.Add(reading);
                log($"{printer.Address} · {reading.Printer.Model} · total: {reading.TotalPages?.ToString() ?? "não informado"}", false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                silent.Add(printer.Address);
                log(printer.Address + ": " + exception.Message, true);
            }
        }
        if (silent.Count > 0) throw new InvalidOperationException("Sem resposta de " + string.Join(", ", silent) + ".");
    }
}
