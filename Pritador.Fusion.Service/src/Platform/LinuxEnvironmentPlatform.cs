/*
 * Collects processor load and memory figures on Linux from the kernel's /proc files. Memory and
 * swap sizes come from /proc/meminfo through GetValue, converted from kB to bytes, and swap is
 * reported as the virtual-memory pair. Processor load comes from two reads of the aggregate cpu
 * line in /proc/stat taken one second apart.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Pritador.Fusion.Service.Platform
{
    public class LinuxEnvironmentPlatform : IEnvironmentPlatform
    {
        private const int DefaultSampleInterval = 1000;

        public async ValueTask<PlatformMetrics> GetMetricsAsync(CancellationToken cancellationToken = default)
        {
            var meminfo = await System.IO.File.ReadAllLinesAsync("/proc/meminfo", cancellationToken);

            var totalPhysicalMemory = GetValue(meminfo, "MemTotal");
            // MemAvailable includes reclaimable page cache; MemFree is used when the kernel does
            // not report it.
            var availablePhysicalMemory = GetValue(meminfo, "MemAvailable") ?? GetValue(meminfo, "MemFree");

            var totalVirtualMemory = GetValue(meminfo, "SwapTotal");
            var availableVirtualMemory = GetValue(meminfo, "SwapFree");

            // See https://stackoverflow.com/questions/23367857/accurate-calculation-of-cpu-usage-given-in-percentage-in-linux

            async ValueTask<(double total, double idle)> GetSystemCpuUsageAsync()
            {
                var lines = await System.IO.File.ReadAllLinesAsync("/proc/stat", cancellationToken);

                // Takes the aggregate cpu line, drops its label and parses the tick counters;
                // index 3 is the idle counter.
                var columns = lines.First()
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Skip(1)
                    .Select(column => Convert.ToDouble(column.Trim()))
                    .ToArray();

                var total = columns.Sum();
                var idle = columns[3];

                return (total, idle);
            }

            var previousUtilization = await GetSystemCpuUsageAsync();

            await Task.Delay(TimeSpan.FromMilliseconds(DefaultSampleInterval));

            var currentUtilization = await GetSystemCpuUsageAsync();

            var idleDifference = currentUtilization.idle - previousUtilization.idle;
            var totalDifference = currentUtilization.total - previousUtilization.total;

            // Load is the non-idle share of the ticks between samples: if idle rose by 90 out of
            // 100 total ticks, the load is 1 - 0.9 = 0.1. If no ticks elapsed, 0/0 makes the load
            // NaN.
            var value = 1d - (idleDifference / totalDifference);

            return new PlatformMetrics(value, totalPhysicalMemory, availablePhysicalMemory, totalVirtualMemory, availableVirtualMemory);
        }

        private static readonly Regex ProcInfoRegex = new Regex(@"(.*):\s*(\d+)\s+kB",
            RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the first line whose label equals key, ignoring case, as bytes: 'MemTotal: 16384
        /// kB' gives 16384 * 1024 = 16777216. Lines without a kB unit never match, and an absent
        /// key yields null.
        /// </summary>
        internal static ulong? GetValue(string[] parts, string key)
        {
            foreach (var x in parts)
            {
                var match = ProcInfoRegex.Match(x);

                if (match.Success && match.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    return Convert.ToUInt64(match.Groups[2].Value) * 1024;
                }
            }

            return null;
        }
    }
}
