using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EImzaClient.Models;

namespace EImzaClient.Services;

public class CertificateService
{
    private readonly HttpClient _httpClient;

    public CertificateService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    // ——— Akıllı kart sertifikası keşfi ———

    /// <summary>
    /// Windows sertifika deposunda (CurrentUser) akıllı kart tabanlı
    /// geçerli sertifikaları bulur ve döner.
    /// </summary>
    public List<X509Certificate2> GetSmartCardCertificates()
    {
        var result = new List<X509Certificate2>();

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // OpenExistingOnly makes Open throw if the store does not exist, instead of creating it.
        store.Open(OpenFlags.OpenExistingOnly);

        foreach (var cert in store.Certificates)
        {
            // A certificate without an accessible private key cannot sign, so it is skipped.
            if (!cert.HasPrivateKey) continue;
            // Only expiry is checked here. A certificate whose NotBefore is still in the future is
            // kept.
            if (cert.NotAfter <= DateTime.Now) continue;

            // Yalnızca akıllı kart sertifikaları
            if (!IsSmartCardCert(cert)) continue;

            result.Add(cert);
        }

        return result;
    }

    /// <summary>
    /// Sertifikanın bir akıllı kart içinde depolanıp depolanmadığını
    /// kriptografik servis sağlayıcı (CSP) bilgisine bakarak anlar.
    /// </summary>
    private static bool IsSmartCardCert(X509Certificate2 cert)
    {
        try
        {
            using var rsa = cert.GetRSAPrivateKey();

            // An RSA key, CNG or legacy CAPI, counts as a smart card key unless its provider is one
            // of the listed software providers.
            var providerName = rsa switch
            {
                RSACng rsaCng => rsaCng.Key.Provider.Provider,
                RSACryptoServiceProvider rsaCsp => rsaCsp.CspKeyContainerInfo.ProviderName,
                _ => null
            };
            if (providerName != null)
            {
                // Yazılımsal olmayan, akıllı kart CSP'leri
                return !new[]
                {
                    "Microsoft Software Key Storage Provider",
                    "Microsoft Strong Cryptographic Provider",
                    "Microsoft Base Cryptographic Provider",
                    "Microsoft Enhanced Cryptographic Provider v1.0",
                    "Microsoft Enhanced RSA and AES Cryptographic Provider",
                    "Microsoft RSA SChannel Cryptographic Provider"
                }.Any(s => providerName.Equals(s, StringComparison.OrdinalIgnoreCase));
            }

            using var ecdsa = cert.GetECDsaPrivateKey();
            if (ecdsa is ECDsaCng ecdsaCng)
                return !ecdsaCng.Key.Provider.Provider.Equals(
                    "Microsoft Software Key Storage Provider",
                    StringComparison.OrdinalIgnoreCase);

            return true; // CNG değilse muhtemelen akıllı karttır
        }
        catch
        {
            // Any exception while opening the key drops the certificate from the list.
            return false;
        }
    }

    // ——— Sunucu doğrulaması ———

    /// <summary>
    /// Sunucudan güvenilir CA hash listesini çeker.
    /// </summary>
    public async Task<TrustedCaHashList> FetchTrustedCaHashesAsync(string url)
    {
        try
        {
            var json = await _httpClient.GetStringAsync(url);
            var result = System.Text.Json.JsonSerializer.Deserialize<TrustedCaHashList>(
                json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A JSON body of null deserializes to null. The catch below rethrows it with the URL.
            return result ?? throw new Exception("CA hash listesi boş döndü.");
        }
        catch (Exception ex)
        {
            // Every failure is rethrown with the URL, and the original is kept as the inner
            // exception.
            throw new Exception($"CA hash listesi alınamadı ({url}): {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Sertifikanın zincirinde, sunucudan alınan güvenilir CA hash'lerinden biri var mı?
    /// </summary>
    public bool IsCertificateTrusted(X509Certificate2 cert, TrustedCaHashList trustedHashes)
    {
        // Zincir inşa et
        using var chain = new X509Chain();
        // Revocation is not checked, and the machine need not trust the root: the server's list
        // decides. Otherwise the chain must be valid before a fingerprint match counts as trust.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown
            | X509VerificationFlags.AllowUnknownCertificateAuthority;
        if (!chain.Build(cert)) return false;

        // Zincirdeki her elemanın SHA256'sını kontrol et
        foreach (var element in chain.ChainElements)
        {
            var chainCert = element.Certificate;
            // Sertifikanın kendisini atla
            if (chainCert.Subject == cert.Subject) continue;

            var hash = GetCertSha256Hash(chainCert);

            // Case is ignored, so upper-case hex in the server list still matches.
            if (trustedHashes.Hashes.Contains(hash, StringComparer.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Sertifikanın SHA256 hash'ini küçük harf hex stringi olarak döner.
    /// </summary>
    public static string GetCertSha256Hash(X509Certificate2 cert)
    {
        // The hash covers the DER bytes. Its 32 bytes give 64 lowercase hex characters.
        var hash = System.Security.Cryptography.SHA256.HashData(cert.RawData);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    // ——— Sertifika seçimi ———

    /// <summary>
    /// Bulunan akıllı kart sertifikalarını listeler ve kullanıcıya seçtirir.
    /// Otomatik seçimde (tek cert varsa) doğrudan onu döner.
    /// </summary>
    public static X509Certificate2? SelectCertificate(List<X509Certificate2> certs)
    {
        if (certs.Count == 0)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("[HATA] Sistemde akıllı kart sertifikası bulunamadı.");
            Console.ResetColor();
            return null;
        }

        Console.WriteLine("\n=== Bulunan Akıllı Kart Sertifikaları ===");
        for (int i = 0; i < certs.Count; i++)
        {
            var cert = certs[i];
            Console.WriteLine($"  [{i + 1}] {cert.GetNameInfo(X509NameType.SimpleName, false)}");
            Console.WriteLine($"       Seri  : {cert.SerialNumber}");
            Console.WriteLine($"       CA    : {cert.GetNameInfo(X509NameType.SimpleName, true)}");
            Console.WriteLine($"       Geçerli: {cert.NotBefore:dd.MM.yyyy} - {cert.NotAfter:dd.MM.yyyy}");
        }

        if (certs.Count == 1)
        {
            Console.WriteLine("\n  Tek sertifika bulundu, otomatik seçildi: [1]");
            return certs[0];
        }

        Console.Write("\nKullanmak istediğiniz sertifikayı seçin (numara): ");
        // The choice is 1-based, so entering 2 returns certs[1]. Non-numeric or out-of-range input
        // returns null.
        if (int.TryParse(Console.ReadLine(), out var choice) && choice >= 1 && choice <= certs.Count)
            return certs[choice - 1];

        Console.WriteLine("[HATA] Geçersiz seçim.");
        return null;
    }
}
