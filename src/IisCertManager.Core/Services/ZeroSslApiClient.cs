/*
 * Fetches ACME External Account Binding credentials from ZeroSSL's API for an account API key and
 * returns the key id and HMAC key. Any failure throws InvalidOperationException carrying the best
 * reason available.
 */
using System.Text.Json;

namespace IisCertManager.Core.Services;

public sealed class ZeroSslApiClient(HttpClient? httpClient = null)
{
    private const string EabCredentialsUrl = "https://api.zerossl.com/acme/eab-credentials";
    /// <summary>
    /// The snake-case policy maps the JSON names eab_kid and eab_hmac_key to EabKid and EabHmacKey.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _httpClient = httpClient ?? new HttpClient();

    public async Task<ZeroSslEabCredentials> GetEabCredentialsAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Set the ZeroSSL API key in Settings before requesting a ZeroSSL certificate.");
        }

        using HttpResponseMessage response = await _httpClient.PostAsync(
            $"{EabCredentialsUrl}?access_key={Uri.EscapeDataString(apiKey.Trim())}",
            null,
            cancellationToken);
        string body = await response.Content.ReadAsStringAsync(cancellationToken);
        EabResponse? result = null;
        // A body that is not JSON, such as an HTML error page, leaves result null, and the raw
        // body is reported instead.
        try
        {
            result = JsonSerializer.Deserialize<EabResponse>(body, JsonOptions);
        }
        catch (JsonException)
        {
        }

        // Success needs all of these: a 2xx status, success true, and both values present.
        if (!response.IsSuccessStatusCode || result is not { Success: true, EabKid: { } keyId, EabHmacKey: { } hmacKey })
        {
            // The reason is chosen in order: error info, then error type, then status code and
            // body, such as "HTTP 500: ...".
            string reason = result?.Error?.Info ?? result?.Error?.Type ?? $"HTTP {(int)response.StatusCode}: {body}";
            throw new InvalidOperationException("ZeroSSL did not issue EAB credentials: " + reason);
        }

        return new ZeroSslEabCredentials(keyId, hmacKey);
    }

    private sealed record EabResponse(bool Success, string? EabKid, string? EabHmacKey, EabError? Error);

    private sealed record EabError(string? Type, string? Info);
}

public sealed record ZeroSslEabCredentials(string KeyId, string HmacKey);
