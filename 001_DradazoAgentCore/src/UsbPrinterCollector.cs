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
        foreach (var name in names)
        {
            var uri = devices.FirstOrDefault(device => device.Name == name).Uri;
            if (uri is null) { missing.Add(name); continue; }
            // hp:/usb/MODEL?serial=... names no maker in its path.
            var parts = (uri.StartsWith("usb://", StringComparison.OrdinalIgnoreCase) ? uri[6..] : "HP/" + uri[8..]).Split('?', 2);
            var path = parts[0].Split('/', 2);
            var serial = parts.Length > 1 ? parts[1].Split('&').FirstOrDefault(pair => pair.StartsWith("serial=", StringComparison.OrdinalIgnoreCase))?[7..] : null;
            var printer = new PrinterIdentity(PrinterSource.Usb, Uri.UnescapeDataString(path[0]), Uri.UnescapeDataString(path.Length > 1 ? path[1] : ""), serial is null ? null : Uri.UnescapeDataString(serial), "usb:" + name);
            readings.Add(new MeterReading(printer, DateTimeOffset.UtcNow, null, null, null, null));
        }
        if (missing.Count > 0) throw new InvalidOperationException("Não é mais uma fila USB no CUPS: " + string.Join(", ", missing) + ".");
    }
}
