using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Branetor.Settings;

namespace Branetor.Services
{
    /// <summary>
    /// Watches Roblox while it runs and writes its report card. CPU and RAM
    /// are sampled every three seconds; time is per session, from when we
    /// started watching.
    ///
    /// The game being played comes from Roblox's own logs. The logs name
    /// every universe a session joins, in order, which is the right list if
    /// the player teleports between games.
    /// </summary>
    public static partial class SessionMonitor
    {
        private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(60);

        [SupportedOSPlatform("windows")]
        public static async Task<SessionRecord?> RunAsync(AppSettings s, int? robloxPid = null)
        {
            // Start uses local time because it is shown to the user and compared with log file
            // times; started uses UTC for the grace period.
            var record = new SessionRecord { Start = DateTime.Now, Boosts = DescribeBoosts(s) };
            var started = DateTime.UtcNow;
            var lastCpu = new Dictionary<int, TimeSpan>();
            var lastSample = DateTime.UtcNow;
            double cpuSum = 0, ramSum = 0;
            int cpuSamples = 0, ramSamples = 0;
            int tick = 0;
            bool seen = false;

            // The Roblox process this Branetor started, if any. Without it,
            // every Roblox player process on the machine is counted.
            HashSet<int>? family = robloxPid is { } pid ? new() { pid } : null;

            while (true)
            {
                await Task.Delay(SampleEvery);
                var now = DateTime.UtcNow;
                var procs = Process.GetProcessesByName("RobloxPlayerBeta");

                List<(Process Proc, int Pid, int? Parent)>? snapshot = null;
                if (family != null)
                {
                    // Sample each process's parent exactly once.
                    snapshot = procs.Select(p => (p, SafeId(p), ParentId(p))).ToList();
                    // Children started by a tracked process join the family here, so a session
                    // that hands off to a new player process is still followed.
                    GrowFamily(snapshot.Select(i => (i.Pid, i.Parent)), family);
                    // Processes outside the family are released now, because only the kept ones
                    // reach the finally block below.
                    foreach (var i in snapshot.Where(i => !family.Contains(i.Pid))) i.Proc.Dispose();
                    procs = snapshot.Where(i => family.Contains(i.Pid)).Select(i => i.Proc).ToArray();
                }
                try
                {
                    // When every Roblox process has closed, the session is over.
                    if (procs.Length == 0)
                    {
                        // Before Roblox has ever been seen, keep waiting up to StartupGrace; after
                        // it has been seen, the first empty poll ends the session.
                        if (seen || now - started > StartupGrace) break;
                        continue;
                    }
                    seen = true;

                double cpuMs = 0, ram = 0;
                var next = new Dictionary<int, TimeSpan>();
                foreach (var p in procs)
                {
                    try
                    {
                        var t = p.TotalProcessorTime;
                        next[p.Id] = t;
                        // A process new since the last sample has no baseline, so its CPU time
                        // counts from the next sample on. Max(0, …) keeps a reused id with a
                        // smaller total from subtracting.
                        if (lastCpu.TryGetValue(p.Id, out var prev)) cpuMs += Math.Max(0, (t - prev).TotalMilliseconds);
                        ram += p.WorkingSet64;
                    }
                    catch { }
                }

                // Measured from the previous loop pass, not assumed to be SampleEvery, because
                // Task.Delay and process enumeration add time. An iteration that found no
                // processes never updates lastSample, so the first interval after a gap is longer,
                // but lastCpu is then empty and the CPU step is skipped anyway.
                var elapsed = (now - lastSample).TotalMilliseconds;
                // The first sample only sets baselines, so CPU is averaged over one sample fewer
                // than RAM; the two counters are kept apart for that reason.
                if (lastCpu.Count > 0 && elapsed > 0)
                {
                    // Every core fully busy for the whole interval is 100%.
                    double cpu = Math.Min(100, cpuMs / (elapsed * Environment.ProcessorCount) * 100);
                    cpuSum += cpu; cpuSamples++;
                    record.PeakCpu = Math.Max(record.PeakCpu, cpu);
                }
                double ramMb = ram / 1024.0 / 1024.0;
                ramSum += ramMb; ramSamples++;
                record.PeakRamMb = Math.Max(record.PeakRamMb, ramMb);

                lastCpu = next;
                lastSample = now;

                // Check a few times a minute: usually nothing to close.
                if (++tick % 10 == 0) SessionTweaks.CalmNewApps(s);
                }
                finally
                {
                    // The continue and break above both pass through here, so every Process handle
                    // from this poll is released.
                    foreach (var p in procs) p.Dispose();
                }
            }

            if (!seen) return null;

            // Includes the wait before Roblox first appeared and the final poll interval.
            record.Minutes = (DateTime.Now - record.Start).TotalMinutes;
            record.AvgCpu = cpuSamples > 0 ? cpuSum / cpuSamples : 0;
            record.AvgRamMb = ramSamples > 0 ? ramSum / ramSamples : 0;

            // Anything from a minute before launch, to allow for clock skew
            // between us and the file.
            record.UniverseIds = ReadGamesFromLogs(record.Start.AddMinutes(-1));
            return record;
        }

        /// <summary>Take in every process whose parent is already ours, repeatedly.</summary>
        public static void GrowFamily(
            IEnumerable<(int Pid, int? Parent)> processes, HashSet<int> family)
        {
            // Processes whose id couldn't be read are left out.
            var rows = processes.Where(p => p.Pid >= 0).ToList();
            // The family set is changed in place; callers keep the grown set for the next poll.
            bool grew;
            // Repeat until no process joins, so grandchildren are taken in even when listed before
            // their parent. Each pass adds at least one pid or stops, so the loop ends.
            do
            {
                grew = false;
                foreach (var (pid, parent) in rows)
                    if (parent is { } par && family.Contains(par) && family.Add(pid))
                        grew = true;
            } while (grew);
        }

        /// <summary>The Roblox processes that belong to this Branetor session.</summary>
        public static List<Process> FamilyProcesses(HashSet<int> family)
        {
            var rows = Process.GetProcessesByName("RobloxPlayerBeta")
                .Select(p => (Proc: p, Pid: SafeId(p), Parent: ParentId(p)))
                .ToList();
            GrowFamily(rows.Select(i => (i.Pid, i.Parent)), family);
            foreach (var i in rows.Where(i => !family.Contains(i.Pid))) i.Proc.Dispose();
            // The caller owns and must close these.
            return rows.Where(i => family.Contains(i.Pid)).Select(i => i.Proc).ToList();
        }

        /// <summary>
        /// -1 marks an unreadable id; GrowFamily drops such rows.
        /// </summary>
        private static int SafeId(Process p) { try { return p.Id; } catch { return -1; } }

        /// <summary>
        /// The process that spawned this one, straight from Windows.
        /// </summary>
        private static int? ParentId(Process p)
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                var info = new ProcessBasicInformation();
                if (NtQueryInformationProcess(p.Handle, 0, ref info,
                        Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0)
                    return null;
                // The parent id is recorded by Windows at creation and may now belong to an
                // unrelated process, so matching relies on the family already holding the real
                // parent.
                return (int)info.InheritedFromUniqueProcessId;
            }
            catch { return null; }   // the process went away mid-sample
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(
            nint process, int infoClass, ref ProcessBasicInformation info, int size,
            out int returnLength);

        /// <summary>
        /// Field order and pointer-sized fields must match the layout Windows fills for info class
        /// 0, or the parent id is read from the wrong offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public nint ExitStatus;
            public nint PebBaseAddress;
            public nint AffinityMask;
            public nint BasePriority;
            public nint UniqueProcessId;
            public nint InheritedFromUniqueProcessId;
        }

        public static string DescribeBoosts(AppSettings s)
        {
            var boosts = new List<string>();
            if (s.RobloxGraphicsQuality == 0) boosts.Add("Quality auto");
            else if (s.RobloxGraphicsQuality > 0) boosts.Add($"Quality {s.RobloxGraphicsQuality}");
            // 9999 or more is shown as uncapped; zero or less names no cap.
            if (s.RobloxFpsCap >= 9999) boosts.Add("Uncapped");
            else if (s.RobloxFpsCap > 0) boosts.Add($"{s.RobloxFpsCap} FPS cap");
            if (s.NoTextures) boosts.Add("No textures");
            if (s.GreySky) boosts.Add("Grey sky");
            if (s.MaxPowerPlan) boosts.Add("Max power");
            if (s.HighProcessPriority) boosts.Add("High priority");
            if (s.CalmBackgroundApps) boosts.Add("Calm apps");
            if (s.NoPowerThrottling) boosts.Add("No throttling");
            if (s.DisableTransparency) boosts.Add("No transparency");
            if (s.EnableGameMode) boosts.Add("Game Mode");
            if (s.DisableGameDvr) boosts.Add("No recording");
            if (s.UseHighPerformanceGpu) boosts.Add("Fast GPU");
            return boosts.Count > 0 ? string.Join(" · ", boosts) : "No boosts";
        }

        // ---- games from Roblox's own logs ----

        private static string LogsFolder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "logs");

        /// <summary>
        /// The universe of every game joined since <paramref name="since"/>,
        /// in the order the logs record them. Empty if no log is found.
        /// </summary>
        public static List<long> ReadGamesFromLogs(DateTime since, string? folder = null)
        {
            var ids = new List<long>();
            folder ??= LogsFolder;
            if (!Directory.Exists(folder)) return ids;

            var files = new DirectoryInfo(folder).GetFiles("*.log")
                .Where(f => ActivityTracker.IsGameLog(f.Name) && f.LastWriteTime >= since)
                .OrderBy(f => f.CreationTime);

            foreach (var f in files)
            {
                try
                {
                    // Read-shared: Roblox is writing this file while we watch it.
                    using var fs = f.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var sr = new StreamReader(fs);
                    string? line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!line.Contains("game_join_loadtime", StringComparison.Ordinal)) continue;
                        var m = UniversePattern().Match(line);
                        // Only consecutive repeats are collapsed, so going A to B to A gives three
                        // entries, one per join.
                        if (m.Success && long.TryParse(m.Groups[1].Value, out var u)
                            && (ids.Count == 0 || ids[^1] != u))
                            ids.Add(u);
                    }
                }
                catch (Exception ex)
                {
                    // A log that cannot be read costs its games.
                    Log.Warn($"Couldn't read {f.Name}: {ex.Message}");
                }
            }
            return ids;
        }

        [GeneratedRegex(@"universeid:([0-9]+)", RegexOptions.IgnoreCase)]
        internal static partial Regex UniversePattern();

        /// <summary>Resolve the ids to names, offline-safe. Best effort.</summary>
        public static async Task ResolveGameNamesAsync(SessionRecord record)
        {
            // The lookup asks for each universe only once; the per-join list is kept for the
            // result below.
            var ids = record.UniverseIds.Distinct().ToList();
            if (ids.Count == 0) return;

            var names = new Dictionary<long, string>();
            try
            {
                // The lookup gives up after ten seconds so that an offline machine does not hold
                // up saving the session.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var json = await RobloxDeployment.Http.GetStringAsync(
                    "https://games.roblox.com/v1/games?universeIds=" + string.Join(",", ids), cts.Token);
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                foreach (var g in doc.RootElement.GetProperty("data").EnumerateArray())
                    names[g.GetProperty("id").GetInt64()] = g.GetProperty("name").GetString() ?? "";
            }
            catch (Exception ex) { Log.Warn("Game name lookup failed: " + ex.Message); }

            // Built from the full list so that Games stays one entry per join in order. Ids
            // without a name, or any id when the lookup failed, show as "Game <id>".
            record.Games = record.UniverseIds.Select(id => names.TryGetValue(id, out var n) && n.Length > 0 ? n : $"Game {id}").ToList();
        }
    }

    public static class SessionHistory
    {
        private static string FilePath => Path.Combine(AppSettings.DataFolder, "sessions.json");

        public static event Action? Changed;

        public static List<SessionRecord> Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return System.Text.Json.JsonSerializer.Deserialize<List<SessionRecord>>(File.ReadAllText(FilePath)) ?? new();
            }
            catch (Exception ex) { Log.Warn("Session history unreadable: " + ex.Message); }
            return new List<SessionRecord>();
        }

        private const int Keep = 100;

        public static void Add(SessionRecord record)
        {
            // A history that is there but can't be read (in use, or left half-written) is not
            // written over with only this record; this one record is lost instead of all of them.
            List<SessionRecord> list;
            try
            {
                list = File.Exists(FilePath)
                    ? System.Text.Json.JsonSerializer.Deserialize<List<SessionRecord>>(File.ReadAllText(FilePath)) ?? new()
                    : new();
            }
            catch (Exception ex) { Log.Warn("Session history unreadable, so this session wasn't added: " + ex.Message); return; }
            // Newest first; anything past Keep is dropped from the end.
            list.Insert(0, record);
            if (list.Count > Keep) list.RemoveRange(Keep, list.Count - Keep);
            Save(list);
            Changed?.Invoke();
        }

        public static void Clear()
        {
            Save(new List<SessionRecord>());
            Changed?.Invoke();
        }

        private static void Save(List<SessionRecord> list)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.DataFolder);
                File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(list));
            }
            catch (Exception ex) { Log.Warn("Couldn't save session history: " + ex.Message); }
        }
    }
}
