namespace EImzaClient.Models;

/// <summary>
/// Sunucunun güvendiği CA sertifikalarının SHA256 hash'leri (hex).
/// </summary>
public class TrustedCaHashList
{
    public List<string> Hashes { get; set; } = new();
}
