using Pritador.Fusion.Pipeline.Database.Operators;

namespace Pritador.Fusion.Pipeline.Database.Sqlite
{
    /// <summary>
    /// SQLite v3 configuration model
    /// </summary>
    public class SqliteConfiguration : SqlResourceConfiguration
    {
        /// <summary>
        /// The storage file or a reference to a platform agnostic path (e.g. $mydocs/some-folder-here/some-folder-here/file.db)
        /// </summary>
        public string StorageFilename { get; set; }
    }
}
