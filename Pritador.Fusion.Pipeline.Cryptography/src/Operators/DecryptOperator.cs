/*
 * Reverses the layout EncryptOperator writes. Each row of a binary input column is split into
 * nonce, ciphertext and Poly1305 tag, then decrypted with a key derived by SHA-256 from the
 * configured secret. InitializeAsync must run first, because it picks the cipher function that
 * ExecuteAsync applies to each row. Results go out under Selector.Success. A missing column, or
 * any row that throws, yields a one-row ErrorMessage batch under Selector.Error instead.
 */
using Apache.Arrow;
using Pritador.Fusion.Infrastructure;
using Pritador.Fusion.Infrastructure.Pipeline;
using NaCl.Core;
using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace Pritador.Fusion.Pipeline.Cryptography.Operators;


public class DecryptOperator : BasePipelineOperator
{
    public class Options
    {
        public string InputColumn { get; set; } = default!;
        public string OutputColumn { get; set; } = default!;
        public string Cipher { get; set; } = default!;
        public string Secret { get; set; } = default!;
    }

    public delegate Span<byte> DecryptFunction(ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret);

    public enum Selector
    {
        Success, Error
    }

    Options? Configuration { get; set; }
    DecryptFunction? Decryptor { get; set; }

    const string DefaultColumnName = "Data";

    public override Task InitializeAsync(IPipelineOperatorContext context)
    {
        Configuration = context.Configuration<Options>();

        if (string.IsNullOrWhiteSpace(Configuration.Secret))
        {
            context.Warning("Secret is empty!");
        }

        // Names match EncryptOperator's. The two variants differ only in nonce length (12 versus
        // 24 bytes), so both sides must be configured with the same name.
        switch(Configuration.Cipher)
        {
            case "chacha20-poly1305": { Decryptor = ChaCha20Poly1305; break; }
            case "xchacha20-poly1305": { Decryptor = XChaCha20Poly1305; break; }
            default: { context.FatalError("Unrecognized or unsupported encryption cipher"); break; }
        }

        return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IPipelineOperatorContext context, RecordBatch data, CancellationToken cancellationToken)
    {
        // Uses "Data" when no column name is configured. A column that is not binary also becomes
        // null through the as-cast.
        var bindata = data.Column(Configuration?.InputColumn ?? DefaultColumnName) as BinaryArray;

        var builder = new BinaryArray.Builder();

        if (bindata is null)
        {
            await context.EmitAsync(new RecordBatch.Builder().Append("ErrorMessage", false, x => x.String(a => a.Append("Binary column needed for decryption could not be found"))).Build(), Selector.Error);
            return;
        }

        try
        {
            for (int i = 0; i < data.Length; i++)
            {
                // Rows are appended in order, so output row i corresponds to input row i.
                builder.Append(Decryptor!(bindata.GetBytes(i), Encoding.UTF8.GetBytes(Configuration?.Secret ?? "")));
            }

            await context.EmitAsync(new RecordBatch.Builder().Append(Configuration?.OutputColumn ?? DefaultColumnName, false, builder.Build()).Build(), Selector.Success);
        }
        catch(Exception ex)
        {
            // One failing row, such as a failed tag check, abandons the whole batch. The rows
            // built so far are never emitted.
            context.Error(ex, "Failed to decrypt payload");

            await context.EmitAsync(new RecordBatch.Builder().Append("ErrorMessage", false, x => x.String(a => a.Append(ex.Message))).Build(), Selector.Error);
        }
    }

    private static Span<byte> XChaCha20Poly1305(ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret)
    {
        using var secretSlice = MemoryPool<byte>.Shared.Rent(32);

        // The pool may return a buffer longer than 32 bytes, so only its first 32 bytes receive
        // the digest and serve as the key.
        SHA256.HashData(secret, secretSlice.Memory[0..32].Span);

        // The layout is a 24-byte nonce, then ciphertext, then a 16-byte tag. For example, a
        // 140-byte row gives 140 - 24 - 16 = 100 plaintext bytes. A row under 40 bytes makes this
        // length negative, which throws into ExecuteAsync's catch.
        var outputBuffer = new byte[input.Length - 24 - Poly1305.MAC_TAG_SIZE_IN_BYTES];

        var nonce = input[0..24];
        var mac = input.Slice(input.Length - Poly1305.MAC_TAG_SIZE_IN_BYTES, Poly1305.MAC_TAG_SIZE_IN_BYTES);
        var cipher = input.Slice(24, input.Length - 24 - Poly1305.MAC_TAG_SIZE_IN_BYTES);

        var chacha = new XChaCha20Poly1305(secretSlice.Memory[0..32]);

        chacha.Decrypt(nonce, cipher, mac, outputBuffer, ReadOnlySpan<byte>.Empty);

        return outputBuffer;
    }

    private static Span<byte> ChaCha20Poly1305(ReadOnlySpan<byte> input, ReadOnlySpan<byte> secret)
    {
        using var secretSlice = MemoryPool<byte>.Shared.Rent(32);

        SHA256.HashData(secret, secretSlice.Memory[0..32].Span);

        // Same as above with a 12-byte nonce. A 128-byte row gives 100 bytes, and rows under 28
        // bytes throw.
        var outputBuffer = new byte[input.Length - 12 - Poly1305.MAC_TAG_SIZE_IN_BYTES];

        var nonce = input[0..12];
        var mac = input.Slice(input.Length - Poly1305.MAC_TAG_SIZE_IN_BYTES, Poly1305.MAC_TAG_SIZE_IN_BYTES);
        var cipher = input.Slice(12, input.Length - 12 - Poly1305.MAC_TAG_SIZE_IN_BYTES);

        var chacha = new NaCl.Core.ChaCha20Poly1305(secretSlice.Memory[0..32]);

        chacha.Decrypt(nonce, cipher, mac, outputBuffer, ReadOnlySpan<byte>.Empty);

        return outputBuffer;
    }
}
