namespace Dradazo.Agent.Core;

/// <summary>
/// Identifies the selected USB queues from their CUPS device URIs
/// (usb://MAKE/MODEL?serial=SERIAL). USB page counters are not read.
/// </summary>
public sealed class UsbPrinterCollector : IPrinterCollector
{
    private readonly string[] names;

    public UsbPrinterCollector(string[] names) => this.names = names;

    public string Name => "USB";

    /// <summary>The USB queue names; only the Linux discovery through CUPS exists.</summary>
    public static async Task<string[]> DiscoverAsync(CancellationToken token) => OperatingSystem.IsLinux() ? await LinuxUsbDiscovery.DiscoverAsync(token) : [];

    public async Task CollectAsync(ICollection<MeterReading> readings, CancellationToken token)
    {
        var devices = LinuxUsbDiscovery.Devices(await LinuxUsbDiscovery.QueryAsync(token));
        var missing = new List<string>();
        var unserialized = new List<string>();
        foreach (var name in names)
        {
            var uri = devices.FirstOrDefault(device => device.Name == name).Uri;
            if (uri is null) { missing.Add(name); continue; }
            // hp:/usb/MODEL?serial=... names no maker in its path.
            var parts = (uri.StartsWith("usb://", StringComparison.OrdinalIgnoreCase) ? uri[6..] : "HP/" + uri[8..]).Split('?', 2);
            var path = parts[0].Split('/', 2);
            var serial = parts.Length > 1 ? parts[1].Split('&').FirstOrDefault(pair => pair.StartsWith("serial=", StringComparison.OrdinalIgnoreCase))?[7..] : null;
            // A USB reading is known by its serial number; the server's relay refuses one without it.
            if (string.IsNullOrWhiteSpace(serial)) { unserialized.Add(name); continue; }
            var printer = new PrinterIdentity(PrinterSource.Usb, Uri.UnescapeDataString(path[0]), Uri.UnescapeDataString(path.Length > 1 ? path[1] : ""), Uri.UnescapeDataString(serial), "usb:" + name);
            readings.Add(new MeterReading(printer, DateTimeOffset.UtcNow, null, null, null, null));
        }
        var message = (missing.Count > 0 ? "Não é mais uma fila USB no CUPS: " + string.Join(", ", missing) + ". " : "")
            + (unserialized.Count > 0 ? "Fila USB sem número de série no CUPS: " + string.Join(", ", unserialized) + "." : "");
        if (message.Length > 0) throw new InvalidOperationException(message.TrimEnd());
    }
}
