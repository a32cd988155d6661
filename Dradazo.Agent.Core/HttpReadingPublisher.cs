using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Dradazo.Agent.Core;

/// <summary>
/// Posts a batch of readings to the store's API with the same headers as the identity and
/// poll requests.
/// </summary>
public sealed class HttpReadingPublisher
{
    private readonly HttpClient http;
    private readonly AgentConfiguration configuration;

    public HttpReadingPublisher(HttpClient http, AgentConfiguration configuration)
    {
        this.http = http;
        this.configuration = configuration;
    }

    /// <summary>
    /// Throws unless the store answers with success and accepts the whole batch.
    /// </summary>
    public async Task PublishAsync(IReadOnlyCollection<MeterReading> readings, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, configuration.ApiBaseUrl.TrimEnd('/') + "/agent/readings") { Content = JsonContent.Create(new { device_uid = configuration.InstallationId, readings }) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", configuration.EnrollmentToken);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Add("X-DRADAZO-Agent-Device", configuration.InstallationId);
        using var response = await http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        if (document.RootElement.GetProperty("accepted").GetInt32() != readings.Count) throw new InvalidOperationException("A loja não confirmou todas as leituras do lote.");
    }
}
