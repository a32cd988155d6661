/*
 * Checks offline licenses: a JSON envelope holds a base64 payload and an RSA SHA-256 PKCS#1
 * signature, verified against an embedded public key, and then the claims are checked for version
 * 1, mode "offline" and this device. Validate returns a display label, and Scope repeats the
 * checks without the expiry test and builds a scope key.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dradazo.Agent.Core;

public static class OfflineLicense
{
    public static string Validate(string license, string deviceId, bool allowExpired = false)
    {
        using var document = JsonDocument.Parse(license);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        var signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var key = typeof(OfflineLicense).Assembly.GetManifestResourceStream("Dradazo.Agent.Core.agent-signing-public.pem") ?? throw new InvalidOperationException("Chave de licença ausente.");
        using var reader = new StreamReader(key);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(reader.ReadToEnd());
        // The signature covers the raw payload bytes and is checked before those bytes are parsed
        // as claims.
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new InvalidOperationException("Assinatura da licença inválida.");
        using var claims = JsonDocument.Parse(payload);
        var root = claims.RootElement;
        if (root.GetProperty("version").GetInt32() != 1 || root.GetProperty("mode").GetString() != "offline" || root.GetProperty("device_id").GetString() != deviceId)
            throw new InvalidOperationException("Licença pertence a outra instalação.");
        if (!allowExpired && root.GetProperty("expires_at").GetDateTimeOffset() <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Licença offline expirada.");
        // For example, organization "Org" and location "Site" give "Org · Site".
        return root.GetProperty("organization").GetString() + " · " + root.GetProperty("customer_location").GetString();
    }

    public static string Scope(string license, string deviceId)
    {
        // Expired licenses pass this check, so a scope is still available after expiry, while
        // every other failure throws.
        Validate(license, deviceId, true);
        using var document = JsonDocument.Parse(license);
        var payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        using var claims = JsonDocument.Parse(payload);
        var root = claims.RootElement;
        // The two ids are written through JsonElement.ToString, so numbers and strings both appear
        // as bare text, for example 12:34:Site.
        return root.GetProperty("organization_id") + ":" +
               root.GetProperty("customer_id") + ":" +
               root.GetProperty("customer_location").GetString();
    }
}
