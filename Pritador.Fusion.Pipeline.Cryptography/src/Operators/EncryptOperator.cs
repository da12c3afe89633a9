/*
 * Encrypts each row of a binary input column with ChaCha20-Poly1305 or XChaCha20-Poly1305 and
 * writes nonce, ciphertext and tag together as one binary output row. The key is the SHA-256
 * digest of the configured secret. Every row draws a fresh nonce from the injected
 * RandomNumberGenerator. InitializeAsync selects the cipher function that ExecuteAsync then
 * applies per row. Output goes out under Selector.Success, or as a one-row ErrorMessage batch
 * under Selector.Error.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using NaCl.Core;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace Pritador.Fusion.Pipeline.Cryptography.Operators;


public class EncryptOperator : BasePipelineOperator
{
    /// <summary>
    /// The shared generator from the module registration, used only to fill nonces.
    /// </summary>
    private RandomNumberGenerator Rng { get; }

    public EncryptOperator(RandomNumberGenerator rng)
    {
        Rng = rng;
    }

    public class Options
    {
        public string InputColumn { get; set; } = default!;
        public string OutputColumn { get; set; } = default!;
        public string Cipher { get; set; } = default!;
        public string Secret { get; set; } = default!;
    }

    public Options? Configuration { get; private set; }

    /// <summary>
    /// Receives the generator, one plaintext row and the raw UTF-8 secret, and returns the complete
    /// nonce, ciphertext and tag buffer.
    /// </summary>
    public delegate Span<byte> EncryptFunction(RandomNumberGenerator rng, ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret);

    public EncryptFunction? Encrypt { get; private set; }

    public enum Selector
    {
        Success, Error
    }

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Configuration = context.Configuration<Options>();

        if (string.IsNullOrWhiteSpace(Configuration.Secret))
        {
            context.Warning("Secret is empty.");
        }

        switch (Configuration.Cipher)
        {
            case "chacha20-poly1305": { Encrypt = ChaCha20Poly1305; break; }
            case "xchacha20-poly1305": { Encrypt = XChaCha20Poly1305; break; }
            default: { context.FatalError("Unrecognized or unsupported encryption cipher"); break; }
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Options are fetched again on each batch rather than taken from Configuration. Only the
        // cipher choice carries over from InitializeAsync.
        var config = context.Configuration<Options>();

        var bindata = data.Column(config.InputColumn ?? "Data") as BinaryArray;

        var builder = new BinaryArray.Builder();

        if (bindata is null)
        {
            context.Error("Binary column needed for encryption is missing");
            await context.EmitAsync(new RecordBatch.Builder().Append("ErrorMessage", false, x => x.String(a => a.Append("Binary column needed for encryption is missing"))).Build(), Selector.Error);
            return;
        }

        try
        {
            for (int i = 0; i < data.Length; i++)
            {
                // Output row i corresponds to input row i. If any row throws, the catch emits only
                // the error and drops the rows already encrypted.
                builder.Append(Encrypt!(Rng, bindata.GetBytes(i), Encoding.UTF8.GetBytes(config.Secret ?? "")));
            }

            await context.EmitAsync(new RecordBatch.Builder().Append(config.OutputColumn ?? "Data", false, builder.Build()).Build(), Selector.Success);
        }
        catch (Exception ex)
        {
            context.Error(ex, "Failed to encrypt payload");

            await context.EmitAsync(new RecordBatch.Builder().Append("ErrorMessage", false, x => x.String(a => a.Append(ex.Message))).Build(), Selector.Error);
        }
    }

    private static Span<byte> XChaCha20Poly1305(RandomNumberGenerator rng, ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret)
    {
        // Output is nonce plus ciphertext plus a 16-byte tag. For example, 100 plaintext bytes
        // become 24 + 100 + 16 = 140, and an empty row still yields 40 bytes.
        var encrypted = new byte[24 + input.Length + Poly1305.MAC_TAG_SIZE_IN_BYTES];

        var nonce = encrypted.AsSpan()[0..24];
        var cipher = encrypted.AsSpan().Slice(24, input.Length);
        var mac = encrypted.AsSpan().Slice(24 + input.Length, Poly1305.MAC_TAG_SIZE_IN_BYTES);

        // The nonce is written straight into the front of the result, which is where
        // DecryptOperator reads it back.
        rng.GetBytes(nonce);

        using var secretSlice = MemoryPool<byte>.Shared.Rent(32);

        // The pool may return more than 32 bytes, so the digest and key use only the first 32.
        SHA256.HashData(secret, secretSlice.Memory[0..32].Span);

        var chacha = new XChaCha20Poly1305(secretSlice.Memory[0..32]);

        // Ciphertext and tag land directly in their slices of encrypted, so the returned array
        // needs no further copying.
        chacha.Encrypt(nonce, input, cipher, mac, ReadOnlySpan<byte>.Empty);

        return encrypted;
    }

    private static Span<byte> ChaCha20Poly1305(RandomNumberGenerator rng, ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret)
    {
        // Same layout with a 12-byte nonce: 100 plaintext bytes become 12 + 100 + 16 = 128.
        var encrypted = new byte[12 + input.Length + Poly1305.MAC_TAG_SIZE_IN_BYTES];

        var nonce = encrypted.AsSpan()[0..12];
        var cipher = encrypted.AsSpan().Slice(12, input.Length);
        var mac = encrypted.AsSpan().Slice(12 + input.Length, Poly1305.MAC_TAG_SIZE_IN_BYTES);

        rng.GetBytes(nonce);

        using var secretSlice = MemoryPool<byte>.Shared.Rent(32);

        SHA256.HashData(secret, secretSlice.Memory[0..32].Span);

        var chacha = new NaCl.Core.ChaCha20Poly1305(secretSlice.Memory[0..32]);

        chacha.Encrypt(nonce, input, cipher, mac, ReadOnlySpan<byte>.Empty);

        return encrypted;
    }
}
