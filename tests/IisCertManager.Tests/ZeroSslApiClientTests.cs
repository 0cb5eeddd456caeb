/*
 * Checks that ZeroSslApiClient throws for a blank API key, and that it turns a ZeroSSL error reply
 * into an exception whose message ends with the reply's info text.
 */
using System.Net;
using IisCertManager.Core.Services;

namespace IisCertManager.Tests;

public class ZeroSslApiClientTests
{
    [Fact]
    public async Task RefusedCredentialsThrowWithZeroSslMessage()
    {
        // Every request gets this JSON with HTTP 200, so the failure must come from the success
        // flag in the body, not from the status code.
        ZeroSslApiClient client = new(new HttpClient(new Reply("""{"success":false,"error":{"code":101,"type":"invalid_access_key","info":"Invalid access key."}}""")));

        await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetEabCredentialsAsync(" "));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetEabCredentialsAsync("key"));
        Assert.EndsWith("Invalid access key.", refused.Message);
    }

    /// <summary>
    /// Answers every request with the same fixed body, with no network access.
    /// </summary>
    private sealed class Reply(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }
}
