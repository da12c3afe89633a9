/*
 * Resolves a relative file path against a base directory and reports whether the resulting full
 * path stays within that directory.
 */
namespace Pritador.Fusion.Pipeline.FileSystem
{
    public static class DirectoryTools
    {
        public static (bool Valid, string ResolvedPathName) ResolvePath(string baseDirectory, string filePath)
        {
            baseDirectory = Path.TrimEndingDirectorySeparator(baseDirectory);
            string resolvedPathName = Path.GetFullPath(Path.Combine(baseDirectory, filePath));

            string basePrefix = Path.EndsInDirectorySeparator(baseDirectory) ? baseDirectory : baseDirectory + Path.DirectorySeparatorChar;
            // The path is valid only if it equals the base or starts with the base plus a
            // separator, so base /data does not accept /data2/x.
            bool valid = resolvedPathName == baseDirectory || resolvedPathName.StartsWith(basePrefix);

            return (valid, resolvedPathName);

        }
    }
}
