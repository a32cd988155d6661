using System.Text.Json;

namespace Dradazo.Agent.Core;

/// <summary>
/// The readings not yet sent, kept in one JSON file. The relay and the UI share one queue, so
/// every call takes the same lock, and each write goes to a .tmp sibling that is then moved over.
/// </summary>
public sealed class JsonReadingQueue
{
    private readonly string path;
    private readonly SemaphoreSlim gate = new(1, 1);

    public JsonReadingQueue(string path) => this.path = path;

    public async Task EnqueueAsync(IEnumerable<MeterReading> readings, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try { await WriteAsync([.. await ReadAsync(token), .. readings], token); }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<MeterReading>> PeekAsync(CancellationToken token)
    {
        await gate.WaitAsync(token);
        try { return await ReadAsync(token); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Removes one queued copy of each reading of the batch. Readings are matched by their JSON
    /// text, since after a round trip through the file record equality fails on Metadata.
    /// </summary>
    public async Task RemoveAsync(IEnumerable<MeterReading> batch, CancellationToken token)
    {
        var sent = batch.Select(reading => JsonSerializer.Serialize(reading)).ToList();
        await gate.WaitAsync(token);
        try { await WriteAsync((await ReadAsync(token)).Where(reading => !sent.Remove(JsonSerializer.Serialize(reading))).ToList(), token); }
        finally { gate.Release(); }
    }

    private async Task<List<MeterReading>> ReadAsync(CancellationToken token) =>
        File.Exists(path) ? JsonSerializer.Deserialize<List<MeterReading>>(await File.ReadAllTextAsync(path, token)) ?? [] : [];

    private async Task WriteAsync(List<MeterReading> readings, CancellationToken token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(readings), token);
        File.Move(path + ".tmp", path, true);
    }
}
