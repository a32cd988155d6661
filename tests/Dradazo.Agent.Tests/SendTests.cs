using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dradazo.Agent.Tests;

public class SendTests
{
    [Fact]
    public async Task SyncSendsBatchesOf100AndKeepsTheBatchTheStoreDidNotAcceptWhole()
    {
        var queue = TestSupport.NewQueue();
        await queue.EnqueueAsync(Enumerable.Range(0, 150).Select(i => TestSupport.UsbReading("S" + i, i)), default);
        var configuration = new AgentConfiguration { ApiBaseUrl = "https://loja.test/api", EnrollmentToken = "token-da-loja", InstallationId = Guid.NewGuid().ToString() };
        var posts = 0;
        var store = new FakeStore(async request =>
        {
            Assert.Equal("https://loja.test/api/agent/readings", request.RequestUri!.ToString());
            Assert.Equal("Bearer token-da-loja", request.Headers.Authorization!.ToString());
            Assert.Equal(configuration.InstallationId, request.Headers.GetValues("X-DRADAZO-Agent-Device").Single());
            using var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync());
            Assert.Equal(configuration.InstallationId, body.RootElement.GetProperty("device_uid").GetString());
            var count = body.RootElement.GetProperty("readings").GetArrayLength();
            // The first attempt's second batch is accepted only in part.
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(new { accepted = ++posts == 2 ? count - 1 : count }) };
        });
        using var http = new HttpClient(store);
        var coordinator = new CollectionCoordinator([], queue, new HttpReadingPublisher(http, configuration));

        await coordinator.SyncAsync(default);
        var pending = await queue.PeekAsync(default);
        Assert.Equal((AgentStatus.Pending, 50, "S100"), (coordinator.Status, pending.Count, pending[0].Printer.SerialNumber));
        Assert.NotNull(coordinator.LastError);

        await coordinator.SyncAsync(default);
        Assert.Equal((AgentStatus.Ready, null, 0), (coordinator.Status, coordinator.LastError, (await queue.PeekAsync(default)).Count));
    }

    [Fact]
    public async Task QueueRemovesOneCopyOfEachSentReadingAndKeepsConcurrentWrites()
    {
        var queue = TestSupport.NewQueue();
        var reading = TestSupport.UsbReading("A1", 5);
        await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Run(() => queue.EnqueueAsync([reading], default))));
        var stored = await queue.PeekAsync(default);
        Assert.Equal(20, stored.Count);
        // Read back from the file, the reading no longer equals the original as a record.
        Assert.NotEqual(reading, stored[0]);
        await queue.RemoveAsync([reading, reading], default);
        Assert.Equal(18, (await queue.PeekAsync(default)).Count);
    }

    [Fact]
    public void AutomaticSyncClaimsItsSlotAndStaysOffWithAnOfflineLicence()
    {
        var schedule = new AgentSyncSchedule();
        var configuration = new AgentConfiguration { AutomaticSyncEnabled = true, SyncIntervalMinutes = 0 };
        var now = DateTimeOffset.UtcNow;
        Assert.True(schedule.BeginAttempt(configuration, now));
        Assert.False(schedule.BeginAttempt(configuration, now.AddSeconds(59)));
        Assert.True(schedule.BeginAttempt(configuration, now.AddMinutes(1)));
        Assert.False(new AgentSyncSchedule().BeginAttempt(configuration with { OfflineLicense = "{}" }, now));
        Assert.False(new AgentSyncSchedule().BeginAttempt(configuration with { AutomaticSyncEnabled = false }, now));
    }
}
