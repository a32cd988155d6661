using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Dradazo.Agent.Core;

public static class NetworkTargets
{
    /// <summary>
    /// One configuration per IPv4 address, from lines that are an address, a CIDR network or a
    /// "first-last" range. Each copy keeps its line's other fields; a repeated address is kept
    /// once, from its first line.
    /// </summary>
    public static List<NetworkPrinterConfiguration> Expand(IEnumerable<NetworkPrinterConfiguration> printers)
    {
        var targets = new List<NetworkPrinterConfiguration>();
        var seen = new HashSet<long>();
        foreach (var printer in printers)
        {
            var (first, last) = Range(printer.Address);
            for (var value = first; value <= last; value++)
            {
                if (!seen.Add(value)) continue;
                if (targets.Count == 1024) throw new InvalidOperationException("A lista passa do limite de 1024 endereços. Reduza as redes ou intervalos.");
                targets.Add(printer with { Address = string.Join('.', value >> 24, value >> 16 & 255, value >> 8 & 255, value & 255) });
            }
        }
        return targets;
    }

    private static (long First, long Last) Range(string text)
    {
        var network = text.Split('/');
        var range = text.Split('-', StringSplitOptions.TrimEntries);
        if (network.Length == 2 && Address(network[0]) is { } address && int.TryParse(network[1], out var prefix) && prefix is >= 0 and <= 32)
        {
            var size = 1L << (32 - prefix);
            var first = address & ~(size - 1);
            // The network and broadcast addresses are left out where the prefix leaves hosts.
            return size > 2 ? (first + 1, first + size - 2) : (first, first + size - 1);
        }
        if (range.Length == 2 && Address(range[0]) is { } start && Address(range[1]) is { } end && start <= end) return (start, end);
        if (Address(text) is { } single) return (single, single);
        throw new InvalidOperationException("Endereço inválido: " + text + ". Use um IP, uma rede IPv4/CIDR ou um intervalo, um por linha.");
    }

    private static long? Address(string text) =>
        text.Count(c => c == '.') == 3 && IPAddress.TryParse(text, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork ? BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes()) : null;
}
