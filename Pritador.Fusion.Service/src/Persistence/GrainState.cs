using System;

namespace Pritador.Fusion.Service.Persistence
{
    /// <summary>
    /// Represents the state of an IGrain instance, and contains the serialized state data.
    /// </summary>
    public class GrainState
    {
        /// <summary>
        /// Gets or sets the unique key of the grain.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the type the grain.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the version of which the grain was serialized.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the etag of the grain version.
        /// </summary>
        public string ETag { get; set; }

        /// <summary>
        /// Gets or sets the transport-specific represetnation of the grain.
        /// Depending on the transport, this is usually a serialized JSON or UTF-8 encoded
        /// representation internal state of the grain.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
