namespace Dradazo.Agent.Tests;

// Discovery and collection run against the snmpd stand-ins of stubs/printers (127.0.0.2-127.0.0.4).
public class NetworkTests
{
    [Fact]
    public void TargetsExpandAddressesNetworksAndRangesOnceEach()
    {
        // The /30 yields only its two hosts, .1 and .2. The range repeats .2, which is kept once,
        // giving five addresses.
        var targets = NetworkTargets.Expand([
            new NetworkPrinterConfiguration { Address = "10.1.2.0/30", Community = "loja", MonoCounterOid = "1.3.6.1.4.1.32473.1.1.0" },
            new NetworkPrinterConfiguration { Address = "10.1.2.2 - 10.1.2.4" },
            new NetworkPrinterConfiguration { Address = "10.1.2.9" }]);
        Assert.Equal(["10.1.2.1", "10.1.2.2", "10.1.2.3", "10.1.2.4", "10.1.2.9"], targets.Select(t => t.Address));
        // Each address keeps the settings of the first line that produced it, so .2 carries "loja"
        // from the /30, not the range's defaults.
        Assert.All(targets.Take(2), t => Assert.Equal(("loja", "1.3.6.1.4.1.32473.1.1.0"), (t.Community, t.MonoCounterOid)));
        Assert.Equal("public", targets[2].Community);
        Assert.Equal(2, NetworkTargets.Expand([new NetworkPrinterConfiguration { Address = "10.1.2.8/31" }]).Count);
    }

    /// <summary>
    /// The cases are three octets, a reversed range, a prefix above 32, a host name, and a /21 with
    /// more than 1024 hosts.
    /// </summary>
    [Theory]
    [InlineData("10.1.2")]
    [InlineData("10.1.2.9-10.1.2.1")]
    [InlineData("10.1.0.0/33")]
    [InlineData("impressora-recepcao")]
    [InlineData("10.0.0.0/21")]
    public void TargetsRefuseBadLinesAndMoreThan1024Addresses(string line) =>
        Assert.Throws<InvalidOperationException>(() => NetworkTargets.Expand([new NetworkPrinterConfiguration { Address = line }]));

    [Fact]
    public async Task DiscoveryFindsThePrintersOfARangeAndAwaitsPauseBeforeEachAddress()
    {
        var found = new List<DiscoveredPrinter>();
        var progress = new List<string>();
        var pauses = 0;
        // The range covers four addresses, but nothing answers at .5. Pauses and progress count
        // four while only three printers are found.
        await new NetworkDiscovery(new PrinterSnmpReader()).ScanAsync([new NetworkPrinterConfiguration { Address = "127.0.0.2-127.0.0.5" }],
            _ => { pauses++; return Task.CompletedTask; }, found.Add, progress.Add, default);
        Assert.Equal(["127.0.0.2", "127.0.0.3", "127.0.0.4"], found.Select(p => p.Configuration.Address));
        Assert.Equal(("HP LaserJet Pro M404dn", "PHBQA12345"), (found[0].Model, found[0].SerialNumber));
        Assert.Equal((4, 4), (pauses, progress.Count));
    }

    [Fact]
    public async Task StoppingAPausedScanEndsIt()
    {
        using var stop = new CancellationTokenSource();
        var paused = new TaskCompletionSource<bool>();
        // The pause never completes on its own, so only the stop token can end the scan.
        var scan = new NetworkDiscovery(new PrinterSnmpReader()).ScanAsync([new NetworkPrinterConfiguration { Address = "127.0.0.2" }],
            token => paused.Task.WaitAsync(token), _ => Assert.Fail("found while paused"), _ => { }, stop.Token);
        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
    }

    [Fact]
    public async Task CollectionQueuesTheAnsweringPrinterAndReportsTheSilentOne()
    {
        var queue = TestSupport.NewQueue();
        var log = new List<bool>();
        NetworkPrinterConfiguration[] printers = [
            new() { Address = "127.0.0.3", MonoCounterOid = "1.3.6.1.4.1.32473.1.1.0", ColorCounterOid = "1.3.6.1.4.1.32473.1.2.0" },
            new() { Address = "127.0.0.9", TimeoutMilliseconds = 300 }];
        var coordinator = new CollectionCoordinator([new NetworkPrinterCollector(printers, new PrinterSnmpReader(), (_, failed) => log.Add(failed))], queue, null);
        var result = await coordinator.CollectAsync(default);

        var reading = Assert.Single(result.Readings);
        Assert.Equal(new PrinterIdentity(PrinterSource.Network, "", "Brother MFC-L8900CDW", "E78123B0N456", "127.0.0.3"), reading.Printer);
        // The total is mono plus colour: 60100 + 31670 = 91770.
        Assert.Equal((60100L, 31670L, 91770L), (reading.MonoPages, reading.ColorPages, reading.TotalPages));
        Assert.Equal(("Imprimindo", "Sem papel"), (reading.Metadata!["status"], reading.Metadata["errors"]));
        Assert.Equal("""[{"name":"Toner preto","percent":64},{"name":"Toner ciano","percent":-1}]""", reading.Metadata["supplies"]);
        Assert.Contains("127.0.0.9", Assert.Single(result.Failures).Message);
        // One callback per printer in list order: false for .3, true for the failed .9.
        Assert.Equal([false, true], log);
        Assert.Equal((AgentStatus.Error, 1), (coordinator.Status, (await queue.PeekAsync(default)).Count));
    }

    [Fact]
    public async Task CollectionWithoutCountersLeavesMonoAndColourEmptyAndCancellationIsNoFailure()
    {
        var queue = TestSupport.NewQueue();
        var coordinator = new CollectionCoordinator([new NetworkPrinterCollector([new() { Address = "127.0.0.4" }], new PrinterSnmpReader(), (_, _) => { })], queue, null);
        var reading = Assert.Single((await coordinator.CollectAsync(default)).Readings);
        Assert.Equal((null, null, 12045L, "Sem erros"), (reading.MonoPages, reading.ColorPages, reading.TotalPages, reading.Metadata!["errors"]));
        Assert.Equal(AgentStatus.Ready, coordinator.Status);

        // A token cancelled beforehand throws instead of counting as a failure, and it queues
        // nothing more.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => coordinator.CollectAsync(new CancellationToken(true)));
        Assert.Single(await queue.PeekAsync(default));
    }
}
