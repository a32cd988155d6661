namespace Dradazo.Agent.Core;

/// <summary>
/// The agent's saved settings. The defaults are what the settings page shows before a load.
/// </summary>
public sealed record AgentConfiguration
{
    public string Role { get; init; } = "server";
    public string ApiBaseUrl { get; init; } = "";
    public string EnrollmentToken { get; init; } = "";
    public string InstallationId { get; init; } = "";
    public string OfflineLicense { get; init; } = "";
    public string ProxyMode { get; init; } = "system";
    public string ProxyUrl { get; init; } = "";
    public string ProxyUsername { get; init; } = "";
    public string ProxyPassword { get; init; } = "";
    public string RelayHost { get; init; } = "";
    public int RelayPort { get; init; } = 9443;
    public string RelayToken { get; init; } = "";
    public string RelayCertificate { get; init; } = "";
    public int CollectionIntervalMinutes { get; init; } = 30;
    public int SyncIntervalMinutes { get; init; } = 30;
    public bool AutomaticSyncEnabled { get; init; }
    public bool NetworkCollectionEnabled { get; init; } = true;
    public bool UsbCollectionEnabled { get; init; }
    public bool EmbeddedCollectionEnabled { get; init; }
    public bool RelayEnabled { get; init; }
    public List<NetworkPrinterConfiguration> NetworkPrinters { get; init; } = [];
}

/// <summary>
/// One line of the settings page's address list: an address, network or range, with the SNMP
/// settings and counter OIDs that its printers share.
/// </summary>
public sealed record NetworkPrinterConfiguration
{
    public string Address { get; set; } = "";
    public string Community { get; set; } = "public";
    public int Port { get; set; } = 161;
    public int TimeoutMilliseconds { get; set; } = 2000;
    /// <summary>Printer-MIB indexes: hrDeviceIndex and prtMarkerIndex.</summary>
    public int DeviceIndex { get; set; } = 1;
    public int MarkerIndex { get; set; } = 1;
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string MonoCounterOid { get; set; } = "";
    public string ColorCounterOid { get; set; } = "";
}
