/*
 * Orleans grain storage that serializes state with the Orleans Serializer and saves it through
 * IGrainStateRepository, keyed by grain id string and state name. The ETag is the hex XxHash64 of
 * the serialized bytes. A write whose bytes hash to the grain's current ETag is skipped, and each
 * stored record carries this assembly's version string.
 */
using System;
using System.IO.Hashing;
using System.Threading.Tasks;

using Orleans.Runtime;
using Orleans.Serialization;
using Orleans.Storage;


namespace Pritador.Fusion.Service.Persistence.Sqlite
{
    public class SqliteGrainStorage : IGrainStorage
    {
        private IGrainStateRepository Repository { get; }
        private Serializer Serializer { get; }

        private readonly string Version;

        public SqliteGrainStorage(IGrainStateRepository grainStateRepository, Serializer serializer)
        {
            Repository = grainStateRepository;
            Serializer = serializer;

            // The version string is read once per storage instance.
            Version = typeof(SqliteGrainStorage).Assembly.GetName().Version.ToString();
        }

        public async Task ClearStateAsync<T>(string stateName, GrainId grainId, IGrainState<T> grainState)
        {
            await Repository.ClearStateAsync(grainId.ToString(), stateName, default);
            // Clearing the ETag ensures the next write is not skipped, even if its content matches
            // the deleted state.
            grainState.ETag = null;
        }

        public async Task ReadStateAsync<T>(string stateName, GrainId grainId, IGrainState<T> grainState)
        {
            GrainState? state = await Repository.ReadStateAsync(grainId.ToString(), stateName, default);

            // When nothing is stored, the grain's state and ETag are left untouched.
            if (state is not null)
            {
                grainState.ETag = state.ETag;
                grainState.State = Serializer.Deserialize<T>(state.Data);
            }
        }

        public async Task WriteStateAsync<T>(string stateName, GrainId grainId, IGrainState<T> grainState)
        {
            byte[] bytes = Serializer.SerializeToArray(grainState.State);

            string etag = CalculateEtag(bytes);

            // Writing the same state twice produces the same hash, so the second call returns
            // without reaching the repository.
            if (grainState.ETag == etag)
                return;

            var state = new GrainState()
            {
                ETag = etag,
                Key = grainId.ToString(),
                Type = stateName,
                Data = bytes,
                Version = this.Version,
            };

            await Repository.WriteStateAsync(state, default);
            // The ETag is updated only after the repository write finishes, so a failed write
            // keeps the old ETag.
            grainState.ETag = etag;
        }

        private static string CalculateEtag(byte[] data)
        {
            // The 8-byte hash becomes 16 hex characters.
            var hash = XxHash64.Hash(data);

            return Convert.ToHexString(hash);
        }
    }
}
