using System.Globalization;
using System.Numerics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Dradazo.Agent.Core;

/// <summary>
/// Reads a printer's Printer-MIB values with one SNMP v2c GET over UDP. Only the BER encoding
/// that GET needs is written here.
/// </summary>
public sealed class PrinterSnmpReader
{
    private static readonly string[] ErrorNames = ["Pouco papel", "Sem papel", "Pouco toner", "Sem toner", "Porta aberta", "Papel atolado", "Offline", "Manutenção solicitada", "Bandeja de entrada ausente", "Bandeja de saída ausente", "Suprimento ausente", "Saída quase cheia", "Saída cheia", "Bandeja de entrada vazia", "Manutenção preventiva atrasada"];

    /// <summary>
    /// Model (hrDeviceDescr), serial (prtGeneralSerialNumber), total (prtMarkerLifeCount), the
    /// configured mono and colour counters, status, error state and up to eight supplies. Values
    /// the printer does not have come back as null or are left out of Metadata.
    /// </summary>
    public async Task<MeterReading> ReadAsync(NetworkPrinterConfiguration printer, CancellationToken token)
    {
        var device = printer.DeviceIndex;
        string description = "1.3.6.1.2.1.25.3.2.1.3." + device, status = "1.3.6.1.2.1.25.3.5.1.1." + device, errors = "1.3.6.1.2.1.25.3.5.1.2." + device;
        string serial = "1.3.6.1.2.1.43.5.1.1.17." + device, total = $"1.3.6.1.2.1.43.10.2.1.4.{device}.{printer.MarkerIndex}";
        var supplies = Enumerable.Range(1, 8).Select(i => (Name: $"1.3.6.1.2.1.43.11.1.1.6.{device}.{i}", Capacity: $"1.3.6.1.2.1.43.11.1.1.8.{device}.{i}", Level: $"1.3.6.1.2.1.43.11.1.1.9.{device}.{i}")).ToArray();
        var oids = new List<string> { description, status, errors, serial, total };
        oids.AddRange(new[] { printer.MonoCounterOid, printer.ColorCounterOid }.Where(oid => oid.Length > 0));
        oids.AddRange(supplies.SelectMany(supply => new[] { supply.Name, supply.Capacity, supply.Level }));
        var values = await GetAsync(printer, oids, token);

        long? Number(string oid) => values.TryGetValue(oid, out var value) && value.Tag is 0x02 or 0x41 or 0x42 or 0x43 or 0x46 ? (long)new BigInteger(value.Bytes, value.Tag != 0x02, true) : null;
        string? Text(string oid) => values.TryGetValue(oid, out var value) && value.Tag == 0x04 ? Encoding.UTF8.GetString(value.Bytes).TrimEnd('\0').Trim() : null;

        var metadata = new Dictionary<string, string>();
        if (Number(status) is { } state) metadata["status"] = state switch { 3 => "Ociosa", 4 => "Imprimindo", 5 => "Aquecendo", 1 => "Outro", _ => "Estado desconhecido" };
        // hrPrinterDetectedErrorState: bit 0 is the high bit of the first byte.
        if (values.TryGetValue(errors, out var bits) && bits.Tag == 0x04)
        {
            var found = ErrorNames.Where((_, bit) => bit / 8 < bits.Bytes.Length && (bits.Bytes[bit / 8] & (0x80 >> bit % 8)) != 0).ToArray();
            metadata["errors"] = found.Length == 0 ? "Sem erros" : string.Join(", ", found);
        }
        // A level against its capacity gives the percentage; where either is unknown (the MIB's
        // negative values) the level is -1, shown as not reported.
        var levels = supplies.Where(supply => Text(supply.Name) is not null).Select(supply => new
        {
            name = Text(supply.Name),
            percent = Number(supply.Level) is long level && level >= 0 && Number(supply.Capacity) is long capacity && capacity > 0 ? level * 100 / capacity : -1
        }).ToArray();
        if (levels.Length > 0) metadata["supplies"] = JsonSerializer.Serialize(levels);

        var model = printer.Model.Length > 0 ? printer.Model : Text(description) ?? "";
        return new MeterReading(new PrinterIdentity(PrinterSource.Network, printer.Manufacturer, model, Text(serial), printer.Address), DateTimeOffset.UtcNow,
            Number(printer.MonoCounterOid), Number(printer.ColorCounterOid), Number(total), metadata);
    }

    /// <summary>
    /// One GET request. noSuchObject, noSuchInstance and endOfMibView leave the OID absent; no
    /// answer within the printer's timeout is an error.
    /// </summary>
    private static async Task<Dictionary<string, (byte Tag, byte[] Bytes)>> GetAsync(NetworkPrinterConfiguration printer, IEnumerable<string> oids, CancellationToken token)
    {
        var requestId = Random.Shared.Next(1, int.MaxValue);
        var bindings = oids.Distinct().SelectMany(oid => Tlv(0x30, [.. Tlv(0x06, EncodeOid(oid)), 0x05, 0x00])).ToArray();
        var message = Tlv(0x30, [.. Tlv(0x02, Integer(1)), .. Tlv(0x04, Encoding.UTF8.GetBytes(printer.Community)),
            .. Tlv(0xA0, [.. Tlv(0x02, Integer(requestId)), 0x02, 0x01, 0x00, 0x02, 0x01, 0x00, .. Tlv(0x30, bindings)])]);
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(printer.TimeoutMilliseconds);
        try
        {
            udp.Connect(printer.Address, printer.Port);
            await udp.SendAsync(message, deadline.Token);
            while (true)
            {
                var answer = await udp.ReceiveAsync(deadline.Token);
                if (Parse(answer.Buffer, requestId) is { } values) return values;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TimeoutException($"Sem resposta SNMP em {printer.TimeoutMilliseconds} ms.");
        }
    }

    /// <summary>Null when the datagram is not the answer to this request.</summary>
    private static Dictionary<string, (byte Tag, byte[] Bytes)>? Parse(byte[] data, int requestId)
    {
        var position = 0;
        var message = Read(data, ref position).Bytes;
        position = 0;
        Read(message, ref position);
        Read(message, ref position);
        var (tag, pdu) = Read(message, ref position);
        position = 0;
        var id = new BigInteger(Read(pdu, ref position).Bytes, false, true);
        var errorStatus = new BigInteger(Read(pdu, ref position).Bytes, false, true);
        Read(pdu, ref position);
        if (tag != 0xA2 || id != requestId) return null;
        if (errorStatus != 0) throw new InvalidOperationException("A impressora recusou a consulta SNMP (erro " + errorStatus + ").");
        var bindings = Read(pdu, ref position).Bytes;
        var values = new Dictionary<string, (byte Tag, byte[] Bytes)>();
        for (position = 0; position < bindings.Length;)
        {
            var binding = Read(bindings, ref position).Bytes;
            var inner = 0;
            var oid = DecodeOid(Read(binding, ref inner).Bytes);
            var value = Read(binding, ref inner);
            if (value.Tag is not (0x05 or 0x80 or 0x81 or 0x82)) values[oid] = value;
        }
        return values;
    }

    private static (byte Tag, byte[] Bytes) Read(byte[] data, ref int position)
    {
        var tag = data[position++];
        int length = data[position++];
        if (length >= 0x80)
        {
            var count = length & 0x7F;
            length = 0;
            for (var i = 0; i < count; i++) length = length << 8 | data[position++];
        }
        var bytes = data[position..(position + length)];
        position += length;
        return (tag, bytes);
    }

    private static byte[] Tlv(byte tag, byte[] content)
    {
        byte[] length = content.Length < 0x80 ? [(byte)content.Length] : content.Length < 0x100 ? [0x81, (byte)content.Length] : [0x82, (byte)(content.Length >> 8), (byte)content.Length];
        return [tag, .. length, .. content];
    }

    private static byte[] Integer(int value) => new BigInteger(value).ToByteArray(false, true);

    private static byte[] EncodeOid(string oid)
    {
        var arcs = oid.Split('.').Select(arc => ulong.Parse(arc, CultureInfo.InvariantCulture)).ToArray();
        var bytes = new List<byte>();
        foreach (var arc in arcs.Skip(2).Prepend(arcs[0] * 40 + arcs[1]))
        {
            var start = bytes.Count;
            bytes.Add((byte)(arc & 0x7F));
            for (var rest = arc >> 7; rest > 0; rest >>= 7) bytes.Insert(start, (byte)(0x80 | rest & 0x7F));
        }
        return [.. bytes];
    }

    private static string DecodeOid(byte[] bytes)
    {
        var arcs = new List<ulong>();
        ulong arc = 0;
        foreach (var b in bytes)
        {
            arc = arc << 7 | ((ulong)b & 0x7F);
            if ((b & 0x80) != 0) continue;
            if (arcs.Count == 0) arcs.AddRange([Math.Min(arc / 40, 2), arc - Math.Min(arc / 40, 2) * 40]);
            else arcs.Add(arc);
            arc = 0;
        }
        return string.Join('.', arcs);
    }
}
