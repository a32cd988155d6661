namespace Dradazo.Agent.Core;

public enum PrinterSource { Network, Usb }

public enum AgentStatus { Idle, Collecting, Ready, Pending, Error }

/// <summary>
/// DevicePath is the network address, "usb:" plus the CUPS queue name, or the relay's own key.
/// </summary>
public sealed record PrinterIdentity(PrinterSource Source, string Manufacturer, string Model, string? SerialNumber, string? DevicePath);

/// <summary>
/// Metadata keys: "status", "errors" and "supplies" (a JSON array of {name, percent}).
/// </summary>
public sealed record MeterReading(PrinterIdentity Printer, DateTimeOffset CollectedAt, long? MonoPages, long? ColorPages, long? TotalPages, IReadOnlyDictionary<string, string>? Metadata);

public sealed record DiscoveredPrinter(NetworkPrinterConfiguration Configuration, string Model, string? SerialNumber, DateTimeOffset FoundAt);
