namespace Dradazo.Agent.Core;

public interface IPrinterCollector
{
    /// <summary>The name shown on the collector's failure line.</summary>
    string Name { get; }

    /// <summary>
    /// Adds each reading as soon as it is read, so what was read before a failure is kept.
    /// </summary>
    Task CollectAsync(ICollection<MeterReading> readings, CancellationToken token);
}

public sealed record CollectionFailure(string Collector, string Message);

public sealed record CollectionResult(IReadOnlyList<MeterReading> Readings, IReadOnlyList<CollectionFailure> Failures);

/// <summary>
/// Runs the collectors into the pending queue and sends the queue through the publisher.
/// Status and LastError tell how the last call ended; cancellation propagates.
/// </summary>
public sealed class CollectionCoordinator
{
    private readonly IEnumerable<IPrinterCollector> collectors;
    private readonly JsonReadingQueue queue;
    private readonly HttpReadingPublisher? publisher;

    public CollectionCoordinator(IEnumerable<IPrinterCollector> collectors, JsonReadingQueue queue, HttpReadingPublisher? publisher)
    {
        this.collectors = collectors;
        this.queue = queue;
        this.publisher = publisher;
    }

    public AgentStatus Status { get; private set; } = AgentStatus.Idle;
    public string? LastError { get; private set; }

    public async Task<CollectionResult> CollectAsync(CancellationToken token)
    {
        Status = AgentStatus.Collecting;
        LastError = null;
        var readings = new List<MeterReading>();
        var failures = new List<CollectionFailure>();
        foreach (var collector in collectors)
        {
            // One collector's failure is recorded and the others still run.
            try { await collector.CollectAsync(readings, token); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) { failures.Add(new CollectionFailure(collector.Name, exception.Message)); }
        }
        try { if (readings.Count > 0) await queue.EnqueueAsync(readings, token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) { LastError = "Não foi possível guardar as leituras: " + exception.Message; }
        Status = failures.Count > 0 || LastError is not null ? AgentStatus.Error : AgentStatus.Ready;
        return new CollectionResult(readings, failures);
    }

    /// <summary>
    /// Sends the queue in batches of 100. A batch leaves the queue only after it was accepted,
    /// so what was not sent stays pending.
    /// </summary>
    public async Task SyncAsync(CancellationToken token)
    {
        LastError = null;
        try
        {
            foreach (var batch in (await queue.PeekAsync(token)).Chunk(100))
            {
                await publisher!.PublishAsync(batch, token);
                await queue.RemoveAsync(batch, token);
            }
            Status = AgentStatus.Ready;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) { LastError = exception.Message; Status = AgentStatus.Pending; }
    }
}
