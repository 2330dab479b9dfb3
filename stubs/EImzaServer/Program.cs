// Stand-in for the e-signature server (a host that is not part of this project): it keeps signature
// requests in memory, serves their documents and the trusted CA hash list, and accepts a signature
// only when the CMS verifies and carries the request's document. A web portal creates the requests
// for real; here POST /api/sign-requests does. Usage:
//   dotnet run --project stubs/EImzaServer -- --urls http://127.0.0.1:5080 --api-key KEY --ca-certs ca.cer[,ca2.cer]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Cms;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var apiKey = app.Configuration["api-key"] ?? throw new ArgumentException("--api-key is required");
var caHashes = (app.Configuration["ca-certs"] ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .Select(path => Convert.ToHexStringLower(SHA256.HashData(X509CertificateLoader.LoadCertificateFromFile(path).RawData)))
    .ToList();
var requests = new ConcurrentDictionary<string, Request>();

app.Use(async (context, next) =>
{
    if (context.Request.Headers["X-Api-Key"] != apiKey)
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
    else
        await next();
});

app.MapGet("/api/sign-requests", () => requests.Values
    .Where(r => r.Signature == null)
    .OrderBy(r => r.CreatedAt)
    .Select(r => new { r.RequestId, r.Description, r.CreatedAt }));

app.MapPost("/api/sign-requests", (NewRequest body) =>
{
    var request = new Request(Guid.NewGuid().ToString(), body.Description, DateTime.UtcNow,
        Convert.FromBase64String(body.DocumentBase64));
    requests[request.RequestId] = request;
    return Results.Created($"/api/sign-requests/{request.RequestId}", new { request.RequestId });
});

app.MapGet("/api/sign-requests/{id}/document", (string id) =>
    requests.TryGetValue(id, out var r) ? Results.Bytes(r.Document) : Results.NotFound());

app.MapGet("/api/sign-requests/{id}/signature", (string id) =>
    requests.TryGetValue(id, out var r) && r.Signature != null
        ? Results.Bytes(r.Signature, "application/pkcs7-signature") : Results.NotFound());

app.MapPost("/api/sign-requests/{id}/signature", async (string id, HttpRequest http) =>
{
    if (!requests.TryGetValue(id, out var r)) return Results.NotFound();
    using var body = new MemoryStream();
    await http.Body.CopyToAsync(body);
    if (!Verifies(body.ToArray(), r.Document)) return Results.BadRequest();
    r.Signature = body.ToArray();
    return Results.Ok();
});

app.MapGet("/api/trusted-ca-hashes", () => new { hashes = caHashes });

app.Run();

// Every signer must verify against its own certificate in the CMS, and the content must be the document.
static bool Verifies(byte[] cms, byte[] document)
{
    try
    {
        var signed = new CmsSignedData(cms);
        if (signed.SignedContent is not CmsProcessableByteArray content || !content.GetByteArray().AsSpan().SequenceEqual(document))
            return false;
        var signers = signed.GetSignerInfos().GetSigners();
        var certs = signed.GetCertificates();
        return signers.Count > 0 && signers.All(s =>
            certs.EnumerateMatches(s.SignerID).FirstOrDefault() is { } cert && s.Verify(cert));
    }
    catch (Exception)
    {
        return false;
    }
}

record NewRequest(string Description, string DocumentBase64);

class Request(string requestId, string description, DateTime createdAt, byte[] document)
{
    public string RequestId { get; } = requestId;
    public string Description { get; } = description;
    public DateTime CreatedAt { get; } = createdAt;
    public byte[] Document { get; } = document;
    public byte[]? Signature { get; set; }
}
