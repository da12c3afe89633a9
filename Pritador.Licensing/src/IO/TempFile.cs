using System.Security.Cryptography;

namespace Pritador.Licensing.IO;

/// <summary>
/// A file that exists only while it is in use: disposing it deletes the file.
/// </summary>
public sealed class TempFile(string path) : IDisposable
{
    private const string FilenameCharacters = "abcdefghijklmnopqrstuvwxyz0123456789";

    public string Path => path;

    /// <summary>
    /// A random file name of <paramref name="length" /> characters between the prefix and the
    /// extension, for example tmp_k3x9a0qz.tmp.
    /// </summary>
    public static string GetTempFilename(int length, string extension, string prefix) =>
        prefix + RandomNumberGenerator.GetString(FilenameCharacters, length) + extension;

    public Stream OpenWrite(bool truncate) =>
        new FileStream(path, truncate ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);

    public Stream OpenRead(bool deleteOnClose) =>
        new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096,
            deleteOnClose ? FileOptions.DeleteOnClose : FileOptions.None);

    public void Dispose()
    {
        if (File.Exists(path))
            File.Delete(path);
    }
}
