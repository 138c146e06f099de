/*
 * Measures what the running RobloxPlayerBeta processes cost, one snapshot per Sample call. CPU is
 * a delta: each call stores every process's total processor time in _lastCpu and the next call
 * compares against it, so the first sample after Roblox starts reports 0 percent. Memory is the
 * summed working set. GPU comes from a Windows performance-counter query that the nested
 * GpuCounters keeps open until Dispose, filtered to the process ids found in the same sample.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Branetor.Services;

/// <summary>
/// What Roblox is costing right now: CPU, memory, and — on machines that
/// report it — GPU. CPU and memory are summed across all running Roblox
/// clients; GPU is null when the performance counters can't be collected.
/// </summary>
public sealed record LiveSample(double Cpu, double RamMb, double? Gpu, DateTime StartedAt);

public sealed class LiveMonitor : IDisposable
{
    /// <summary>
    /// Process id to total processor time at the previous sample. Ids that have exited are dropped
    /// on the next sample.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> _lastCpu = [];
    /// <summary>
    /// Starts at construction time, so the first sample's wall-clock interval is measured from when
    /// the monitor was created.
    /// </summary>
    private DateTime _lastSample = DateTime.UtcNow;
    private readonly GpuCounters? _gpu = GpuCounters.TryCreate();

    /// <summary>
    /// Returns null when no Roblox process is running.
    /// </summary>
    public LiveSample? Sample()
    {
        var procs = Process.GetProcessesByName("RobloxPlayerBeta");
        try
        {
            if (procs.Length == 0)
            {
                // Forgetting the old times means a Roblox that starts again later begins with a
                // fresh baseline.
                _lastCpu.Clear();
                return null;
            }

            var now = DateTime.UtcNow;
            double cpuMs = 0;
            double ramBytes = 0;
            // Starts at the current local time and only moves earlier. If no process's start time
            // can be read, the result is the moment of sampling.
            DateTime earliest = DateTime.Now;
            var cpuSeenNow = new Dictionary<int, TimeSpan>();
            foreach (var p in procs)
            {
                try
                {
                    var total = p.TotalProcessorTime;
                    cpuSeenNow[p.Id] = total;
                    // A process seen for the first time adds nothing this round; its time only
                    // counts once there is a previous value to subtract.
                    if (_lastCpu.TryGetValue(p.Id, out var previous))
                        cpuMs += Math.Max(0, (total - previous).TotalMilliseconds);
                    ramBytes += p.WorkingSet64;
                    if (p.StartTime < earliest) earliest = p.StartTime;
                }
                catch { }
            }

            // CPU is the share of all cores. For example, 2000 ms of Roblox CPU over a 1000 ms
            // interval on 8 logical processors gives 2000 / (1000 × 8) × 100 = 25 percent, capped
            // at 100.
            double wall = (now - _lastSample).TotalMilliseconds;
            double cpu = _lastCpu.Count > 0 && wall > 0
                ? Math.Min(100, cpuMs / (wall * Environment.ProcessorCount) * 100)
                : 0;

            // Replacing the whole map keeps only ids seen in this sample, so the map cannot grow
            // with exited processes.
            _lastCpu.Clear();
            foreach (var (pid, cpuTime) in cpuSeenNow)
                _lastCpu[pid] = cpuTime;
            _lastSample = now;

            double? gpu = _gpu?.UsageFor(cpuSeenNow.Keys.ToHashSet());
            return new LiveSample(cpu, ramBytes / 1024 / 1024, gpu, earliest);
        }
        finally
        {
            foreach (var p in procs)
                p.Dispose();
        }
    }

    public void Dispose() => _gpu?.Dispose();

    /// <summary>
    /// GPU usage of the given processes: the per-process "Utilization
    /// Percentage" counters are summed per engine type, and the busiest
    /// engine wins. The counters only report while a query is open, so one
    /// is held for the monitor's lifetime.
    /// </summary>
    private sealed class GpuCounters : IDisposable
    {
        private const uint PDH_FMT_DOUBLE = 0x00000200;
        private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

        private nint _query;
        private nint _counter;

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhOpenQuery(string? dataSource, nint userData, out nint query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);

        [DllImport("pdh.dll")]
        private static extern int PdhCollectQueryData(nint query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhGetFormattedCounterArray(nint counter, uint format,
            ref uint bufferSize, out uint itemCount, nint items);

        [DllImport("pdh.dll")]
        private static extern int PdhCloseQuery(nint query);

        public static GpuCounters? TryCreate()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                var counters = new GpuCounters();
                // Any nonzero PDH status means the query could not be opened, and GPU is then
                // reported as null for the monitor's lifetime.
                if (PdhOpenQuery(null, 0, out counters._query) != 0) return null;
                if (PdhAddEnglishCounter(counters._query,
                        @"\GPU Engine(*)\Utilization Percentage", 0, out counters._counter) != 0)
                {
                    counters.Dispose();
                    return null;
                }
                // Utilization Percentage is a rate counter and needs two collections to produce a
                // value. Collecting once here gives the first UsageFor call a baseline.
                PdhCollectQueryData(counters._query);
                return counters;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        public double? UsageFor(HashSet<int> pids)
        {
            if (_query == 0 || PdhCollectQueryData(_query) != 0) return null;

            uint size = 0, count = 0;
            // The first call passes no buffer only to learn the required size. PDH_MORE_DATA is
            // the expected answer; anything else yields null.
            if (PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref size, out count, 0) != PDH_MORE_DATA || size == 0)
                return null;

            // Itemised per engine. The engine's own name is the suffix —
            // 3D, Compute, VideoDecode — and usage is summed per engine type.
            var usageByEngine = new Dictionary<string, double>();
            nint buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(_counter, PDH_FMT_DOUBLE, ref size, out count, buf) != 0)
                    return null;
                for (int i = 0; i < count; i++)
                {
                    // Each item is read as a name pointer at offset 0, a status at 8 and the
                    // double value at 16.
                    nint item = buf + i * 24;   // PDH_FMT_COUNTERVALUE_ITEM_W on x64
                    var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item)) ?? "";
                    // Items whose status is not zero carry no valid value and are skipped.
                    if (Marshal.ReadInt32(item, 8) != 0) continue;
                    double value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item, 16));
                    if (!TryPid(name, out int pid) || !pids.Contains(pid)) continue;
                    // For an instance ending in "_engtype_3D" the engine key is "3D". A name
                    // without that marker is grouped under "other".
                    int k = name.IndexOf("engtype_", StringComparison.Ordinal);
                    string engine = k < 0 ? "other" : name[(k + 8)..];
                    usageByEngine[engine] = usageByEngine.GetValueOrDefault(engine) + value;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
            // Instances are summed per engine and the busiest engine is reported. For example, 3D
            // instances at 30 and 25 plus VideoDecode at 10 give max(55, 10) = 55. If no instance
            // belongs to the given ids, the result is 0, not null.
            return usageByEngine.Count == 0 ? 0 : Math.Min(100, usageByEngine.Values.Max());
        }

        /// <summary>"pid_1234_luid_…_engtype_3D"</summary>
        internal static bool TryPid(string instance, out int pid)
        {
            pid = 0;
            if (!instance.StartsWith("pid_", StringComparison.Ordinal)) return false;
            // For "pid_1234_luid…" the next underscore is at index 8, so the digits "1234" are
            // parsed. A missing underscore or an empty id returns false.
            int end = instance.IndexOf('_', 4);
            return end > 4 && int.TryParse(instance.AsSpan(4, end - 4), out pid);
        }

        public void Dispose()
        {
            if (_query != 0) PdhCloseQuery(_query);
            // Zeroing the handle makes repeated Dispose calls harmless and makes UsageFor return
            // null afterwards.
            _query = 0;
        }
    }
}
