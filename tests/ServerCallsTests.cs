/*
 * Runs EImzaApiClient against the server process shared by the 'server' collection. The tests
 * cover listing and downloading, and a verified upload that removes the request from the pending
 * list. They also check the HTTP status carried by the exception when the server refuses a
 * signature or the key. Requests made by other tests live on the same server, so each test looks
 * up its own ids instead of counting the list.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using EImzaClient.Models;
using EImzaClient.Services;

namespace EImzaClient.Tests;

[Collection("server")]
public class ServerCallsTests(StandInServer server)
{
    private readonly EImzaApiClient _api = new(server.Http, server.BaseUrl, StandInServer.ApiKey);

    [Fact]
    public async Task PendingListAndDocumentComeFromTheServer()
    {
        var first = await server.CreateRequestAsync("Sözleşme", "%PDF-1.4 sözleşme"u8.ToArray());
        var second = await server.CreateRequestAsync("Fatura", "fatura"u8.ToArray());

        var pending = await _api.GetPendingRequestsAsync();

        Assert.Equal("Sözleşme", Assert.Single(pending, r => r.RequestId == first).Description);
        // CreatedAt is only checked to be set, since the server stamps it from its own clock.
        Assert.NotEqual(default, Assert.Single(pending, r => r.RequestId == second).CreatedAt);
        Assert.Equal("fatura"u8.ToArray(), await _api.GetDocumentAsync(second));
    }

    [Fact]
    public async Task SignedUploadIsAcceptedAndLeavesTheList()
    {
        var document = "imzalanacak belge"u8.ToArray();
        var id = await server.CreateRequestAsync("Dilekçe", document);
        using var signer = StandInServer.CreateCertificate("CN=Ayşe Yılmaz, O=Test, C=TR", server.Ca, DateTimeOffset.Now.AddMonths(6));

        await _api.UploadSignatureAsync(id, new CadesSigningService().Sign(document, signer));

        // The server lists only requests with no stored signature, so an accepted upload drops the
        // request from the list.
        Assert.DoesNotContain(await _api.GetPendingRequestsAsync(), r => r.RequestId == id);
    }

    [Fact]
    public async Task RefusedUploadAndWrongKeyThrowWithTheirStatus()
    {
        var id = await server.CreateRequestAsync("Dilekçe", "asıl belge"u8.ToArray());
        using var signer = StandInServer.CreateCertificate("CN=Ayşe Yılmaz", server.Ca, DateTimeOffset.Now.AddMonths(6));
        // Signs another document, so the CMS itself is valid but its content differs from the
        // request's document.
        var otherContent = new CadesSigningService().Sign("başka belge"u8.ToArray(), signer);

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => _api.UploadSignatureAsync(id, otherContent));
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        // A refused upload leaves the request pending.
        Assert.Contains(await _api.GetPendingRequestsAsync(), r => r.RequestId == id);

        // server.Http already sends the right key by default, so the 401 here depends on the key
        // EImzaApiClient sets on each request.
        var wrongKey = new EImzaApiClient(server.Http, server.BaseUrl, "wrong-key");
        var unauthorized = await Assert.ThrowsAsync<HttpRequestException>(wrongKey.GetPendingRequestsAsync);
        Assert.Equal(HttpStatusCode.Unauthorized, unauthorized.StatusCode);
    }
}
