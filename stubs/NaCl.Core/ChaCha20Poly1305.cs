// A stand-in for the NaCl.Core library (not served here): only the members Pritador.Fusion.Pipeline.Cryptography's EncryptOperator and
// DecryptOperator call. ChaCha20-Poly1305 (RFC 8439, 12-byte nonce) is handed to the BCL's
// System.Security.Cryptography.ChaCha20Poly1305; the ciphertext and the 16-byte tag are kept apart,
// as the callers lay them out (nonce, ciphertext, tag).
namespace NaCl.Core;

public class ChaCha20Poly1305
{
    private readonly byte[] _key;

    public ChaCha20Poly1305(ReadOnlyMemory<byte> key)
    {
        _key = key.ToArray();
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        using var aead = new System.Security.Cryptography.ChaCha20Poly1305(_key);
        aead.Encrypt(nonce, plaintext, ciphertext, tag, associatedData);
    }

    /// <summary>Throws a CryptographicException when the tag does not authenticate the ciphertext.</summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        using var aead = new System.Security.Cryptography.ChaCha20Poly1305(_key);
        aead.Decrypt(nonce, ciphertext, tag, plaintext, associatedData);
    }
}
