// A stand-in for the NaCl.Core library (not served here): only the members Pritador.Fusion.Pipeline.Cryptography's EncryptOperator and
// DecryptOperator call. XChaCha20-Poly1305 (IETF, 24-byte nonce) is handed to Geralt (libsodium),
// which writes ciphertext followed by the 16-byte tag; the two are split into the caller's buffers.

namespace NaCl.Core;

public class XChaCha20Poly1305
{
    private readonly byte[] _key;

    public XChaCha20Poly1305(ReadOnlyMemory<byte> key)
    {
        _key = key.ToArray();
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        var sealedBox = new byte[plaintext.Length + Poly1305.MAC_TAG_SIZE_IN_BYTES];
        Geralt.XChaCha20Poly1305.Encrypt(sealedBox, plaintext, nonce, _key, associatedData);
        sealedBox.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        sealedBox.AsSpan(plaintext.Length).CopyTo(tag);
    }

    /// <summary>Throws a CryptographicException when the tag does not authenticate the ciphertext.</summary>
    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        var sealedBox = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(sealedBox);
        tag.CopyTo(sealedBox.AsSpan(ciphertext.Length));
        Geralt.XChaCha20Poly1305.Decrypt(plaintext, sealedBox, nonce, _key, associatedData);
    }
}
