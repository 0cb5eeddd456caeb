// Working stand-in for the Certes ACME client, which is not served here: a small ACME v2 client (RFC 8555)
// written from what IisCertManager.Core calls. Requests are JWS signed RS256 with the account key.
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Certes.Acme;
using Certes.Acme.Resource;

namespace Certes;

/// <summary>
/// Fetches the directory once and caches it, then sends every request through Post. Post takes the
/// nonce from the last response, or from newNonce when none is held, signs the request and retries
/// once if the server answers badNonce. Requests carry the key's JWK until NewAccount stores the
/// account URL, and that URL as kid afterwards, so NewAccount has to run before calls that need an
/// account. NewOrder passes the order's Location to OrderContext.
/// </summary>
public sealed class AcmeContext(Uri directoryUri, IKey accountKey)
{
    private static readonly HttpClient Http = new();
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly Key _key = (Key)accountKey;
    private Dictionary<string, JsonElement>? _directory;
    private string? _nonce;
    private string? _accountUrl;

    internal string Thumbprint => Base64Url.EncodeToString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(_key.Jwk)));

    public async Task NewAccount(IList<string> contact, bool termsOfServiceAgreed = false, string? eabKeyId = null, string? eabKey = null)
    {
        string url = await DirectoryUrl("newAccount");
        object? binding = null;
        if (!string.IsNullOrEmpty(eabKeyId) && !string.IsNullOrEmpty(eabKey))
        {
            string header = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", kid = eabKeyId, url }));
            string jwk = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(_key.Jwk));
            byte[] signature = HMACSHA256.HashData(Base64Url.DecodeFromChars(eabKey), Encoding.ASCII.GetBytes(header + "." + jwk));
            binding = new { @protected = header, payload = jwk, signature = Base64Url.EncodeToString(signature) };
        }

        (_, _accountUrl) = await Post(url, new { contact, termsOfServiceAgreed, externalAccountBinding = binding });
    }

    public async Task<IOrderContext> NewOrder(IList<string> identifiers)
    {
        (_, string? location) = await Post(await DirectoryUrl("newOrder"), new { identifiers = identifiers.Select(value => new { type = "dns", value }) });
        return new OrderContext(this, location!);
    }

    internal async Task<T> Post<T>(string url, object? payload) => JsonSerializer.Deserialize<T>((await Post(url, payload)).Body, Json)!;

    // A null payload makes a POST-as-GET.
    internal async Task<(string Body, string? Location)> Post(string url, object? payload, string accept = "application/json")
    {
        for (int attempt = 0; ; attempt++)
        {
            _nonce ??= await NewNonce();
            Dictionary<string, object> header = new() { ["alg"] = "RS256", ["nonce"] = _nonce, ["url"] = url };
            header[_accountUrl is null ? "jwk" : "kid"] = _accountUrl ?? (object)_key.Jwk;
            string protectedHeader = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(header));
            string body = payload is null ? string.Empty : Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, Json));
            byte[] signature = _key.Rsa.SignData(Encoding.ASCII.GetBytes(protectedHeader + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            using StringContent content = new(JsonSerializer.Serialize(new { @protected = protectedHeader, payload = body, signature = Base64Url.EncodeToString(signature) }));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/jose+json");
            using HttpRequestMessage request = new(HttpMethod.Post, url) { Content = content };
            request.Headers.Accept.ParseAdd(accept);
            using HttpResponseMessage response = await Http.SendAsync(request);
            _nonce = response.Headers.TryGetValues("Replay-Nonce", out IEnumerable<string>? nonces) ? nonces.First() : null;
            string text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return (text, response.Headers.Location?.ToString());
            }

            AcmeError error = response.Content.Headers.ContentType?.MediaType == "application/problem+json"
                ? JsonSerializer.Deserialize<AcmeError>(text, Json)!
                : new AcmeError { Type = $"HTTP {(int)response.StatusCode}", Detail = text };
            if (attempt > 0 || error.Type != "urn:ietf:params:acme:error:badNonce")
            {
                throw new AcmeRequestException(error);
            }
        }
    }

    private async Task<string> NewNonce()
    {
        using HttpRequestMessage request = new(HttpMethod.Head, await DirectoryUrl("newNonce"));
        using HttpResponseMessage response = await Http.SendAsync(request);
        return response.Headers.GetValues("Replay-Nonce").First();
    }

    private async Task<string> DirectoryUrl(string name)
    {
        _directory ??= await Http.GetFromJsonAsync<Dictionary<string, JsonElement>>(directoryUri);
        return _directory![name].GetString()!;
    }
}

public enum KeyAlgorithm
{
    RS256
}

public interface IKey
{
    string ToPem();
}

public static class KeyFactory
{
    /// <summary>
    /// The algorithm argument is ignored and every key is RSA of keySize bits, whereas in Certes
    /// the algorithm picks the key type, so an EC algorithm there gives an EC key.
    /// </summary>
    public static IKey NewKey(KeyAlgorithm algorithm, int keySize = 2048) => new Key(RSA.Create(keySize));

    public static IKey FromPem(string pem)
    {
        RSA rsa = RSA.Create();
        rsa.ImportFromPem(pem);
        return new Key(rsa);
    }
}

internal sealed class Key(RSA rsa) : IKey
{
    public RSA Rsa => rsa;

    // Members in the order that RFC 7638 asks for the thumbprint.
    public Dictionary<string, string> Jwk
    {
        get
        {
            RSAParameters parameters = rsa.ExportParameters(false);
            return new() { ["e"] = Base64Url.EncodeToString(parameters.Exponent), ["kty"] = "RSA", ["n"] = Base64Url.EncodeToString(parameters.Modulus) };
        }
    }

    public string ToPem() => rsa.ExportPkcs8PrivateKeyPem();
}

public sealed class CsrInfo
{
    public string? CommonName { get; set; }
}

public sealed class CertificateChain
{
    internal CertificateChain(string pem)
    {
        X509Certificate2Collection certificates = [];
        certificates.ImportFromPem(pem);
        Certificate = new CertificateContent(certificates[0].RawData);
        Issuers = certificates.Skip(1).Select(certificate => new CertificateContent(certificate.RawData)).ToList();
    }

    public CertificateContent Certificate { get; }
    public IList<CertificateContent> Issuers { get; }
}

public sealed class CertificateContent(byte[] der)
{
    public byte[] ToDer() => der;
}
