/*
 * Wraps a fixed byte array as a BouncyCastle IBlockResult, so a result that is already computed
 * can be handed back wherever a block result is expected.
 */
using Org.BouncyCastle.Crypto;

namespace EImzaClient.Services;

/// <summary>
/// Sabit bir byte dizisini döndüren IBlockResult implementasyonu.
/// </summary>
internal class SimpleBlockResult : IBlockResult
{
    private readonly byte[] _data;
    public SimpleBlockResult(byte[] data) => _data = data;
    /// <summary>
    /// Returns the stored array itself, not a copy, so changes by the caller show up in later
    /// calls.
    /// </summary>
    public byte[] Collect() => _data;
    public int Collect(byte[] destination, int offset)
    {
        // CopyTo throws if the destination has fewer than _data.Length bytes from offset on.
        _data.CopyTo(destination, offset);
        return _data.Length;
    }
    public int Collect(Span<byte> destination)
    {
        _data.CopyTo(destination);
        return _data.Length;
    }
    public int GetMaxResultLength() => _data.Length;
}
