/*
 * Mutable struct counting records, their total size and the highest sequence seen; Reset zeroes
 * all three.
 */
namespace Pritador.StoreForward
{
    public struct StoreUsageStatistics
    {
        public long RecordCount;
        public long RecordSize;

        public ulong MaxSequence;

        public void Reset()
        {
            RecordCount = 0;
            RecordSize = 0;

            MaxSequence = 0;
        }
    }

}
