// Part of the Certes stand-in (see AcmeContext.cs): orders, authorizations and HTTP-01 challenges.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Certes.Acme.Resource;

namespace Certes.Acme;

public static class WellKnownServers
{
    public static Uri LetsEncryptV2 { get; } = new("https://acme-v02.api.letsencrypt.org/directory");
}

public sealed class AcmeRequestException(AcmeError error) : Exception($"{error.Type}: {error.Detail}")
{
    public AcmeError Error => error;
}

public interface IOrderContext
{
    Task<IEnumerable<IAuthorizationContext>> Authorizations();
    Task<CertificateChain> Generate(CsrInfo csr, IKey key);
}

public interface IAuthorizationContext
{
    Task<Authorization> Resource();
    Task<IChallengeContext?> Http();
}

public interface IChallengeContext
{
    string Token { get; }
    string KeyAuthz { get; }
    Task<Challenge> Validate();
    Task<Challenge> Resource();
}

internal sealed record Order(string Status, List<Identifier> Identifiers, List<string> Authorizations, string Finalize, string? Certificate, AcmeError? Error);

internal sealed class OrderContext(AcmeContext context, string location) : IOrderContext
{
    public async Task<IEnumerable<IAuthorizationContext>> Authorizations()
    {
        Order order = await context.Post<Order>(location, null);
        return order.Authorizations.Select(url => new AuthorizationContext(context, url)).ToList();
    }

    public async Task<CertificateChain> Generate(CsrInfo csr, IKey key)
    {
        Order order = await context.Post<Order>(location, null);
        // Only an RSA key made by this stub works here, since IKey is cast to Key. Certes also
        // accepts elliptic-curve account and certificate keys.
        CertificateRequest request = new($"CN={csr.CommonName}", ((Key)key).Rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new();
        order.Identifiers.ForEach(identifier => names.AddDnsName(identifier.Value));
        request.CertificateExtensions.Add(names.Build());
        order = await context.Post<Order>(order.Finalize, new { csr = Base64Url.EncodeToString(request.CreateSigningRequest()) });

        for (int attempt = 0; order.Status is "processing" && attempt < 60; attempt++)
        {
            await Task.Delay(TimeSpan.FromSeconds(1));
            order = await context.Post<Order>(location, null);
        }

        if (order.Status != "valid")
        {
            throw new AcmeRequestException(order.Error ?? new AcmeError { Type = "order", Detail = $"Order {location} is {order.Status}." });
        }

        return new CertificateChain((await context.Post(order.Certificate!, null, "application/pem-certificate-chain")).Body);
    }
}

internal sealed class AuthorizationContext(AcmeContext context, string location) : IAuthorizationContext
{
    public Task<Authorization> Resource() => context.Post<Authorization>(location, null);

    public async Task<IChallengeContext?> Http()
    {
        Challenge? challenge = (await Resource()).Challenges.FirstOrDefault(challenge => challenge.Type == "http-01");
        return challenge is null ? null : new ChallengeContext(context, challenge.Url, challenge.Token);
    }
}

internal sealed class ChallengeContext(AcmeContext context, string location, string token) : IChallengeContext
{
    public string Token => token;
    public string KeyAuthz => token + "." + context.Thumbprint;

    public Task<Challenge> Validate() => context.Post<Challenge>(location, new { });

    public Task<Challenge> Resource() => context.Post<Challenge>(location, null);
}
