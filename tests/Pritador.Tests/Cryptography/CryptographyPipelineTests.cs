/*
 * Runs each cipher through a host pipeline with these steps: read in.txt, encrypt its FileData
 * column into Sealed and write that to sealed.bin, then decrypt Sealed into Opened and write
 * opened.txt. The error outputs of both crypto operators write ErrorMessage to error.txt.
 * Encryption always uses the secret s3cret and only the decryption secret varies, so each test
 * judges the outcome by which files exist in the folder afterwards.
 */
using Pritador.Fusion.Infrastructure.Domain;
using Pritador.Tests.FileSystem;
using Pritador.Tests.Host;

namespace Pritador.Tests.Cryptography;

/// <summary>
/// crypto/encrypt then crypto/decrypt in pipelines run by the host, over a file's content read and
/// written through the file-system resource.
/// </summary>
[Collection(ClusterCollection.Name)]
public sealed class CryptographyPipelineTests(ClusterFixture cluster)
{
    /// <summary>
    /// These are the output selector indexes of the crypto operators: 0 is piped to the files for
    /// rows that succeeded, 1 to error.txt for rows that failed.
    /// </summary>
    private const int Success = 0, Error = 1;

    private async Task<string> RunAsync(string cipher, string decryptSecret) => (await RunWithAlertsAsync(cipher, decryptSecret, 0)).Folder;

    /// <summary>
    /// alerts is the alert count handed to cluster.RunAsync for this run. The job must reach
    /// Completed even when the cipher is rejected.
    /// </summary>
    private async Task<(string Folder, ICollection<PipelineAlert> Alerts)> RunWithAlertsAsync(string cipher, string decryptSecret, int alerts)
    {
        cluster.SignIn();
        var (resource, folder) = await ModuleFlow.CreateFolderResourceAsync(cluster);
        // This is the 10-character plain text that every assertion below compares against.
        File.WriteAllText(Path.Combine(folder, "in.txt"), "plain text");

        var flow = new ModuleFlow();
        var read = flow.Add("std/file/read", ModuleFlow.Read(resource, "in.txt"));
        var encrypt = flow.Add("crypto/encrypt", new Dictionary<string, string>
        {
            ["InputColumn"] = "FileData", ["OutputColumn"] = "Sealed", ["Cipher"] = cipher, ["Secret"] = "s3cret"
        });
        var sealedFile = flow.Add("std/file/write", ModuleFlow.Write(resource, "sealed.bin", "Sealed"));
        var decrypt = flow.Add("crypto/decrypt", new Dictionary<string, string>
        {
            ["InputColumn"] = "Sealed", ["OutputColumn"] = "Opened", ["Cipher"] = cipher, ["Secret"] = decryptSecret
        });
        var opened = flow.Add("std/file/write", ModuleFlow.Write(resource, "opened.txt", "Opened"));
        var error = flow.Add("std/file/write", ModuleFlow.Write(resource, "error.txt", "ErrorMessage"));
        flow.Pipe(read, encrypt, 0).Pipe(encrypt, sealedFile, Success).Pipe(encrypt, decrypt, Success)
            .Pipe(decrypt, opened, Success).Pipe(decrypt, error, Error).Pipe(encrypt, error, Error);

        var (job, stored) = await cluster.RunAsync(flow.Build(), alerts);
        Assert.Equal(PipelineJobStatus.Completed, job.Status);
        return (folder, stored);
    }

    [Theory]
    [InlineData("chacha20-poly1305", 12)]
    [InlineData("xchacha20-poly1305", 24)]
    public async Task EncryptThenDecrypt_GivesTheOriginalValue(string cipher, int nonceLength)
    {
        // For chacha20-poly1305, sealed.bin should be 12 + 10 + 16 = 38 bytes; for
        // xchacha20-poly1305 it should be 24 + 10 + 16 = 50 bytes.
        var folder = await RunAsync(cipher, "s3cret");

        // nonce, ciphertext, 16-byte tag
        Assert.Equal(nonceLength + "plain text".Length + 16, new FileInfo(Path.Combine(folder, "sealed.bin")).Length);
        Assert.DoesNotContain("plain text", File.ReadAllText(Path.Combine(folder, "sealed.bin")));
        Assert.Equal("plain text", File.ReadAllText(Path.Combine(folder, "opened.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "error.txt")));
    }

    [Theory]
    [InlineData("chacha20-poly1305")]
    [InlineData("xchacha20-poly1305")]
    public async Task WrongSecret_IsReportedOnTheErrorOutput(string cipher)
    {
        var folder = await RunAsync(cipher, "not the secret");

        // With the wrong secret, decryption fails its check, and the message written to error.txt
        // mentions the tag.
        Assert.Contains("tag", File.ReadAllText(Path.Combine(folder, "error.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "opened.txt")));
    }

    [Fact]
    public async Task UnknownCipher_RaisesAFatalAlert_AndTheOperatorRunsNoMore()
    {
        // Two alerts are expected because the unknown cipher is configured on both the encrypt
        // operator and the decrypt operator.
        var (folder, alerts) = await RunWithAlertsAsync("rot13", "s3cret", 2);

        // Encrypt and decrypt each raise it once, at initialization.
        Assert.Equal(2, alerts.Count(x => x is { Severity: PipelineAlertSeverity.Critical, Message: "Unrecognized or unsupported encryption cipher" }));
        // Neither output got a batch: only the input file is there.
        Assert.Equal(["in.txt"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}
