using System;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Polly;

namespace Pritador.Fusion.Service.Platform
{
    [SupportedOSPlatform("windows")]
    internal static class WmiExtensions
    {
        /// <summary>
        /// Converts a WMI property to T. Convert.ChangeType throws if the value cannot be converted
        /// to T.
        /// </summary>
        public static T? GetPropertyValue<T>(this ManagementObject managementObject, string propertyName)
            where T : struct
        {
            return (T?)Convert.ChangeType(managementObject.GetPropertyValue(propertyName), typeof(T));
        }
    }

    /// <summary>
    /// Sourced from https://www.red-gate.com/simple-talk/dotnet/c-programming/using-performance-counters-to-monitor-system-resources-in-c%E2%80%94part-i/ and
    /// https://www.red-gate.com/simple-talk/dotnet/c-programming/using-performance-counters-to-monitor-system-resources-in-c%E2%80%94part-ii-asp-net/
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class WindowsEnvironmentPlatform : IEnvironmentPlatform
    {
        /// <summary>
        /// Gets or sets the management class for querying performance counters.
        /// </summary>
        private ManagementClass PerformanceDataManagementClass
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the management class for querying operating system information.
        /// </summary>
        private ManagementClass OperatingSystemManagementClass
        {
            get;
            set;
        }


        public async ValueTask<PlatformMetrics> GetMetricsAsync(CancellationToken cancellationToken = default)
        {
            // NOTE: When we're in a VM and have lost network connectivity, these operations can throw exceptions. The system
            // behaves weirdly during network inavailability until the environment pfatform is fixed.

            return await GetMetricsPolicy.ExecuteAsync(() => Task.Run(() =>
            {
                // Ensure that ManagementClasses are initialized and connected.
                ConnectManagementClasses();

                // Any instance where the name of the returned management object is '_Total' is the total processor utilization
                // across all processors.
                var totalProcessorPerformanceManagementObject = PerformanceDataManagementClass
                    .GetInstances()
                    .Cast<ManagementObject>()
                    .Where(x => x.GetPropertyValue("Name")?.Equals("_Total") ?? false);

                // SingleOrDefault throws if WMI returns more than one _Total instance. The value
                // is scaled by 0.01 to give a 0..1 fraction.
                double? processorPerformanceLoad = totalProcessorPerformanceManagementObject
                    .Select(x => GetOrNull(x, "PercentProcessorTime", scale: 0.01))
                    .SingleOrDefault();

                var query = new ObjectQuery("select LoadPercentage from CIM_Processor");

                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // The CIM_Processor LoadPercentage values (0..100) are averaged, scaled to a
                    // 0..1 fraction and used only when the _Total figure is unavailable.
                    double loadSum = 0;
                    int loadCount = 0;
                    foreach (var managementBaseObject in searcher.Get())
                    {
                        var cpuUsage = Convert.ToDouble(managementBaseObject["LoadPercentage"]);
                        loadSum += cpuUsage;
                        loadCount++;
                    }

                    if (processorPerformanceLoad == null && loadCount > 0)
                    {
                        processorPerformanceLoad = loadSum / loadCount * 0.01;
                    }

                    // Only the first operating system instance is read, and it is disposed in the
                    // finally block once the values are copied out.
                    var singleInstance = OperatingSystemManagementClass.GetInstances()
                        .Cast<ManagementObject>()
                        .FirstOrDefault();

                    try
                    {
                        // Total memory measured in KB. Convert to bytes.
                        var totalVisibleMemorySize =
                            GetOrNull(singleInstance, "TotalVisibleMemorySize", scale: 1024);

                        // Available memory measured in KB. Convert to bytes.
                        var availableMemory =
                            GetOrNull(singleInstance, "FreePhysicalMemory", scale: 1024);

                        // Total virtual memory measured in KB. Convert to bytes.
                        var totalVirtualMemory =
                            GetOrNull(singleInstance, "TotalVirtualMemorySize", scale: 1024);

                        // Available memory measured in KB. Convert to bytes.
                        var availableVirtualMemory =
                            GetOrNull(singleInstance, "FreeVirtualMemory", scale: 1024);

                        // The ManagementObjectSearcher is disposed when this return leaves the
                        // using block.
                        return Task.FromResult(new PlatformMetrics(processorPerformanceLoad, totalVisibleMemorySize,
                            availableMemory, totalVirtualMemory, availableVirtualMemory));
                    }
                    finally
                    {
                        singleInstance?.Dispose();
                    }
                }
            }, CancellationToken.None));
        }

        /// <summary>
        /// Lazily creates the WMI classes on first use and keeps them for later calls. Retries
        /// reuse any class that was already created.
        /// </summary>
        private void ConnectManagementClasses()
        {
            PerformanceDataManagementClass ??= new ManagementClass(@"\\.\root\cimv2:Win32_PerfFormattedData_PerfOS_Processor");
            OperatingSystemManagementClass ??= new ManagementClass(@"\\.\root\cimv2:Win32_OperatingSystem");
        }

        /// <summary>
        /// Any exception is retried up to 3 more times with no delay, so one call can make up to 4
        /// attempts.
        /// </summary>
        private AsyncPolicy GetMetricsPolicy
        {
            get;
            set;
        } = Policy.Handle<Exception>().RetryAsync(3);

        internal static double? GetOrNull(ManagementObject managementObject, string propertyName, double scale = 1)
        {
            if (managementObject?.GetPropertyValue<double>(propertyName) is { } value)
            {
                return value * scale;
            }

            return null;
        }
    }
}
