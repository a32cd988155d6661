/*
 * Runs a tray-resident Avalonia agent that finds printers (by network scan or by USB listing),
 * reads their counters, queues the readings and sends them to a store server or to a local relay.
 * A 10-second DispatcherTimer drives each cycle in order: collection, sync, panel polling and
 * update checks. Each step is also gated by its own next-run timestamp or schedule. Three
 * in-memory collections hold the inventory: discovered printers, the latest reading per device and
 * the selected keys. They are persisted as JSON under AgentFiles.Root and rebuilt into the UI by
 * RefreshPrinters. Busy flags (collecting, syncing, polling, scanCancellation, timerBusy) keep the
 * async operations from overlapping.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Dradazo.Agent.Core;
using Dradazo.Updates;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Dradazo.Agent.Tray;

/// <summary>
/// Application subclass that holds all agent state in instance fields. The tray menu, the 10-second
/// timer and the window's controls all read and change that state. The relay callback touches the
/// UI only through Dispatcher.UIThread.Post.
/// </summary>
public sealed class AgentApp : Application
{
    /// <summary>
    /// Text blocks shared across tabs. SetStatus rewrites status and statusMessage. details gets
    /// the failure list or the latest error. organization shows the identity or license text set by
    /// IdentifyAsync, CollectAsync and the license import.
    /// </summary>
    private TrayIcon? tray; private Window? window; private readonly TextBlock status = new() { Text = "Sem coleta", TextWrapping = Avalonia.Media.TextWrapping.Wrap }, details = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap }, statusMessage = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap }, organization = new() { Text = "Loja: configure a conexão para identificar", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Round status indicator whose background SetStatus replaces on every call, using the same
    /// colour it uses for the tray icon badge.
    /// </summary>
    private readonly Border statusDot = new() { Width = 14, Height = 14, CornerRadius = new Avalonia.CornerRadius(7), Background = Avalonia.Media.Brushes.Crimson, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top, Margin = new Avalonia.Thickness(0, 5, 0, 0) };
    /// <summary>
    /// Log lines added by AppendLog, which trims this panel to its newest 200 entries.
    /// </summary>
    private readonly StackPanel log = new() { Spacing = 6 };
    private TabControl? tabs;
    private readonly TextBlock updateMessage = new() { Text = "Verifique se existe uma nova versão do DRADAZO Agente.", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// updateDownload is enabled only while availableRelease is non-null; CheckUpdates resets this
    /// in its finally block.
    /// </summary>
    private readonly Button updateCheck = ActionButton("Verificar atualizações"), updateDownload = ActionButton("Baixar atualização");
    /// <summary>
    /// Set by CheckUpdates only when the published release is newer than the running assembly
    /// version; otherwise null.
    /// </summary>
    private AppRelease? availableRelease;
    /// <summary>
    /// nextUpdateCheck starts at MinValue, so the first automatic check runs at once. A successful
    /// check then pushes it 6 hours ahead and a failed one 15 minutes ahead.
    /// </summary>
    private bool checkingUpdates; private DateTimeOffset nextUpdateCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// stopping is cancelled on desktop Exit. The collection and scan sources are linked to its
    /// token, so exit also cancels any collection or scan in progress.
    /// </summary>
    private readonly DispatcherTimer timer = new(); private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// collectionCancellation exists only while CollectAsync runs, which lets ToggleCollection
    /// cancel the current collection when the user pauses.
    /// </summary>
    private bool collecting; private CancellationTokenSource? collectionCancellation; private readonly Button pauseButton = ActionButton("Pausar coleta automática");
    /// <summary>
    /// When true, automatic and remote-command collections are skipped. The manual "collect now"
    /// paths unpause first, because CollectAsync returns immediately while paused.
    /// </summary>
    private bool paused;
    /// <summary>
    /// Pending readings stay in this file-backed queue until a sync removes them. CollectAsync only
    /// adds to it.
    /// </summary>
    private readonly JsonReadingQueue readingQueue = new(Path.Combine(AgentFiles.Root, "pending-readings.json"));
    /// <summary>
    /// Network printers keyed by their configured address. InitializeInventoryAsync prunes keys
    /// that are no longer among the configured targets.
    /// </summary>
    private readonly Dictionary<string, DiscoveredPrinter> discovered = [];
    /// <summary>
    /// Latest reading per device, keyed by the reading's DevicePath (an empty string when that is
    /// null). The UI and the export look entries up by network address, by selection key or by the
    /// "relay:" prefix.
    /// </summary>
    private readonly Dictionary<string, MeterReading> latestReadings = [];
    /// <summary>
    /// Holds network addresses and "usb:"-prefixed printer names. CollectAsync reads only printers
    /// whose key is in this set.
    /// </summary>
    private readonly HashSet<string> selectedPrinters = [];
    /// <summary>
    /// The three JSON files are each written to a ".tmp" sibling and then moved over the target, so
    /// the target is only replaced by a complete copy.
    /// </summary>
    private static string SelectionPath => Path.Combine(AgentFiles.Root, "selected-printers.json");
    private static string InventoryPath => Path.Combine(AgentFiles.Root, "printer-inventory.json");
    private static string ReadingsPath => Path.Combine(AgentFiles.Root, "latest-readings.json");
    private readonly StackPanel discoveryRows = new() { Spacing = 8 };
    /// <summary>
    /// Only one of these panels is visible: network discovery for non-client roles, USB discovery
    /// for the "client" role (set in InitializeInventoryAsync).
    /// </summary>
    private readonly StackPanel networkDiscoveryPanel = new() { Spacing = 18 }, usbDiscoveryPanel = new() { Spacing = 18 };
    /// <summary>
    /// Serialises writes of the JSON files. Scans, collections, the select-all box and each row
    /// checkbox can all reach a save while an earlier await is still pending.
    /// </summary>
    private readonly SemaphoreSlim inventoryLock = new(1, 1);
    private readonly StackPanel printerRows = new() { Spacing = 6 };
    private readonly TextBlock printerCount = new();
    private readonly TextBlock discoveryCount = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock scanStatus = new() { Text = "Varredura não iniciada", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly TextBlock syncStatus = new() { Text = "Leituras ficam salvas até o envio ao servidor.", TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    private readonly Button scanStart = ActionButton("Iniciar varredura"), scanPause = ActionButton("Pausar varredura"), scanStop = ActionButton("Parar varredura"), syncButton = ActionButton("Enviar ao servidor");
    /// <summary>
    /// scanCancellation is non-null exactly while ScanAsync runs. scanResume is non-null while a
    /// scan is paused; the discovery pause callback awaits its task.
    /// </summary>
    private CancellationTokenSource? scanCancellation; private TaskCompletionSource<bool>? scanResume;
    /// <summary>
    /// Earliest times for the next automatic collection and the next panel poll. Both start at
    /// MinValue, so the first timer tick runs them.
    /// </summary>
    private bool syncing; private DateTimeOffset nextCollection = DateTimeOffset.MinValue, nextPoll = DateTimeOffset.MinValue;
    /// <summary>
    /// Decides per tick whether a sync attempt is due. It is reset after settings are saved so the
    /// new configuration is tried promptly.
    /// </summary>
    private readonly AgentSyncSchedule syncSchedule = new();
    /// <summary>
    /// timerBusy stops ticks from overlapping. licenseConfirmed is set by IdentifyAsync and
    /// PollAsync and is checked before collecting and in the relay callback. relay is started only
    /// for the "server" role.
    /// </summary>
    private bool timerBusy, polling, licenseConfirmed; private bool lastCollectionSucceeded; private AgentRelay? relay;


    public override void Initialize()
    {
        // The Fluent theme with the light variant is applied before any window or control is
        // created.
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With explicit shutdown, closing the window does not end the process; only the tray's
            // exit item calls Shutdown. The window's Closing handler hides it instead.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var menu = new NativeMenu();
            // The tray "collect now" item unpauses before collecting, because CollectAsync returns
            // immediately while paused.
            var open = new NativeMenuItem("Abrir DRADAZO Agente"); open.Click += (_, _) => ShowWindow(); var collect = new NativeMenuItem("Coletar agora"); collect.Click += async (_, _) => { if (paused) ToggleCollection(); await CollectAsync(); };
            var pause = new NativeMenuItem("Pausar / retomar coleta"); pause.Click += (_, _) => ToggleCollection(); var exit = new NativeMenuItem("Sair do agente"); exit.Click += (_, _) => desktop.Shutdown(); var about = new NativeMenuItem("Sobre o DRADAZO Agente"); about.Click += (_, _) => { ShowWindow(); ShowAbout(); };
            menu.Items.Add(open); menu.Items.Add(collect); menu.Items.Add(pause); menu.Items.Add(about); menu.Items.Add(new NativeMenuItemSeparator()); menu.Items.Add(exit);
            tray = new TrayIcon { ToolTipText = "DRADAZO Agente · Sem coleta", Icon = CreateIcon(Colors.Crimson), Menu = menu, IsVisible = true };
            tray.Clicked += (_, _) => ShowWindow(); TrayIcon.SetIcons(this, [tray]);
            // stopping is cancelled first so in-flight collection, sync, poll and scan see
            // cancellation. Then the relay listener is disposed, the timer stopped and the tray
            // icon removed.
            desktop.Exit += (_, _) => { stopping.Cancel(); relay?.Dispose(); timer.Stop(); tray.Dispose(); };
            // The tick fires every 10 seconds, but each step keeps its own gate: nextCollection
            // (the configured interval), the sync schedule, nextPoll (45 seconds) and
            // nextUpdateCheck. Most ticks therefore do little.
            timer.Interval = TimeSpan.FromSeconds(10); timer.Tick += async (_, _) =>
            {
                // The handler is async, so a tick can fire while the previous one is still
                // awaiting. The flag makes that tick return instead of running a second cycle.
                if (timerBusy) return; timerBusy=true;
                try
                {
                    // Collection runs before the sync check, so a sync attempt in the same tick
                    // can send the readings just queued.
                    if(!paused && DateTimeOffset.UtcNow >= nextCollection) await CollectAsync();
                    var configuration=await AgentFiles.ReadAsync();
                    // The configuration is read on every tick. A read failure lands in the catch
                    // below with a "Configuração:" prefix; CollectAsync handles its own errors.
                    if(syncSchedule.BeginAttempt(configuration,DateTimeOffset.UtcNow)) await SyncAsync();
                    await PollAsync();
                    await CheckUpdates(false);
                }
                catch(Exception ex){ SetStatus(AgentStatus.Error,"Configuração: "+ex.Message); }
                finally{ timerBusy=false; }
            };
            timer.Start(); ShowWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }

    private async Task CollectAsync()
    {
        // Returns at once when already collecting, paused or exiting. The linked token lets both
        // pausing and exit cancel this run. lastCollectionSucceeded is cleared so callers such as
        // the USB read button and PollAsync see this run's outcome.
        if (collecting || paused || stopping.IsCancellationRequested) return; collecting = true; collectionCancellation = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token); lastCollectionSucceeded = false;
        try
        {
            var config = await AgentFiles.ReadAsync(); collectionCancellation.Token.ThrowIfCancellationRequested();
            // An offline license is validated again on every collection, and its message becomes
            // the organization text; an invalid license throws into the generic catch. Without
            // one, a non-client role needs an online identity confirmed by IdentifyAsync or a
            // poll.
            if(!string.IsNullOrWhiteSpace(config.OfflineLicense)) organization.Text = OfflineLicense.Validate(config.OfflineLicense,config.InstallationId,false);
            else if(config.Role!="client" && !licenseConfirmed) throw new InvalidOperationException("Confirme a licença online ou importe uma licença offline antes de coletar.");
            // The interval is clamped to 1–1440 minutes. For example 0 gives a one-minute interval
            // and 2000 gives 1440, one day. It is scheduled from the start of this run.
            nextCollection = DateTimeOffset.UtcNow.AddMinutes(Math.Clamp(config.CollectionIntervalMinutes, 1, 1440));
            // The configured targets are expanded and keyed by address. ToDictionary throws on a
            // duplicate address, which the generic catch reports as an error.
            var allowed=NetworkTargets.Expand(config.NetworkPrinters).ToDictionary(p=>p.Address);
            // A network printer is collected only if it was discovered, is still among the
            // configured targets and is selected. For example, a discovered address that has been
            // removed from the configuration is skipped.
            var printers = discovered.Keys.Where(ip => allowed.ContainsKey(ip) && selectedPrinters.Contains(ip)).Select(ip => allowed[ip]).ToArray();
            // Network collection applies only to non-client roles with network collection enabled
            // and at least one eligible printer.
            var hasPrinters = config.Role != "client" && config.NetworkCollectionEnabled && printers.Length > 0;
            SetStatus(AgentStatus.Collecting, "Coletando contadores das impressoras…");
            var collectors = new List<IPrinterCollector>();
            if (hasPrinters) collectors.Add(new NetworkPrinterCollector(printers, new PrinterSnmpReader(),
                (message, failed) => AppendLog(message, Color.Parse(failed ? "#FFB454" : "#10BE87"))));
            // USB collection applies only to the "client" role. The "usb:" prefix is stripped
            // before the names are handed over, so "usb:Office" becomes "Office".
            var hasUsb = config.Role == "client" && config.UsbCollectionEnabled && selectedPrinters.Any(key => key.StartsWith("usb:"));
            if (hasUsb) collectors.Add(new UsbPrinterCollector(selectedPrinters.Where(key => key.StartsWith("usb:")).Select(key => key[4..]).ToArray()));
            // No publisher is passed, so this coordinator only collects into the queue; sending
            // happens separately in SyncAsync.
            var coordinator = new CollectionCoordinator(collectors, readingQueue, null);
            var result = await coordinator.CollectAsync(collectionCancellation.Token);
            // A run counts as successful only with at least one reading and no failures, so an
            // empty run is reported as not concluded.
            lastCollectionSucceeded = result.Readings.Count > 0 && result.Failures.Count == 0;
            // Each reading also refreshes the model and serial of its discovered entry. The
            // inventory is then saved and both tabs are rebuilt.
            foreach (var reading in result.Readings) RecordReading(reading); await SaveInventoryAsync(); RefreshPrinters();
            var pending=await readingQueue.PeekAsync(stopping.Token);
            // The status is Idle when paused, or when there is nothing to collect and nothing
            // pending; otherwise the coordinator's status is shown. A hint to select printers is
            // added when neither source is active.
            SetStatus(paused || (!hasPrinters && !hasUsb && pending.Count == 0) ? AgentStatus.Idle : coordinator.Status, $"Última coleta: {DateTime.Now:dd/MM HH:mm:ss} · {result.Readings.Count} leitura(s) · {pending.Count} pendente(s)" + (hasPrinters || hasUsb ? "" : " · Localize e selecione impressoras na aba Impressoras."));
            // One line per collector failure, followed by LastError; an empty string stands in
            // when LastError is null.
            details.Text = string.Join(Environment.NewLine, result.Failures.Select(f => f.Collector + ": " + f.Message).Append(coordinator.LastError ?? string.Empty));
            if(!string.IsNullOrWhiteSpace(coordinator.LastError)) AppendLog(coordinator.LastError,Color.Parse("#FF8080"));
        }
        catch (OperationCanceledException) when (collectionCancellation?.IsCancellationRequested ?? false)
        {
            // This filter matches only cancellation of this run's token (pause or exit). Any other
            // OperationCanceledException falls through to the generic catch and is retried after
            // one minute.
            SetStatus(AgentStatus.Idle,"Coleta interrompida. Retome quando desejar.");
        }
        catch (Exception ex) { SetStatus(AgentStatus.Error, ex.Message); nextCollection = DateTimeOffset.UtcNow.AddMinutes(1); }
        finally { collectionCancellation?.Dispose(); collectionCancellation=null;
            // Still-pending queued readings are merged into latestReadings whenever they are newer
            // than the stored one, so readings queued earlier or by the relay stay visible even
            // after a failed run. This has its own try, so a save error does not replace the run's
            // status.
            try { foreach(var reading in await readingQueue.PeekAsync(stopping.Token)) if(!latestReadings.TryGetValue(reading.Printer.DevicePath??"",out var current)||current.CollectedAt<reading.CollectedAt) RecordReading(reading); await SaveInventoryAsync(); RefreshPrinters(); }
            catch(OperationCanceledException) when(stopping.IsCancellationRequested){} catch(Exception ex){details.Text="Falha ao salvar a lista: "+ex.Message;}
            // collecting is cleared only after the merge and save, so other operations stay
            // blocked until the inventory files are written.
            collecting = false; }
    }

    /// <summary>
    /// Keys by DevicePath, like every other latestReadings writer. When a discovered printer has
    /// the same key, its serial is kept if the reading has none, and its model is taken from the
    /// reading.
    /// </summary>
    private void RecordReading(MeterReading reading)
    {
        var key=reading.Printer.DevicePath??"";
        latestReadings[key]=reading;
        if(discovered.TryGetValue(key,out var found)) discovered[key]=found with { SerialNumber=reading.Printer.SerialNumber??found.SerialNumber, Model=reading.Printer.Model };
    }
    /// <summary>
    /// Loads the three JSON files into memory and applies role-based visibility. It is skipped
    /// while a scan, collection or sync runs so it cannot overwrite their in-memory changes.
    /// </summary>
    private async Task InitializeInventoryAsync()
    {
        try
        {
            if(scanCancellation!=null||collecting||syncing)return;
            // Loaded entries are merged into the dictionaries without clearing them; a key already
            // present is overwritten by the file's value.
            if(File.Exists(InventoryPath))
                foreach(var printer in JsonSerializer.Deserialize<List<DiscoveredPrinter>>(await File.ReadAllTextAsync(InventoryPath))??[])
                    discovered[printer.Configuration.Address]=printer;
            if(File.Exists(ReadingsPath))
                foreach(var r in JsonSerializer.Deserialize<List<MeterReading>>(await File.ReadAllTextAsync(ReadingsPath))??[])
                    latestReadings[r.Printer.DevicePath??""]=r;
            // Selection is cleared first, so the file alone decides which printers are selected
            // after a reload.
            selectedPrinters.Clear();
            if(File.Exists(SelectionPath))
                foreach(var address in JsonSerializer.Deserialize<string[]>(await File.ReadAllTextAsync(SelectionPath))??[])
                    selectedPrinters.Add(address);
            var configuration=await AgentFiles.ReadAsync();
            var allowed=NetworkTargets.Expand(configuration.NetworkPrinters).Select(p=>p.Address).ToHashSet();
            networkDiscoveryPanel.IsVisible=configuration.Role!="client";
            usbDiscoveryPanel.IsVisible=configuration.Role=="client";
            syncButton.Content=configuration.Role=="client"?"Enviar ao Agent servidor":"Enviar à loja";
            // Drops discovered printers whose address is no longer a configured target. The
            // removal is persisted at the next SaveInventoryAsync.
            foreach(var ip in discovered.Keys.Where(ip=>!allowed.Contains(ip)).ToArray()) discovered.Remove(ip);
            RefreshPrinters();
        }
        catch(Exception ex){scanStatus.Text="Não foi possível carregar a lista: "+ex.Message;}
    }
    /// <summary>
    /// Writes inventory, latest readings and selection in that order under inventoryLock. Each file
    /// goes through a temp file and an overwriting move; an exception stops the remaining files and
    /// propagates to the caller.
    /// </summary>
    private async Task SaveInventoryAsync()
    {
        await inventoryLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(AgentFiles.Root);await File.WriteAllTextAsync(InventoryPath+".tmp",JsonSerializer.Serialize(discovered.Values.ToArray()));File.Move(InventoryPath+".tmp",InventoryPath,true);
            await File.WriteAllTextAsync(ReadingsPath+".tmp",JsonSerializer.Serialize(latestReadings.Values.ToArray()));File.Move(ReadingsPath+".tmp",ReadingsPath,true);
            await File.WriteAllTextAsync(SelectionPath+".tmp",JsonSerializer.Serialize(selectedPrinters.ToArray()));File.Move(SelectionPath+".tmp",SelectionPath,true);
        }
        finally{inventoryLock.Release();}
    }

    private async Task ScanAsync()
    {
        // Only one scan runs at a time; a second start request returns while scanCancellation is
        // set.
        if(scanCancellation!=null) return;
        scanCancellation=CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
        scanStart.IsEnabled=false;scanPause.IsEnabled=true;scanStop.IsEnabled=true;
        int found=0;
        try
        {
            var configuration=await AgentFiles.ReadAsync();
            // The discovery receives the configured targets, a pause callback, a found-printer
            // callback and a progress callback. The pause callback awaits scanResume with the scan
            // token, so Stop still works while paused.
            await new NetworkDiscovery(new PrinterSnmpReader()).ScanAsync(configuration.NetworkPrinters,async token=>{if(scanResume!=null)await scanResume.Task.WaitAsync(token);},p=>
            {
                // The found count covers only this run. An address seen again replaces its
                // previous entry.
                discovered[p.Configuration.Address]=p;found++;
                // A different serial at a known address means another device answers there. Its
                // old reading is dropped and it is deselected, so it is not collected until chosen
                // again.
                if(latestReadings.TryGetValue(p.Configuration.Address,out var old)&&old.Printer.SerialNumber!=p.SerialNumber){latestReadings.Remove(p.Configuration.Address);selectedPrinters.Remove(p.Configuration.Address);}
                RefreshPrinters();
            },m=>{if(scanResume==null)scanStatus.Text=m;AppendLog(m,Color.Parse("#10BE87"));},scanCancellation.Token);
            scanStatus.Text=$"Varredura concluída: {found} impressora(s) encontrada(s) nesta execução.";
        }
        catch(OperationCanceledException) when(scanCancellation.IsCancellationRequested){scanStatus.Text=$"Varredura parada. {found} impressora(s) encontrada(s) foram mantidas.";}
        catch(Exception ex){scanStatus.Text="Falha na varredura: "+ex.Message;}
        finally{
            // The inventory is saved in finally, so printers found before a stop or failure are
            // kept.
            try{await SaveInventoryAsync();}catch(Exception ex){scanStatus.Text="Falha ao salvar a varredura: "+ex.Message;}
            // Resolving scanResume releases any pause waiter before the fields are reset; the
            // buttons then return to their idle state.
            scanCancellation.Dispose();scanCancellation=null;scanResume?.TrySetResult(true);scanResume=null;
            scanStart.IsEnabled=true;scanPause.IsEnabled=false;scanStop.IsEnabled=false;scanPause.Content="Pausar varredura";
        }
    }

    private async Task SyncAsync()
    {
        // Guard against overlapping sends from the timer, the button and remote commands.
        if(syncing)return;
        syncing=true;
        syncButton.IsEnabled=false;
        syncStatus.Text="Enviando leituras pendentes ao servidor…";
        try
        {        var configuration=await AgentFiles.ReadAsync();
        if(configuration.Role=="client"){
            // A client sends through the local relay only when host, a token of at least 32
            // characters and a 64-hex-digit certificate fingerprint (colons removed) are
            // configured. Otherwise it returns without error and readings stay queued.
            if(string.IsNullOrWhiteSpace(configuration.RelayHost)||configuration.RelayToken.Length<32||configuration.RelayCertificate.Replace(":","").Length!=64){syncStatus.Text="Coleta local ativa. Configure o servidor e o pareamento quando estiverem disponíveis. Leituras e relatórios permanecem neste computador.";return;}
            var readings=await readingQueue.PeekAsync(stopping.Token);
            // Readings go in batches of 100, and each batch leaves the queue only after its send
            // returns. For example 250 readings go as 100, 100 and 50; a failure on the second
            // leaves 150 queued.
            foreach(var batch in readings.Chunk(100)){await AgentRelay.SendAsync(configuration,batch,stopping.Token);await readingQueue.RemoveAsync(batch,stopping.Token);}
            syncStatus.Text=readings.Count==0?"Nenhuma leitura pendente para enviar.":"Leituras enviadas ao Agent servidor pela rede local.";return;
        }
        // With an offline license, non-client roles send nothing over the internet; the readings
        // remain available to export.
        if(!string.IsNullOrWhiteSpace(configuration.OfflineLicense)){syncStatus.Text="Licença offline: nenhuma leitura é enviada à internet. Use PDF ou CSV.";return;}
        using var http=new HttpClient(AgentHttp.Handler(configuration));http.Timeout=TimeSpan.FromSeconds(30);
        var before=(await readingQueue.PeekAsync(stopping.Token)).Count;
        // A coordinator with no collectors only publishes queued readings through the HTTP
        // publisher.
        var coordinator=new CollectionCoordinator([],readingQueue,new HttpReadingPublisher(http,configuration));
        await coordinator.SyncAsync(stopping.Token);
        var remaining=(await readingQueue.PeekAsync(stopping.Token)).Count;
        // LastError set means a failed send with readings kept. Otherwise the counts from before
        // and after choose between "nothing pending" and a completion message with the remaining
        // count.
        syncStatus.Text=coordinator.LastError is not null?"Envio não concluído. Leituras preservadas para nova tentativa: "+coordinator.LastError:before==0?"Nenhuma leitura pendente para enviar.":$"Envio concluído às {DateTime.Now:HH:mm:ss}. {remaining} leitura(s) pendente(s).";
        }
        catch(OperationCanceledException) when(stopping.IsCancellationRequested){return;}
        catch(Exception ex){syncStatus.Text="Falha no envio. Leituras preservadas: "+ex.Message;}
        finally
        {
            // The flag and button are reset in finally, so an early return or a failure does not
            // leave sync disabled.
            syncing=false;
            syncButton.IsEnabled=true;
        }
    }

    /// <summary>
    /// Rebuilds the discovery table and the counters tab from scratch on each call. All row
    /// controls and their handlers are recreated from the three in-memory collections.
    /// </summary>
    private void RefreshPrinters()
    {
        // Only discovered keys are counted as selected, so USB keys or stale selections do not
        // inflate the number.
        printerCount.Text=$"Impressoras encontradas: {discovered.Count} · Selecionadas: {discovered.Keys.Count(selectedPrinters.Contains)}";
        discoveryRows.Children.Clear();
        // Uses "—" when a collection is empty, which also avoids calling Max on an empty sequence,
        // as Max throws there.
        discoveryCount.Text=printerCount.Text+"\nÚltima descoberta: "+(discovered.Count==0?"—":discovered.Values.Max(p=>p.FoundAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"))+" · Último contador: "+(latestReadings.Count==0?"—":latestReadings.Values.Max(r=>r.CollectedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));
        var selectAll=new CheckBox{Content="Selecionar todas",IsChecked=discovered.Count>0&&discovered.Keys.All(selectedPrinters.Contains)};
        // Applies to discovered network printers only. It saves all files and then rebuilds
        // everything, including this checkbox.
        selectAll.Click+=async(_,_)=>{bool selected=selectAll.IsChecked.GetValueOrDefault();foreach(var address in discovered.Keys) if(selected) selectedPrinters.Add(address);else selectedPrinters.Remove(address);try{await SaveInventoryAsync();RefreshPrinters();}catch(Exception ex){scanStatus.Text="Seleção: "+ex.Message;}};
        discoveryRows.Children.Add(selectAll);
        // Six columns matching the six header labels. The same definition is reused for every row
        // so the columns line up.
        var header=new Grid{ColumnDefinitions=new("42,130,*,150,155,155"),MinWidth=900};
        var headers=new[]{"","IP","Modelo","Número de série","Última descoberta","Último contador"};
        for(int i=0;i<headers.Length;i++)
        {
            var cell=new TextBlock{Text=headers[i],Margin=new Avalonia.Thickness(8),FontWeight=Avalonia.Media.FontWeight.SemiBold};
            Grid.SetColumn(cell,i);
            header.Children.Add(cell);
        }
        discoveryRows.Children.Add(header);
        foreach(var printer in discovered.Values.OrderBy(p=>p.Configuration.Address))
        {
            var address=printer.Configuration.Address;
            var choice=new CheckBox{IsChecked=selectedPrinters.Contains(address),Margin=new Avalonia.Thickness(8)};
            var row=new Grid{ColumnDefinitions=new("42,130,*,150,155,155"),MinHeight=48,MinWidth=900};
            row.Children.Add(choice);
            // The lookup is by network address. When no reading has that key, last is null and the
            // row shows "Ainda não coletado".
            latestReadings.TryGetValue(address,out var last);
            // Five values placed in columns 1–5 by the loop below; column 0 holds the checkbox.
            var values=new[]{address,printer.Model,printer.SerialNumber,printer.FoundAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),last?.CollectedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss")??"Ainda não coletado"};
            for(int i=0;i<values.Length;i++)
            {
                var cell=new TextBlock{Text=values[i],VerticalAlignment=Avalonia.Layout.VerticalAlignment.Center,Margin=new Avalonia.Thickness(8),TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis};
                ToolTip.SetTip(cell,values[i]);
                Grid.SetColumn(cell,i+1);
                row.Children.Add(cell);
            }
            choice.IsCheckedChanged+=async(_,_)=>{
                if(choice.IsChecked.GetValueOrDefault())selectedPrinters.Add(address);else selectedPrinters.Remove(address);
                // Only the selection file is written, under the same lock as full saves. The
                // counts and the select-all state are then updated in place instead of rebuilding
                // the rows.
                try{await inventoryLock.WaitAsync();try{Directory.CreateDirectory(AgentFiles.Root);await File.WriteAllTextAsync(SelectionPath+".tmp",JsonSerializer.Serialize(selectedPrinters.ToArray()));File.Move(SelectionPath+".tmp",SelectionPath,true);}finally{inventoryLock.Release();}
                    printerCount.Text=$"Impressoras encontradas: {discovered.Count} · Selecionadas: {discovered.Keys.Count(selectedPrinters.Contains)}";
                    discoveryCount.Text=printerCount.Text+"\nÚltima descoberta: "+(discovered.Count==0?"—":discovered.Values.Max(p=>p.FoundAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"))+" · Último contador: "+(latestReadings.Count==0?"—":latestReadings.Values.Max(r=>r.CollectedAt).ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"));
                    selectAll.IsChecked=discovered.Count>0&&discovered.Keys.All(selectedPrinters.Contains);
                }catch(Exception ex){scanStatus.Text="Não foi possível salvar a seleção: "+ex.Message;}
            };
            discoveryRows.Children.Add(new Border{Background=Avalonia.Media.Brushes.White,BorderBrush=SolidColorBrush.Parse("#D8E6DF"),BorderThickness=new Avalonia.Thickness(0,0,0,1),Child=row});
        }
        printerRows.Children.Clear();
        printerRows.Children.Add(new TextBlock { Text = "Estado e suprimentos por impressora", FontSize=20, FontWeight=Avalonia.Media.FontWeight.SemiBold });
        // One status card per latest reading, ordered by model, including USB and relay readings.
        foreach (var reading in latestReadings.Values.OrderBy(r => r.Printer.Model))
        {
            var card=new StackPanel{Spacing=5};
            card.Children.Add(new TextBlock{Text=reading.Printer.Model+" · "+reading.Printer.SerialNumber,FontWeight=Avalonia.Media.FontWeight.SemiBold});
            // Reads the "status" and "errors" metadata entries; a missing status shows a
            // placeholder text.
            card.Children.Add(new TextBlock{Text=(reading.Metadata?.GetValueOrDefault("status")??"Estado não informado")+" · "+(reading.Metadata?.GetValueOrDefault("errors"))+" · Coleta: "+reading.CollectedAt.ToLocalTime().ToString("dd/MM HH:mm"),TextWrapping=Avalonia.Media.TextWrapping.Wrap});
            bool hasSupply=false;
            // "supplies" is expected to be a JSON array of objects with "name" and an integer
            // "percent". A percent outside 0–100 or not an integer becomes -1, which shows as not
            // reported and adds no bar. For example 42 gives "42%" with a bar, while 150 gives
            // "Nível não informado". Malformed JSON is swallowed.
            try{using var supplies=JsonDocument.Parse(reading.Metadata?.GetValueOrDefault("supplies")??"[]");foreach(var item in supplies.RootElement.EnumerateArray()){var name=item.TryGetProperty("name",out var n)?n.GetString():"Suprimento";var percent=item.TryGetProperty("percent",out var p)&&p.ValueKind==JsonValueKind.Number&&p.TryGetInt32(out var value)?value:-1;card.Children.Add(new TextBlock{Text=name+": "+(percent>=0&&percent<=100?percent+"%":"Nível não informado"),TextWrapping=Avalonia.Media.TextWrapping.Wrap});if(percent>=0&&percent<=100)card.Children.Add(new ProgressBar{Minimum=0,Maximum=100,Value=percent,Height=8,Width=260,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left});hasSupply=true;}}
            catch(Exception){}
            // The placeholder appears only when no supply item was read. Any item sets hasSupply,
            // even one without a valid percent.
            if(!hasSupply)card.Children.Add(new TextBlock{Text="Nível de toner não informado pela impressora."});
            printerRows.Children.Add(new Border { Padding = new Avalonia.Thickness(10), Margin = new Avalonia.Thickness(0, 4), Background = SolidColorBrush.Parse("#EDF5F1"), Child = card });
        }
        // Counter table: a header row, then USB readings, then network printers in ordinal address
        // order, numbered continuously.
        printerRows.Children.Add(PrinterRow(["Nº", "IP / conexão", "Modelo", "Número de série", "Data / hora", "PB", "Colorido", "Total"], true));
        int rowNumber=0;
        // USB rows print raw counter values, while network rows below format them with "N0" digit
        // grouping.
        foreach(var reading in latestReadings.Values.Where(r=>r.Printer.Source==PrinterSource.Usb))printerRows.Children.Add(PrinterRow([(++rowNumber).ToString(),"USB",reading.Printer.Model,reading.Printer.SerialNumber??"—",reading.CollectedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"),reading.MonoPages?.ToString()??"—",reading.ColorPages?.ToString()??"—",reading.TotalPages?.ToString()??"—"],false));
        foreach (var printer in discovered.Values.OrderBy(p=>p.Configuration.Address,StringComparer.Ordinal)) {
            latestReadings.TryGetValue(printer.Configuration.Address, out var last);
            // A reading whose serial differs from the discovered printer's current serial is not
            // shown for that row.
            if(last?.Printer.SerialNumber!=printer.SerialNumber)last=null;
            printerRows.Children.Add(PrinterRow([
                (++rowNumber).ToString(), printer.Configuration.Address, printer.Model, printer.SerialNumber,
                last?.CollectedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss") ?? "Ainda não coletado",
                last?.MonoPages?.ToString("N0") ?? "—", last?.ColorPages?.ToString("N0") ?? "—", last?.TotalPages?.ToString("N0") ?? "—"], false));
        }
        if (discovered.Count == 0 && latestReadings.Count == 0) printerRows.Children.Add(new TextBlock { Text = "Localize, selecione e colete as impressoras na aba Impressoras." });
        printerRows.Children.Add(new TextBlock { Text = "— = contador não informado. PB e colorido usam os OIDs de páginas configurados para o modelo.", TextWrapping = Avalonia.Media.TextWrapping.Wrap });
    }

    /// <summary>
    /// Builds one row of the counter table with eight fixed-width columns, each value trimmed to
    /// two lines with a tooltip holding the full text. header switches the weight and background.
    /// </summary>
    private static Control PrinterRow(string[] values, bool header) {
        var grid=new Grid{ColumnDefinitions=new("36,125,185,145,165,75,75,85"),Margin=new Avalonia.Thickness(6)};
        for(int i=0;i<values.Length;i++)
        {
            var cell=new TextBlock{Text=values[i],Margin=new Avalonia.Thickness(4),FontWeight=header?Avalonia.Media.FontWeight.SemiBold:Avalonia.Media.FontWeight.Normal,TextTrimming=Avalonia.Media.TextTrimming.CharacterEllipsis,MaxLines=2,TextWrapping=Avalonia.Media.TextWrapping.Wrap};
            ToolTip.SetTip(cell,values[i]);
            Grid.SetColumn(cell,i);
            grid.Children.Add(cell);
        }
        return new Border{Background=header?SolidColorBrush.Parse("#D9EEE5"):Avalonia.Media.Brushes.White,CornerRadius=new Avalonia.CornerRadius(6),Child=grid};
    }
    private void ToggleCollection()
    {
        // Pausing cancels any running collection. nextCollection is reset so resuming collects on
        // the next tick.
        paused = !paused; if(paused)collectionCancellation?.Cancel(); nextCollection = DateTimeOffset.MinValue;
        pauseButton.Content = paused ? "Retomar coleta automática" : "Pausar coleta automática";
        SetStatus(paused ? AgentStatus.Idle : AgentStatus.Ready, paused ? "Coleta pausada pelo usuário" : "Coleta ativada");
    }
    private void SetStatus(AgentStatus value, string message) {
        // Any status not listed, including Idle, maps to the paused or no-collection label. The
        // colour also picks the log colour and the tray badge.
        var (text,color)=value switch{AgentStatus.Collecting=>("Coletando",Color.Parse("#10BE87")),AgentStatus.Ready=>("Coleta ativa",Color.Parse("#10BE87")),AgentStatus.Pending=>("Aguardando envio",Colors.Crimson),AgentStatus.Error=>("Falha na coleta",Colors.Crimson),_=>(paused?"Coleta pausada":"Sem coleta",Colors.Crimson)};
        status.Text=text;status.FontWeight=Avalonia.Media.FontWeight.SemiBold;statusMessage.Text=message;statusDot.Background=new SolidColorBrush(color);AppendLog(text+" · "+message,color==Colors.Crimson?Color.Parse("#FF8080"):Color.Parse("#10BE87"));if(tray!=null){tray.Icon=CreateIcon(color);tray.ToolTipText="DRADAZO Agente · "+text;}
    }
    /// <summary>
    /// Renders a 64×64 tray icon: the logo at 60×60 with a coloured dot (radius 11, white 3-pixel
    /// outline) centred at (51,51) near the bottom-right.
    /// </summary>
    private static WindowIcon CreateIcon(Color color) {
        using var bitmap=new RenderTargetBitmap(new PixelSize(64,64),new Avalonia.Vector(96,96));using var logo=new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DRADAZO.Agente/Assets/logo.png")));
        using(var context=bitmap.CreateDrawingContext())
        {
            context.DrawImage(logo,new Rect(0,0,60,60));
            context.DrawEllipse(new SolidColorBrush(color),new Pen(Avalonia.Media.Brushes.White,3),new Avalonia.Point(51,51),11,11);
        }
        // The rendered bitmap is saved into memory and rewound to position 0 so WindowIcon reads
        // it from the start.
        using var icon=new MemoryStream();bitmap.Save(icon);icon.Position=0;return new WindowIcon(icon);
    }
    private void ShowWindow() {
        // Later calls only re-show the existing window. Everything below runs once, so the click
        // handlers are attached only once.
        if(window is not null)
        {
            window.Show();
            window.Activate();
            return;
        }

        // The settings page gets a predicate reporting whether any collection, scan, sync or poll
        // is running.
        var settingsPage = new SettingsWindow(() => collecting || scanCancellation != null || syncing || polling);
        // After settings are saved, services restart and the sync schedule resets. On failure the
        // error shows on the counters tab (index 1).
        settingsPage.Saved += async () =>
        {
            try
            {
                await settingsPage.LoadAsync();
                await StartServicesAsync();
                syncSchedule.Reset();
                tabs!.SelectedIndex = 0;
            }
            catch (Exception exception)
            {
                details.Text = exception.Message;
                SetStatus(AgentStatus.Error, exception.Message);
                tabs!.SelectedIndex = 1;
            }
        };
        pauseButton.Click += (_, _) => ToggleCollection();
        scanStart.Click += async (_, _) => await ScanAsync();
        scanPause.IsEnabled=false;scanStop.IsEnabled=false;
        // Pause creates scanResume with asynchronous continuations, and Resume completes it and
        // clears it. Pausing takes effect at the discovery's next pause check, so the SNMP query
        // in progress finishes first.
        scanPause.Click += (_,_) => { if(scanResume==null){scanResume=new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);scanPause.Content="Retomar varredura";scanStatus.Text="Varredura pausada; aguardando a consulta SNMP em andamento terminar.";}else{scanResume.TrySetResult(true);scanResume=null;scanPause.Content="Pausar varredura";scanStatus.Text="Varredura retomada";}};
        // Stop only cancels; ScanAsync's finally then saves the results and resets the buttons.
        scanStop.Click += (_,_) => {scanCancellation?.Cancel();scanStatus.Text="Parando varredura…";};
        syncButton.Click += async (_, _) => await SyncAsync();
        var collectNow=ActionButton("Coletar agora");collectNow.Background=SolidColorBrush.Parse("#05664D");collectNow.Foreground=Avalonia.Media.Brushes.White;collectNow.Click+=async(_,_)=>{if(paused)ToggleCollection();await CollectAsync();};
        var logo=new Image{Source=new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DRADAZO.Agente/Assets/logo.png"))),Width=64,Height=64,Stretch=Stretch.Uniform};
        updateCheck.Click+=async(_,_)=>await CheckUpdates(true);
        updateDownload.IsEnabled=availableRelease!=null;
        // Download hands the release to AppUpdates.Download; any failure shows a message about the
        // browser.
        updateDownload.Click+=(_,_)=>{try{if(availableRelease!=null)AppUpdates.Download(availableRelease);}catch{updateMessage.Text="Não foi possível abrir o navegador. Tente novamente.";}};
        Button generatePdf=ActionButton("Gerar PDF"),importLicense=ActionButton("Importar licença offline");
        var licenseId=new TextBox{IsReadOnly=true,MaxWidth=560,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left};
        importLicense.Click+=async(_,_)=>
        {
            try
            {
                // Import is refused while any collection, sync, poll or scan is running.
                if(collecting||syncing||polling||scanCancellation!=null)throw new InvalidOperationException("Aguarde as operações terminarem antes de importar a licença.");
                var files=await window!.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions{Title="Licença offline DRADAZO",AllowMultiple=false});
                if(files.Count==0)return;
                await using var stream=await files[0].OpenReadAsync();
                using var reader=new StreamReader(stream);
                var license=await reader.ReadToEndAsync();
                // Files longer than 16000 characters are rejected before validation.
                if(license.Length>16000)throw new InvalidOperationException("Arquivo de licença inválido.");
                var config=await AgentFiles.ReadAsync();
                // Validate throws on a license that does not check out for this installation id;
                // its returned text becomes the organization label.
                var message=OfflineLicense.Validate(license,config.InstallationId,false);
                // Replacing an existing offline license with one of a different scope is refused
                // while readings or pending queue entries exist, so data gathered under one
                // license is not carried into another.
                if(!string.IsNullOrWhiteSpace(config.OfflineLicense)&&OfflineLicense.Scope(config.OfflineLicense,config.InstallationId)!=OfflineLicense.Scope(license,config.InstallationId)&&(latestReadings.Count>0||(await readingQueue.PeekAsync(stopping.Token)).Count>0))throw new InvalidOperationException("Esta instalação contém dados de outra licença. Renove a licença do mesmo cliente/local para preservar o vínculo.");
                organization.Text=message;
                // The license is saved into the configuration; the settings page reloads and
                // services restart, so IdentifyAsync confirms it offline.
                await AgentFiles.SaveAsync(config with{OfflineLicense=license});
                await settingsPage.LoadAsync();
                await StartServicesAsync();
                syncStatus.Text="Licença offline ativada. Comunicação com a internet desativada.";
            }
            catch(Exception ex){syncStatus.Text=ex.Message;}
        };
        var usbRows=new StackPanel{Spacing=8};
        var usbCount=new TextBlock();
        var usbAll=new CheckBox{Content="Selecionar todas"};
        // Recounts from the checkbox children, so only the listed USB printers count, and sets the
        // select-all state.
        void RefreshUsbCount(){var checks=usbRows.Children.OfType<CheckBox>().ToArray();usbCount.Text=$"Impressoras USB encontradas: {checks.Length} · Selecionadas: {checks.Count(c=>c.IsChecked.GetValueOrDefault())}";usbAll.IsChecked=checks.Length>0&&checks.All(c=>c.IsChecked.GetValueOrDefault());}
        // Setting each checkbox raises its IsCheckedChanged handler, which updates the selection
        // and writes the selection file.
        usbAll.Click+=(_,_)=>{bool selected=usbAll.IsChecked.GetValueOrDefault();foreach(var c in usbRows.Children.OfType<CheckBox>())c.IsChecked=selected;RefreshUsbCount();};
        var usbFeedback=new TextBlock{Text="1. Localize as impressoras. 2. Marque as deste cliente. 3. Clique em Ler USB selecionadas.",TextWrapping=Avalonia.Media.TextWrapping.Wrap};
        var usbRead=ActionButton("Ler USB selecionadas");
        usbRead.Click+=async(_,_)=>{
            try
            {
                // USB reading requires at least one selected "usb:" key; otherwise it stops with a
                // hint.
                if(!selectedPrinters.Any(key=>key.StartsWith("usb:")))
                {
                    usbFeedback.Text="Marque pelo menos uma impressora USB na lista.";return;
                }
                usbRead.IsEnabled=false;
                // Unpauses first because CollectAsync returns immediately while paused.
                if(paused)ToggleCollection();
                usbFeedback.Text="Consultando o driver da impressora…";
                await CollectAsync();
                // The outcome comes from lastCollectionSucceeded, which CollectAsync clears at its
                // start and sets after collecting.
                usbFeedback.Text=lastCollectionSucceeded?"Leitura concluída. Veja identificação e disponibilidade dos contadores na aba Contadores.":"A leitura não foi concluída. Consulte o diagnóstico na aba Contadores.";
                tabs!.SelectedIndex=1;
            }
            catch(Exception ex){usbFeedback.Text=ex.Message;}
            finally{usbRead.IsEnabled=true;}
        };
        var usbScan=ActionButton("Localizar impressoras USB");
        usbScan.Click+=async(_,_)=>
        {
            try
            {
                usbScan.IsEnabled=false;usbFeedback.Text="Procurando impressoras USB instaladas…";
                usbRows.Children.Clear();
                // Each discovered name gets the key "usb:"+name, the same prefix CollectAsync
                // strips before passing names to the USB collector.
                foreach(var name in await UsbPrinterCollector.DiscoverAsync(stopping.Token))
                {
                    var key="usb:"+name;
                    // A single "_" in content is taken as an access-key marker and hidden; "__" shows one.
                    var check=new CheckBox{Content=name.Replace("_","__"),IsChecked=selectedPrinters.Contains(key)};
                    // Same save path as the network rows: the selection changes, then only the
                    // selection file is written under inventoryLock.
                    check.IsCheckedChanged+=async(_,_)=>{if(check.IsChecked.GetValueOrDefault())selectedPrinters.Add(key);else selectedPrinters.Remove(key);RefreshUsbCount();try{await inventoryLock.WaitAsync();try{Directory.CreateDirectory(AgentFiles.Root);await File.WriteAllTextAsync(SelectionPath+".tmp",JsonSerializer.Serialize(selectedPrinters.ToArray()));File.Move(SelectionPath+".tmp",SelectionPath,true);}finally{inventoryLock.Release();}}catch(Exception ex){scanStatus.Text=ex.Message;}};
                    usbRows.Children.Add(check);
                }
                RefreshUsbCount();
                // When nothing is found, a note is shown whose text depends on the operating
                // system.
                if(usbRows.Children.Count==0)usbRows.Children.Add(new TextBlock{Text=OperatingSystem.IsLinux()?"Nenhuma fila USB encontrada no CUPS local. Conexões IPP, inclusive IPP sobre USB, ainda não são classificadas como USB por esta busca.":"Nenhuma impressora USB disponível neste computador.",TextWrapping=Avalonia.Media.TextWrapping.Wrap});
                usbFeedback.Text=OperatingSystem.IsLinux()?"Busca concluída no CUPS. Você pode selecionar as filas USB cadastradas; isso não confirma que a impressora esteja conectada. A leitura de contadores USB no Linux ainda não está implementada.":"Busca concluída. Marque a impressora e clique em Ler USB selecionadas. Localizar não inicia a coleta automaticamente.";
            }
            catch(Exception ex){usbFeedback.Text="USB: "+ex.Message;}
            finally{usbScan.IsEnabled=true;}
        };
        // PDF and CSV share ExportReportAsync; the flag chooses the format.
        var exportCsv=ActionButton("Exportar CSV");generatePdf.Click+=async(_,_)=>await ExportReportAsync(true);exportCsv.Click+=async(_,_)=>await ExportReportAsync(false);
        networkDiscoveryPanel.Children.AddRange([new TextBlock{Text="Descoberta de impressoras na rede",FontSize=18,FontWeight=Avalonia.Media.FontWeight.SemiBold},new WrapPanel{Children={scanStart,scanPause,scanStop}},scanStatus,discoveryCount,new TextBlock{Text="Marque somente as impressoras deste cliente. Equipamentos novos não são coletados até serem selecionados.",TextWrapping=Avalonia.Media.TextWrapping.Wrap},discoveryRows]);
        usbDiscoveryPanel.Children.AddRange([new TextBlock{Text="Impressoras USB deste computador",FontSize=18},usbFeedback,usbCount,new WrapPanel{Children={usbScan,usbAll}},usbRows,usbRead]);
        // Tab order matters: 0 printers, 1 counters, 2 settings, 3 about, 4 updates. Those indices
        // are used by ShowAbout, the error paths and CheckUpdates, which expects ItemsSource to be
        // a TabItem array.
        tabs = new TabControl { ItemsSource = new[] {
            new TabItem { Header="Impressoras", Content=new ScrollViewer{HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,Content=new StackPanel{Margin=new Avalonia.Thickness(20),Spacing=18,Children={networkDiscoveryPanel,usbDiscoveryPanel}}}},
            new TabItem { Header="Contadores", Content=CounterPage(collectNow,generatePdf,exportCsv)},
            new TabItem { Header="Configurações", Content=settingsPage },
            new TabItem { Header="Sobre", Content=new ScrollViewer { Content=new StackPanel { Margin=new Avalonia.Thickness(24), MaxWidth=820, HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left, Spacing=20, Children={
                new TextBlock { Text="DRADAZO Agente · "+typeof(AgentApp).Assembly.GetName().Version?.ToString(3), FontSize=22 },
                new TextBlock { Text="Coleta de contadores e envio seguro para a loja. A configuração permanece salva neste computador.", TextWrapping=Avalonia.Media.TextWrapping.Wrap},
                new TextBlock { Text="Dados locais: "+AgentFiles.Root, TextWrapping=Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text="Compatibilidade", FontSize=18, FontWeight=Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text="Rede: contadores por SNMP conforme o modelo. USB: descoberta disponível; contadores USB ainda não implementados. Fechar a janela mantém a coleta na bandeja.", TextWrapping=Avalonia.Media.TextWrapping.Wrap},
                new TextBlock { Text="Licença offline", FontSize=18, FontWeight=Avalonia.Media.FontWeight.SemiBold },
                new TextBlock { Text="Envie este identificador à loja para emitir uma licença vinculada a este computador.", TextWrapping=Avalonia.Media.TextWrapping.Wrap},
                licenseId,importLicense
            } } } },
            new TabItem { Header="Atualizações", Content=new ScrollViewer{Content=new StackPanel{Margin=new Avalonia.Thickness(24),MaxWidth=820,HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Left,Spacing=20,Children={new TextBlock{Text="Atualizações do DRADAZO Agente",FontSize=22},new TextBlock{Text="Versão instalada: "+typeof(AgentApp).Assembly.GetName().Version?.ToString(3),FontWeight=Avalonia.Media.FontWeight.SemiBold},new Border{Background=SolidColorBrush.Parse("#EAF5EE"),Padding=new Avalonia.Thickness(20),CornerRadius=new Avalonia.CornerRadius(12),Child=updateMessage},new WrapPanel{Children={updateCheck,updateDownload}},new TextBlock{Text="O botão abre o download no navegador. Depois, saia do agente pela bandeja antes de instalar a atualização. As configurações e leituras pendentes são mantidas.",TextWrapping=Avalonia.Media.TextWrapping.Wrap}}}}}
        } };
        window = new Window { Title="DRADAZO Agente", Icon=BrandIcon(), WindowState=WindowState.Maximized, Width=1200, Height=860, MinWidth=1024, MinHeight=700, CanResize=true, Background=SolidColorBrush.Parse("#F1F7F4"), Content=new DockPanel { Margin=new Avalonia.Thickness(24), Children={ Header(logo), new Border { Background=Avalonia.Media.Brushes.White, BorderBrush=SolidColorBrush.Parse("#C4DCD1"), BorderThickness=new Avalonia.Thickness(1), CornerRadius=new Avalonia.CornerRadius(12), Padding=new Avalonia.Thickness(12), Child=tabs } } } };
        // Closing only hides the window; with explicit shutdown the agent keeps running in the
        // tray.
        window.Closing += (_, e) => { e.Cancel = true; window.Hide(); };
        // On open: load settings, start services, show the installation id and go to the first
        // tab; on failure go to settings (index 2). A setup-warning file, if present, is shown as
        // an error on the counters tab, and an error reading it is ignored. Then an automatic
        // update check runs.
        window.Opened += async (_, _) => { try { await settingsPage.LoadAsync(); await StartServicesAsync(); licenseId.Text = (await AgentFiles.ReadAsync()).InstallationId; tabs.SelectedIndex = 0; }
                catch (Exception ex) { SetStatus(AgentStatus.Error, "Não foi possível carregar a configuração: " + ex.Message); tabs.SelectedIndex = 2; } try{if(File.Exists(Path.Combine(AgentFiles.Root,"setup-warning.txt"))){details.Text=await File.ReadAllTextAsync(Path.Combine(AgentFiles.Root,"setup-warning.txt"));SetStatus(AgentStatus.Error,details.Text);tabs.SelectedIndex=1;}}catch{} await CheckUpdates(false); };
        window.Show();
    }
    private Control CounterPage(Button collect, Button exportPdf, Button exportCsv)
    {
        // The log panel is docked at the bottom with a fixed 160-pixel scroll area, so it stays
        // visible below the scrolling counters content.
        var logPanel = new StackPanel{Spacing=8,Margin=new Avalonia.Thickness(0,12,0,0),Children={new TextBlock{Text="Estado da coleta",FontSize=18,FontWeight=Avalonia.Media.FontWeight.SemiBold},new Border{Background=SolidColorBrush.Parse("#10251E"),CornerRadius=new Avalonia.CornerRadius(10),Padding=new Avalonia.Thickness(12),Child=new ScrollViewer{Height=160,Content=log}}}};
        DockPanel.SetDock(logPanel, Dock.Bottom);
        return new DockPanel { Margin = new Avalonia.Thickness(20), Children={
            logPanel,
            new ScrollViewer { Content=new StackPanel { Spacing=12, Children={
                new TextBlock { Text="Leituras e contadores", FontSize=20, FontWeight=Avalonia.Media.FontWeight.SemiBold },
                new WrapPanel { Children={ collect, pauseButton, syncButton, exportPdf, exportCsv } }, syncStatus,printerCount,new ScrollViewer{HorizontalScrollBarVisibility=Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,Content=printerRows},new StackPanel{Orientation=Avalonia.Layout.Orientation.Horizontal,Spacing=12,Children={statusDot,new StackPanel{Spacing=6,Children={status,statusMessage}}}},details,
                new TextBlock { Text = "USB: descoberta disponível; leitura de contadores ainda não implementada. Leituras pendentes são preservadas até confirmação do envio.", TextWrapping = Avalonia.Media.TextWrapping.Wrap }
            } } } } };
    }
    private Control Header(Image logo)
    {
        var header = new StackPanel { Orientation=Avalonia.Layout.Orientation.Horizontal, Spacing=18, Margin=new Avalonia.Thickness(0,0,0,20), Children={ logo, new StackPanel{ Spacing=5, Children={ new TextBlock{ Text="DRADAZO Agente", FontSize=28, FontWeight=Avalonia.Media.FontWeight.SemiBold, Foreground=SolidColorBrush.Parse("#05664D") }, organization } } } };
        DockPanel.SetDock(header, Dock.Top);
        return header;
    }
    private static Button ActionButton(string text) => new() { Content=text, Padding=new Avalonia.Thickness(18,12), CornerRadius=new Avalonia.CornerRadius(8), MinWidth=120, MinHeight=46, Margin=new Avalonia.Thickness(0,0,12,8) };
    /// <summary>
    /// Each entry gets a local timestamp. Once there are more than 200 entries, the oldest are
    /// removed first.
    /// </summary>
    private void AppendLog(string message, Color color) {
        log.Children.Add(new TextBlock { Text=$"[{DateTime.Now:HH:mm:ss}] > {message}", FontFamily=new FontFamily("Consolas, DejaVu Sans Mono, monospace"), Foreground=new SolidColorBrush(color), TextWrapping=Avalonia.Media.TextWrapping.Wrap });
        while(log.Children.Count>200)log.Children.RemoveAt(0);
    }
    private async Task IdentifyAsync(AgentConfiguration configuration)
    {
        // Cleared up front, so every branch that does not confirm leaves collection blocked for
        // non-client roles.
        licenseConfirmed=false;
        // The client role shows its relay host and is not confirmed, which CollectAsync does not
        // require for clients.
        if(configuration.Role=="client"){organization.Text="Coletor USB · servidor local: "+configuration.RelayHost;return;}
        if(!string.IsNullOrWhiteSpace(configuration.OfflineLicense)){try{organization.Text=OfflineLicense.Validate(configuration.OfflineLicense,configuration.InstallationId,false);licenseConfirmed=true;}catch(Exception ex){organization.Text=ex.Message;}return;}
        // Online identification requires an absolute https base URL and an enrollment token;
        // otherwise a configuration hint is shown.
        if(!Uri.TryCreate(configuration.ApiBaseUrl, UriKind.Absolute, out var uri) || uri.Scheme!="https" || string.IsNullOrWhiteSpace(configuration.EnrollmentToken)) { organization.Text="Loja: configure servidor e token"; return; }
        try
        {
            using var http=new HttpClient(AgentHttp.Handler(configuration));http.Timeout=TimeSpan.FromSeconds(10);
            using var request=new HttpRequestMessage(HttpMethod.Get,configuration.ApiBaseUrl.TrimEnd('/')+"/agent/identity");
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",configuration.EnrollmentToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Add("X-DRADAZO-Agent-Device",configuration.InstallationId);
            using var response=await http.SendAsync(request,stopping.Token);
            response.EnsureSuccessStatusCode();
            using var document=JsonDocument.Parse(await response.Content.ReadAsStringAsync(stopping.Token));
            // The label is built from "organization_name" and "installation_name". A missing
            // property throws and is reported as not confirmed.
            organization.Text=document.RootElement.GetProperty("organization_name").GetString()+" · "+document.RootElement.GetProperty("installation_name").GetString();
            licenseConfirmed = true;
        }
        catch(Exception) when(!stopping.IsCancellationRequested) { organization.Text="Loja não confirmada · verifique conexão e credencial"; }
        catch(OperationCanceledException) when(stopping.IsCancellationRequested) { }
    }
    public static WindowIcon BrandIcon() => new(Avalonia.Platform.AssetLoader.Open(new Uri("avares://DRADAZO.Agente/Assets/app.ico")));
    private async Task StartServicesAsync()
    {
        try
        {
            // The previous relay listener is disposed before reloading, so a restart does not run
            // two listeners.
            relay?.Dispose();relay=null;
            await InitializeInventoryAsync();
            var config=await AgentFiles.ReadAsync();await IdentifyAsync(config);
            // The relay starts only for the "server" role with relay enabled and a confirmed
            // license.
            if(config.Role=="server"&&config.RelayEnabled&&licenseConfirmed)
            {
                // For every incoming batch the license is checked again; throwing refuses the
                // batch. Accepted readings are queued for sync, then recorded and shown on the UI
                // thread via Post.
                relay=new AgentRelay(config,async readings=>{if(!string.IsNullOrWhiteSpace(config.OfflineLicense))OfflineLicense.Validate(config.OfflineLicense,config.InstallationId,false);else if(!licenseConfirmed)throw new InvalidOperationException("Licença não confirmada.");await readingQueue.EnqueueAsync(readings,stopping.Token);Dispatcher.UIThread.Post(()=>{foreach(var r in readings)RecordReading(r);RefreshPrinters();});});
                // Runs without being awaited; RunRelayAsync logs a failure unless the agent is
                // exiting.
                _=RunRelayAsync(relay);
            }
        }catch(Exception ex){details.Text="Inicialização: "+ex.Message;}
    }
    private async Task RunRelayAsync(AgentRelay server){try{await server.RunAsync();}catch(Exception ex)when(!stopping.IsCancellationRequested){AppendLog("Servidor USB: "+ex.Message,Color.Parse("#FF8080"));}}
    private async Task PollAsync()
    {
        // Skipped while any other operation runs or before nextPoll. nextPoll is set before the
        // request, so a failed poll also waits 45 seconds.
        if(polling||collecting||syncing||stopping.IsCancellationRequested||DateTimeOffset.UtcNow<nextPoll)return;
        polling=true;nextPoll=DateTimeOffset.UtcNow.AddSeconds(45);
        try
        {
            var config=await AgentFiles.ReadAsync();
            // Client roles and offline licenses do not poll the panel, nor do configurations
            // without a token or an https base URL.
            if(config.Role=="client")return;
            if(!string.IsNullOrWhiteSpace(config.OfflineLicense)){return;}
            if(string.IsNullOrWhiteSpace(config.EnrollmentToken)||!Uri.TryCreate(config.ApiBaseUrl,UriKind.Absolute,out var uri)||uri.Scheme!="https")return;
            using var http=new HttpClient(AgentHttp.Handler(config));http.Timeout=TimeSpan.FromSeconds(20);
            http.DefaultRequestHeaders.Authorization=new AuthenticationHeaderValue("Bearer",config.EnrollmentToken);http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));http.DefaultRequestHeaders.Add("X-DRADAZO-Agent-Device",config.InstallationId);
            using var response=await http.PostAsJsonAsync(config.ApiBaseUrl.TrimEnd('/')+"/agent/poll",new { device_uid=config.InstallationId, version=typeof(AgentApp).Assembly.GetName().Version?.ToString(3)},stopping.Token);
            // 401 or 403 clears licenseConfirmed, and EnsureSuccessStatusCode then throws. Any
            // success confirms it, while other failures leave it unchanged.
            if((int)response.StatusCode is 401 or 403)licenseConfirmed=false;
            response.EnsureSuccessStatusCode();licenseConfirmed=true;
            var body=await response.Content.ReadAsStringAsync(stopping.Token);using var document=JsonDocument.Parse(body);
            // A missing or null "command" means nothing to do.
            if(!document.RootElement.TryGetProperty("command",out var command)||command.ValueKind==JsonValueKind.Null)return;
            var id=command.GetProperty("id").GetInt64();
            var marker=Path.Combine(AgentFiles.Root,"remote-command.json");
            // Hex SHA-256 of base URL, ":" and token. A marker written for another server or
            // credential does not match even with the same command id, and the file holds only the
            // hash.
            var scope=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(config.ApiBaseUrl+":"+config.EnrollmentToken)));
            bool alreadyHandled=false,success=false;
            // A stored marker counts as handled only if both the id and the scope match. Its saved
            // success is reused only in that case.
            if(File.Exists(marker)){using var old=JsonDocument.Parse(await File.ReadAllTextAsync(marker,stopping.Token));alreadyHandled=old.RootElement.GetProperty("id").GetInt64()==id&&old.RootElement.GetProperty("scope").GetString()==scope;success=old.RootElement.TryGetProperty("success",out var saved)&&saved.GetBoolean();}
            success=alreadyHandled&&success;
            // A new command runs collect and then sync, unless paused. Success requires a
            // successful collection and an empty queue after the sync.
            if(!alreadyHandled&&!paused)
            {
                AppendLog("Leitura solicitada pelo painel web #"+id,Color.Parse("#10BE87"));
                await CollectAsync();await SyncAsync();success=lastCollectionSucceeded&&(await readingQueue.PeekAsync(stopping.Token)).Count==0;
                // The marker is written before the completion is posted. If that post fails, the
                // next poll reports the stored result instead of running the cycle again.
                await File.WriteAllTextAsync(marker,JsonSerializer.Serialize(new{id,scope,success}),stopping.Token);
            }
            // Completion is always posted, also when paused, with success false and a paused
            // message in that case.
            using var complete=await http.PostAsJsonAsync(config.ApiBaseUrl.TrimEnd('/')+"/agent/commands/"+id+"/complete",new{device_uid=config.InstallationId,success,message=paused?"Coleta pausada localmente pelo operador.":success?"Ciclo executado; consulte as leituras e os diagnósticos do Agent.":"Envio pendente; leituras preservadas no Agent."},stopping.Token);
            complete.EnsureSuccessStatusCode();
        }
        catch(Exception ex) when(!stopping.IsCancellationRequested){AppendLog("Comunicação com painel: "+ex.Message,Color.Parse("#FFB454"));}
        catch(OperationCanceledException) when(stopping.IsCancellationRequested){}
        finally{polling=false;}
    }
    /// <summary>
    /// Index 3 is the "Sobre" tab in the order built in ShowWindow.
    /// </summary>
    private void ShowAbout() { if (tabs != null) tabs.SelectedIndex = 3; }
    private async Task ExportReportAsync(bool pdf)
    {
        if (window is null) return;
        try
        {
            var extension = pdf ? "pdf" : "csv";
            var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = pdf ? "Salvar relatório PDF" : "Salvar relatório CSV",
                SuggestedFileName = "contadores-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss") + "." + extension,
                DefaultExtension = extension,
                FileTypeChoices = [new FilePickerFileType(extension.ToUpperInvariant()) { Patterns = ["*." + extension] }]
            });
            if (file is null) return;
            // Exports readings whose key is selected or starts with "relay:", ordered by model.
            var readings = latestReadings.Where(pair => selectedPrinters.Contains(pair.Key) || pair.Key.StartsWith("relay:")).Select(pair => pair.Value).OrderBy(r => r.Printer.Model).ToArray();
            byte[] bytes = pdf ? AgentReports.Pdf(readings, organization.Text ?? "DRADAZO Agente") : AgentReports.Csv(readings);
            await using var stream = await file.OpenWriteAsync();
            // Truncates a seekable target so an overwritten longer file keeps no trailing bytes.
            if (stream.CanSeek) stream.SetLength(0);
            await stream.WriteAsync(bytes);
            syncStatus.Text = "Relatório salvo: " + readings.Length + " impressora(s) selecionada(s).";
        }
        catch (Exception ex) { syncStatus.Text = "Não foi possível exportar: " + ex.Message; }
    }
    private async Task CheckUpdates(bool manual)
    {
        // A manual check bypasses the schedule; both kinds return while another check runs or the
        // agent is exiting.
        if(checkingUpdates||stopping.IsCancellationRequested||(!manual&&DateTimeOffset.UtcNow<nextUpdateCheck))return;
        checkingUpdates=true;updateCheck.IsEnabled=false;updateMessage.Text="Consultando a versão disponível no servidor…";
        try
        {
            var config=await AgentFiles.ReadAsync();
            // The client role and offline licenses return without contacting the server or
            // advancing nextUpdateCheck, so later ticks reach these branches again.
            if(config.Role=="client"){updateMessage.Text="Cliente USB: instale atualizações por arquivo fornecido pela loja.";return;}
            if(!string.IsNullOrWhiteSpace(config.OfflineLicense)){updateMessage.Text="Modo offline: instale atualizações manualmente, por arquivo.";return;}
            // The product id is chosen by operating system, Windows or otherwise Linux.
            var release=await AppUpdates.CheckAsync(config.ApiBaseUrl,OperatingSystem.IsWindows()?"agente-windows":"agente-linux",stopping.Token,AgentHttp.Handler(config));
            nextUpdateCheck=DateTimeOffset.UtcNow.AddHours(6);
            var current=typeof(AgentApp).Assembly.GetName().Version!;
            // availableRelease is set only when the published release is newer than the running
            // assembly version.
            availableRelease=release is not null&&AppUpdates.IsNewer(release,current)?release:null;
            updateMessage.Text=release is null?"Ainda não há uma versão publicada para este sistema.":availableRelease is null?"Seu agente está atualizado (versão "+current.ToString(3)+").":$"Versão instalada: {current.ToString(3)}\nNova versão: {release.Version}\n\n{release.Notes}";
            // Index 4 is the updates tab; its header gets a dot while a newer release is
            // available.
            if(tabs?.ItemsSource is TabItem[] tabItems)tabItems[4].Header=availableRelease is null?"Atualizações":"Atualizações ●";
        }
        catch(Exception) when(!stopping.IsCancellationRequested)
        {
            // After a failure the next automatic check is in 15 minutes, and any previously found
            // release is cleared.
            nextUpdateCheck=DateTimeOffset.UtcNow.AddMinutes(15);
            availableRelease=null;
            updateMessage.Text="Não foi possível verificar atualizações. Confira a conexão e o endereço da loja.";
        }
        catch(OperationCanceledException) when(stopping.IsCancellationRequested){}
        finally{checkingUpdates=false;updateCheck.IsEnabled=true;updateDownload.IsEnabled=availableRelease is not null;}
    }
}
