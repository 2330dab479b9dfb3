/*
 * Runs the server project as a child process that all tests in the 'server' collection share. The
 * constructor writes the test CA to a temp file and passes it to the server. It starts the server
 * on port 0, reads its output up to the 'Now listening on: ' line and takes the URL from it. Http
 * and CreateRequestAsync use the same API key the process is started with.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EImzaClient.Tests;

/// <summary>
/// Starts stubs/EImzaServer on a free 127.0.0.1 port with a test CA whose hash it serves.
/// </summary>
public sealed class StandInServer : IDisposable
{
    public const string ApiKey = "test-api-key";
    public string BaseUrl { get; }
    public X509Certificate2 Ca { get; } = CreateCertificate("CN=Test Kök CA, O=Test Kurum, C=TR", null, DateTimeOffset.Now.AddYears(1));
    /// <summary>
    /// Sends the key by default, so fixture calls and tests using this client need not add it.
    /// </summary>
    public HttpClient Http { get; } = new() { DefaultRequestHeaders = { { "X-Api-Key", ApiKey } } };
    private readonly Process _process;

    public StandInServer()
    {
        var caFile = Path.GetTempFileName();
        File.WriteAllBytes(caFile, Ca.RawData);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        // Port 0 lets the system pick a free port, and the real one is read back from the server's
        // log.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "EImzaServer.dll"),
                     "--urls", "http://127.0.0.1:0", "--api-key", ApiKey, "--ca-certs", caFile })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        string? line;
        // Blocks until the server reports the address it is listening on.
        while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        BaseUrl = line![(line.IndexOf("http", StringComparison.Ordinal))..];
        // Keeps draining the child's output so that it never blocks on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    /// <summary>
    /// Creates a request as the web portal would, and returns its id.
    /// </summary>
    public async Task<string> CreateRequestAsync(string description, byte[] document)
    {
        using var response = await Http.PostAsJsonAsync(BaseUrl + "/api/sign-requests",
            new { description, documentBase64 = Convert.ToBase64String(document) });
        response.EnsureSuccessStatusCode();
        // The server answers with a JSON body holding the new RequestId.
        return (await response.Content.ReadFromJsonAsync<Created>())!.RequestId;
    }

    private record Created(string RequestId);

    /// <summary>
    /// An RSA certificate with its private key, self-signed as a CA when issuer is null.
    /// </summary>
    public static X509Certificate2 CreateCertificate(string subject, X509Certificate2? issuer, DateTimeOffset notAfter)
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Basic constraints mark a self-signed certificate as a CA and an issued one as not,
        // critical in both cases.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer == null, false, 0, true));
        // A self-signed CA is valid for the two years up to notAfter. An issued certificate starts
        // at its issuer's NotBefore, and a notAfter in the past yields an already expired one.
        // Create returns only the public certificate, so CopyWithPrivateKey attaches the key, and
        // the serial is 9 random bytes.
        return issuer == null
            ? request.CreateSelfSigned(notAfter.AddYears(-2), notAfter)
            : request.Create(issuer, issuer.NotBefore, notAfter, RandomNumberGenerator.GetBytes(9)).CopyWithPrivateKey(key);
    }

    public void Dispose()
    {
        // Kills the server process so it does not outlive the test run.
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<StandInServer> { }
