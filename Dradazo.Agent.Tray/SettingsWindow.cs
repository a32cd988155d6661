/*
 * Settings form for the agent's tray: it lays out cloud, proxy, SNMP network and USB relay pairing
 * controls, fills them from the stored configuration in LoadAsync, and writes them back when the
 * save button is clicked. The save handler checks the busy callback, validates the entries,
 * refuses to change the API address or token while queued readings remain, parses one printer per
 * line, and builds an updated record from the loaded configuration with a `with` expression. After
 * saving it reloads the form and raises Saved. UpdateSections shows or hides whole sections from
 * the role and the relay checkbox.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Dradazo.Agent.Core;
using System.Security.Cryptography;

namespace Dradazo.Agent.Tray;

public sealed class SettingsWindow : UserControl
{
    readonly TextBox server = new() { Watermark = "https://chamado.exemplo.example/api" };
    readonly TextBox token = new() { PasswordChar = '●' };
    readonly TextBox addresses = new() { AcceptsReturn = true, Height = 120, Watermark = "192.168.1.10\n192.168.1.0/24\n192.168.2.10-192.168.2.50" };
    readonly TextBox community = new() { Text = "public", PasswordChar = '●' };
    readonly NumericUpDown interval = new() { Minimum = 1, Maximum = 1440, Value = 30 };
    readonly NumericUpDown syncInterval = new() { Minimum = 1, Maximum = 1440, Value = 30 };
    readonly CheckBox automaticSync = new() { Content = "Enviar leituras automaticamente" };
    readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Crimson };
    readonly ComboBox proxyMode = new() { ItemsSource = new[] { "Proxy do sistema", "Sem proxy", "Proxy manual" }, SelectedIndex = 0 };
    readonly TextBox proxyUrl = new() { Watermark = "http://proxy.empresa:8080" };
    readonly TextBox proxyUser = new();
    readonly TextBox proxyPassword = new() { PasswordChar = '●' };
    /// <summary>
    /// Last configuration read by LoadAsync, or a default record before the first load. Saving
    /// copies it with `with`, so properties this form does not edit, such as OfflineLicense, carry
    /// over unchanged. It also supplies the old address and token used to detect an identity
    /// change.
    /// </summary>
    AgentConfiguration configuration = new();
    readonly ComboBox role = new() { ItemsSource = new[] { "Servidor (rede e concentração USB)", "Cliente USB (envia ao servidor local)" }, SelectedIndex = 0 };
    readonly CheckBox relayEnabled = new() { Content = "Receber coletores USB da rede local" };
    readonly TextBox relayHost = new() { Watermark = "IP ou nome do Agent servidor" };
    readonly NumericUpDown relayPort = new() { Minimum = 1024, Maximum = 65535, Value = 9443 };
    readonly TextBox relayFingerprint = new() { Watermark = "Identificação SHA-256 do certificado do servidor" };
    readonly TextBox relayToken = new() { PasswordChar = '●', Watermark = "Chave de pareamento (mínimo 32 caracteres)" };
    readonly TextBox serverFingerprint = new() { IsReadOnly = true };
    /// <summary>
    /// UpdateSections toggles these panels by IsVisible. manualProxySection sits inside
    /// cloudSection, so it is hidden whenever cloudSection is.
    /// </summary>
    readonly StackPanel cloudSection = new() { Spacing = 10 }, manualProxySection = new() { Spacing = 10 }, networkSection = new() { Spacing = 10 }, clientSection = new() { Spacing = 10 }, pairingSection = new() { Spacing = 10 };
    readonly TextBlock roleTitle = new() { FontSize = 22 };

    /// <summary>
    /// Raised only at the end of a save that passed every check, was written and reloaded.
    /// </summary>
    public event System.Action? Saved;
    /// <summary>
    /// isBusy is checked on every save to block changes while a scan, collection, upload or poll is
    /// running.
    /// </summary>
    public SettingsWindow(Func<bool> isBusy)
    {
        foreach (var control in new Control[] { server, token, addresses, proxyUrl, proxyUser, proxyPassword, relayHost, relayFingerprint, relayToken, serverFingerprint }) { control.Width = 600; control.MaxWidth = 600; control.HorizontalAlignment = HorizontalAlignment.Left; }
        foreach (var control in new Control[] { interval, syncInterval, relayPort, community }) { control.Width = 180; control.HorizontalAlignment = HorizontalAlignment.Left; }
        var save = new Button { Content = "Salvar configurações", Background = SolidColorBrush.Parse("#05664D"), Foreground = Brushes.White, Padding = new Avalonia.Thickness(18, 12), CornerRadius = new Avalonia.CornerRadius(8) };
        // Checks run in order and each one throws. The catch at the end shows the message in
        // crimson, so any failure stops the save before AgentFiles.SaveAsync.
        save.Click += async (_, _) =>
        {
            try
            {
                if (isBusy()) throw new InvalidOperationException("Pare a varredura e aguarde a coleta ou o envio terminar antes de alterar a configuração.");
                // Client role or an offline license means no cloud enrollment, so the API address
                // and the token below become optional.
                bool noCloudEnrollment = !string.IsNullOrWhiteSpace(configuration.OfflineLicense) || role.SelectedIndex == 1;
                // Only a server with relay enabled needs the key. The raw length is checked
                // without trimming. A key from the generate button is 48 hex characters and
                // passes.
                if (role.SelectedIndex != 1 && relayEnabled.IsChecked == true && (relayToken.Text?.Length ?? 0) < 32) throw new InvalidOperationException("Informe uma chave de pareamento com pelo menos 32 caracteres.");
                bool httpsServer = Uri.TryCreate(server.Text?.Trim(), UriKind.Absolute, out var apiUri) && apiUri.Scheme == "https";
                if (!noCloudEnrollment && !httpsServer) throw new InvalidOperationException("Informe a URL HTTPS do servidor.");
                if (!noCloudEnrollment && string.IsNullOrWhiteSpace(token.Text)) throw new InvalidOperationException("Informe o token da instalação fornecido pela loja.");
                // When parsing failed, apiUri is null and this fixed URI is substituted so the
                // comparison and ApiBaseUrl below have a value.
                apiUri ??= new Uri("https://offline.invalid/api");
                // Troca de servidor ou de credencial com leituras ainda não enviadas arriscaria
                // enviar dados de uma loja para a outra.
                bool identityChanged = role.SelectedIndex != 1 && (configuration.EnrollmentToken != (token.Text ?? "").Trim() || configuration.ApiBaseUrl.TrimEnd('/') != apiUri.AbsoluteUri.TrimEnd('/'));
                if (identityChanged && (await new JsonReadingQueue(Path.Combine(AgentFiles.Root, "pending-readings.json")).PeekAsync(CancellationToken.None).ConfigureAwait(true)).Count > 0)
                    throw new InvalidOperationException("Envie as leituras pendentes antes de alterar o servidor ou a credencial. Isso evita enviar dados para outra loja.");
                var lines = role.SelectedIndex == 1 ? [] : (addresses.Text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToArray();
                var parsedPrinters = lines.Select(line =>
                {
                    var parts = line.Split('|', StringSplitOptions.TrimEntries);
                    // At most three pipe-separated fields: address, mono OID and color OID.
                    if (parts.Length > 3) throw new InvalidOperationException("Use IP ou rede | OID PB | OID colorido, um por linha.");
                    // Preserva os campos só da impressora (TCP/porta, índices, fabricante, modelo)
                    // para não descartar o que for usado por endereço.
                    var existing = configuration.NetworkPrinters.FirstOrDefault(p => p.Address == parts[0]) ?? new NetworkPrinterConfiguration { Address = parts[0], Community = community.Text ?? "public" };
                    string mono = parts.Length > 1 ? parts[1] : existing.MonoCounterOid;
                    string color = parts.Length > 2 ? parts[2] : existing.ColorCounterOid;
                    foreach (string oid in new[] { mono, color }) if (oid.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(oid, @"^[0-2](\.\d+)+$")) throw new InvalidOperationException("OID de contador inválido: " + oid);
                    // Builds a new record instead of changing the stored one, so a later failure
                    // leaves configuration untouched.
                    return new NetworkPrinterConfiguration { Address = existing.Address, Community = existing.Community, Port = existing.Port, TimeoutMilliseconds = existing.TimeoutMilliseconds, DeviceIndex = existing.DeviceIndex, MarkerIndex = existing.MarkerIndex, Manufacturer = existing.Manufacturer, Model = existing.Model, MonoCounterOid = mono, ColorCounterOid = color };
                }).ToList();
                // Runs before anything is written, so an exception here aborts the save. The count
                // of expanded targets is used only in the success message.
                var resolvedTargets = NetworkTargets.Expand(parsedPrinters);
                var updated = configuration with
                {
                    AutomaticSyncEnabled = automaticSync.IsChecked == true,
                    SyncIntervalMinutes = (int)(syncInterval.Value ?? 30),
                    ProxyMode = new[] { "system", "none", "manual" }[proxyMode.SelectedIndex],
                    ProxyUrl = proxyUrl.Text?.Trim() ?? "",
                    ProxyUsername = proxyUser.Text?.Trim() ?? "",
                    ProxyPassword = proxyPassword.Text ?? "",
                    ApiBaseUrl = apiUri.AbsoluteUri.TrimEnd('/'),
                    EnrollmentToken = (token.Text ?? "").Trim(),
                    CollectionIntervalMinutes = (int)(interval.Value ?? 30),
                    NetworkCollectionEnabled = role.SelectedIndex != 1,
                    UsbCollectionEnabled = role.SelectedIndex == 1,
                    NetworkPrinters = parsedPrinters,
                    Role = role.SelectedIndex == 1 ? "client" : "server",
                    RelayEnabled = relayEnabled.IsChecked == true,
                    RelayHost = relayHost.Text?.Trim() ?? "",
                    RelayPort = (int)(relayPort.Value ?? 9443),
                    RelayToken = relayToken.Text ?? "",
                    RelayCertificate = relayFingerprint.Text?.Trim() ?? ""
                };
                // The handler is built from the updated record and disposed at once. If building
                // it throws, the save stops before anything is written.
                using (var probeHandler = AgentHttp.Handler(updated)) { }
                await AgentFiles.SaveAsync(updated);
                // The reload refreshes the form with the stored, normalized values. It also makes
                // configuration the new baseline for the next identity check.
                await LoadAsync();
                // The error block doubles as the status line. Success is shown in green, and the
                // catch sets crimson again.
                error.Foreground = SolidColorBrush.Parse("#05664D");
                error.Text = role.SelectedIndex == 1
                    ? "Cliente USB configurado. Localize e selecione as impressoras na aba Impressoras."
                    : $"Servidor configurado. {resolvedTargets.Count} endereço(s) para consulta SNMP.";
                Saved?.Invoke();
            }
            catch (Exception exception) { error.Foreground = Brushes.Crimson; error.Text = exception.Message; }
        };
        cloudSection.Children.AddRange(new Control[] { new TextBlock { Text = "Conexão com a loja", FontSize = 22 }, new TextBlock { Text = "Endereço da API" }, server, new TextBlock { Text = "Token da instalação" }, token, new TextBlock { Text = "Proxy de acesso à internet" }, proxyMode, manualProxySection });
        manualProxySection.Children.AddRange(new Control[] { new TextBlock { Text = "Endereço do proxy manual" }, proxyUrl, new TextBlock { Text = "Usuário do proxy (opcional)" }, proxyUser, new TextBlock { Text = "Senha do proxy" }, proxyPassword });
        // SelectionChanged does not run for the initial index, so the next line sets the starting
        // visibility directly.
        proxyMode.SelectionChanged += (_, _) => manualProxySection.IsVisible = proxyMode.SelectedIndex == 2;
        manualProxySection.IsVisible = proxyMode.SelectedIndex == 2;
        // The relay checkbox sits in the network section, so it is hidden along with that section
        // for the client role.
        networkSection.Children.AddRange(new Control[] { new TextBlock { Text = "Rede / SNMP", FontSize = 22 }, addresses, new TextBlock { Text = "Um IP, rede IPv4/CIDR ou intervalo por linha. Ex.: 192.168.1.0/24 ou 192.168.1.10-192.168.1.50. Endereços repetidos são consultados uma vez. Limite: 1024 endereços.", TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = "Contadores por modelo (opcional): IP | OID de páginas PB | OID de páginas coloridas. Utilize os OIDs documentados pelo fabricante em unidades de páginas. Sem esses OIDs, o agente mantém o total e exibe PB/colorido como indisponíveis.", TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = "Comunidade SNMP para novas impressoras" }, community, relayEnabled });
        clientSection.Children.AddRange(new Control[] { new TextBlock { Text = "Conexão com o Agent servidor", FontSize = 22 }, new TextBlock { Text = "Endereço na rede local" }, relayHost, new TextBlock { Text = "Certificado do servidor" }, relayFingerprint });
        var generate = new Button { Content = "Gerar chave de pareamento" };
        // 24 random bytes become 48 hex characters, above the 32-character minimum checked on
        // save.
        generate.Click += (_, _) => relayToken.Text = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        // Child order matters: UpdateSections hides indexes 5 and 6, the generate button and the
        // certificate label, by position. Reordering these children would hide the wrong controls.
        pairingSection.Children.AddRange(new Control[] { new TextBlock { Text = "Pareamento USB pela rede local", FontSize = 18 }, new TextBlock { Text = "Porta TLS" }, relayPort, new TextBlock { Text = "Chave compartilhada" }, relayToken, generate, new TextBlock { Text = "Certificado deste servidor" }, serverFingerprint });
        role.SelectionChanged += (_, _) => UpdateSections();
        relayEnabled.IsCheckedChanged += (_, _) => UpdateSections();
        // The role ComboBox is not placed in this layout, so its index changes only through
        // LoadAsync. That in turn triggers UpdateSections.
        Content = new ScrollViewer { Content = new StackPanel { Margin = new Avalonia.Thickness(24), MaxWidth = 880, HorizontalAlignment = HorizontalAlignment.Left, Spacing = 20, Children = { roleTitle, new TextBlock { Text = "Função escolhida na instalação. Para alterar, execute o instalador novamente.", TextWrapping = TextWrapping.Wrap }, cloudSection, networkSection, clientSection, pairingSection, new TextBlock { Text = "Intervalo entre coletas (minutos)" }, interval, automaticSync, new TextBlock { Text = "Intervalo entre envios (minutos)" }, syncInterval, new TextBlock { Text = "Sem servidor disponível, as leituras ficam salvas. Relatórios PDF e CSV continuam disponíveis. O envio automático tenta novamente no próximo intervalo.", TextWrapping = TextWrapping.Wrap }, error, save } } };
    }

    /// <summary>
    /// Runs on role and relay checkbox changes and at the end of LoadAsync. It reads configuration
    /// for the offline license, so it depends on a load having happened.
    /// </summary>
    void UpdateSections()
    {
        bool client = role.SelectedIndex == 1;
        roleTitle.Text = client ? "Cliente USB" : "Servidor de coleta";
        // Com licença offline a loja não tem cadastro na nuvem: nada a configurar lá.
        cloudSection.IsVisible = !client && string.IsNullOrWhiteSpace(configuration.OfflineLicense);
        networkSection.IsVisible = !client;
        clientSection.IsVisible = client;
        // Pairing is shown to a client, to pick the key, and to a server only when relay is
        // enabled.
        pairingSection.IsVisible = client || relayEnabled.IsChecked == true;
        serverFingerprint.IsVisible = !client;
        // The constructor adds eight children, so after construction this guard holds and indexes
        // 5 and 6 exist.
        if (pairingSection.Children.Count > 5)
        {
            pairingSection.Children[5].IsVisible = !client;
            pairingSection.Children[6].IsVisible = !client;
        }
    }

    /// <summary>
    /// Assigns configuration before touching any control, so the UpdateSections calls fired by role
    /// or checkbox changes already see the new record. Failures show the message and keep the
    /// previous record.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            configuration = await AgentFiles.ReadAsync();
            // Any role other than "client", including an empty one, loads as server.
            role.SelectedIndex = configuration.Role == "client" ? 1 : 0;
            relayEnabled.IsChecked = configuration.RelayEnabled;
            relayHost.Text = configuration.RelayHost;
            relayPort.Value = configuration.RelayPort;
            relayToken.Text = configuration.RelayToken;
            relayFingerprint.Text = configuration.RelayCertificate;
            // The certificate is disposed when this method exits, after its fingerprint has been
            // read.
            using var certificate = AgentRelay.Certificate();
            serverFingerprint.Text = AgentRelay.Fingerprint(certificate);
            server.Text = configuration.ApiBaseUrl;
            token.Text = configuration.EnrollmentToken;
            // Unknown mode strings fall back to the system proxy.
            proxyMode.SelectedIndex = configuration.ProxyMode == "manual" ? 2 : configuration.ProxyMode == "none" ? 1 : 0;
            proxyUrl.Text = configuration.ProxyUrl;
            proxyUser.Text = configuration.ProxyUsername;
            proxyPassword.Text = configuration.ProxyPassword;
            // Writes the same format the save parser reads. An address with neither OID is written
            // bare. Otherwise it becomes "addr | mono | color", which splits back into the same
            // three fields.
            addresses.Text = string.Join(Environment.NewLine, configuration.NetworkPrinters.Select(p => string.IsNullOrWhiteSpace(p.MonoCounterOid) && string.IsNullOrWhiteSpace(p.ColorCounterOid) ? p.Address : p.Address + " | " + p.MonoCounterOid + " | " + p.ColorCounterOid));
            // Clamps to the 1–1440 range of the control, so a stored 0 shows as 1 and 2000 shows
            // as 1440.
            interval.Value = Math.Clamp(configuration.CollectionIntervalMinutes, 1, 1440);
            syncInterval.Value = Math.Clamp(configuration.SyncIntervalMinutes, 1, 1440);
            automaticSync.IsChecked = configuration.AutomaticSyncEnabled;
            UpdateSections();
        }
        catch (Exception exception) { error.Text = exception.Message; }
    }
}
