/*
 * Hashes secrets with Argon2id through Geralt and checks secrets against stored hashes, with cost
 * settings taken from the given options or else from defaults.
 */
using System.Text;
using Geralt;

namespace Pritador.Fusion.Infrastructure.Security;

public class SecretEncoder
{
    public class Options
    {
        public int Iterations { get; set; } = 10;
        /// <summary>
        /// Encode multiplies this by 1024 before passing it on, so the default 65536 reaches
        /// ComputeHash as 67,108,864.
        /// </summary>
        public int MemorySize { get; set; } = 65536;
    }

    private Options? _options;

    public SecretEncoder(Options? options = default)
    {
        _options = options;
    }

    public string Encode(string password)
    {
        var options = GetOptions();
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        
        // Output buffer of 128 characters on the stack.
        Span<char> hash = stackalloc char[Argon2id.HashSize];

        Argon2id.ComputeHash(
            hash,
            passwordBytes,
            iterations: options.Iterations,
            memorySize: options.MemorySize * 1024);

        var hashString = new string(hash);
        return hashString;
    }

    public bool Verify(string secret, string hash)
    {
        // No options are needed here, because the encoded hash string carries its own parameters
        // and salt.
        var verified = Argon2id.VerifyHash(hash, Encoding.UTF8.GetBytes(secret));
        return verified;
    }

    private Options GetOptions()
    {
        return _options ?? new Options();
    }
}
