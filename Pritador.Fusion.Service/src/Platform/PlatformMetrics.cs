/*
 * Carries one snapshot of processor load and memory figures from an environment platform; each
 * field is nullable, so a figure the platform could not read stays null.
 */
namespace Pritador.Fusion.Service.Platform
{
    public readonly struct PlatformMetrics
    {
        public readonly double? ProcessorLoad;
        public readonly double? TotalPhysicalMemory;
        public readonly double? AvailablePhysicalMemory;
        public readonly double? TotalVirtualMemory;
        public readonly double? AvailableVirtualMemory;

        /// <summary>
        /// The totalMemory and availableMemory arguments fill the physical-memory fields.
        /// </summary>
        public PlatformMetrics(double? processorLoad, double? totalMemory,
            double? availableMemory, double? totalVirtualMemory, double? availableVirtualMemory)
        {
            ProcessorLoad = processorLoad;
            TotalPhysicalMemory = totalMemory;
            AvailablePhysicalMemory = availableMemory;
            TotalVirtualMemory = totalVirtualMemory;
            AvailableVirtualMemory = availableVirtualMemory;
        }
    }
}
