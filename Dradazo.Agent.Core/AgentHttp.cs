/*
 * Builds the HttpClientHandler for agent requests from the proxy mode: "none" disables proxying,
 * "system" keeps the default proxy, "manual" installs a checked explicit proxy, and any other
 * value throws.
 */
using System.Net;
using System.Net.Http;

namespace Dradazo.Agent.Core;

public static class AgentHttp
{
    public static HttpClientHandler Handler(AgentConfiguration configuration)
    {
        // Redirects are not followed, so a redirect response reaches the caller unchanged.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        if (configuration.ProxyMode == "none") handler.UseProxy = false;
        else if (configuration.ProxyMode == "manual")
        {
            // Credentials embedded in the URL are rejected, and a blank username means the proxy
            // is used without credentials.
            if (!Uri.TryCreate(configuration.ProxyUrl, UriKind.Absolute, out var proxy) || proxy.Scheme is not ("http" or "https") || proxy.UserInfo.Length > 0)
                throw new InvalidOperationException("Informe um proxy HTTP/HTTPS válido, com usuário e senha nos campos separados.");
            handler.Proxy = new WebProxy(proxy)
            {
                Credentials = string.IsNullOrWhiteSpace(configuration.ProxyUsername) ? null : new NetworkCredential(configuration.ProxyUsername, configuration.ProxyPassword)
            };
        }
        else if (configuration.ProxyMode != "system")
            throw new InvalidOperationException("Configuração de proxy inválida.");
        return handler;
    }
}
