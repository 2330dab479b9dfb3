/*
 * Wraps the server calls a signing client needs: list pending requests, download a request's
 * document, and post a CMS signature back. Every call goes through SendAsync. SendAsync builds the
 * absolute URL from the trimmed base and attaches the key header to that one request. It turns any
 * non-success status into an exception before a body is read.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using EImzaClient.Models;

namespace EImzaClient.Services;

/// <summary>
/// E-imza sunucusunun istek listesi, belge ve imza yükleme çağrıları. Her çağrı X-Api-Key gönderir;
/// başarısız bir yanıt durum koduyla HttpRequestException fırlatır.
/// </summary>
public class EImzaApiClient
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public EImzaApiClient(HttpClient httpClient, string baseUrl, string apiKey)
    {
        _httpClient = httpClient;
        _baseUrl = baseUrl.TrimEnd('/');
        _apiKey = apiKey;
    }

    public async Task<List<SignRequest>> GetPendingRequestsAsync()
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/sign-requests");
        // A JSON null body yields an empty list rather than null.
        return await response.Content.ReadFromJsonAsync<List<SignRequest>>() ?? new();
    }

    public async Task<byte[]> GetDocumentAsync(string requestId)
    {
        // The id is percent-escaped so that a slash or space stays inside one path segment.
        using var response = await SendAsync(HttpMethod.Get, $"/api/sign-requests/{Uri.EscapeDataString(requestId)}/document");
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task UploadSignatureAsync(string requestId, byte[] cmsSignature)
    {
        var content = new ByteArrayContent(cmsSignature);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/pkcs7-signature");
        // The response is disposed unread, because SendAsync has already thrown on any error
        // status.
        using var response = await SendAsync(HttpMethod.Post, $"/api/sign-requests/{Uri.EscapeDataString(requestId)}/signature", content);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path) { Content = content };
        // The key goes on each request message, not on the HttpClient, so clients with different
        // keys can share one HttpClient.
        request.Headers.Add("X-Api-Key", _apiKey);
        var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }
}
