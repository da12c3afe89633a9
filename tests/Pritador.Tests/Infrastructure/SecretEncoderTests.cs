/*
 * Checks that SecretEncoder produces an Argon2id hash string. The hash verifies only the exact
 * secret, and each call uses a fresh salt.
 */
using Pritador.Fusion.Infrastructure.Security;

namespace Pritador.Tests.Infrastructure;

public class SecretEncoderTests
{
    [Fact]
    public void Encoded_secret_verifies_only_with_the_same_secret()
    {
        var encoder = new SecretEncoder();

        var hash = encoder.Encode("correct horse");

        Assert.StartsWith("$argon2id$", hash);
        Assert.True(encoder.Verify("correct horse", hash));
        // This differs from the right secret only in the case of its last letter, so verification
        // is case-sensitive.
        Assert.False(encoder.Verify("correct horsE", hash));
        // Salted: the same secret encodes differently each time.
        Assert.NotEqual(hash, encoder.Encode("correct horse"));
    }
}
