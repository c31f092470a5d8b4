/*
 * Finds Rust play sessions from the last 30 days and lists the other programs started around each
 * one, adding every result or failure to the caller's list of findings. Scan collects sessions
 * from the Steam game-process log, plus process start and stop events from the Windows Security
 * log and processes that are still running. Correlate then adds sessions built from RustClient.exe
 * starts that no Steam session covers. For each session in start order, it lists the non-Rust
 * starts from ten minutes before the start to ten minutes after the end.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using Microsoft.Win32;

namespace FlowMonitor;

internal static class RustSessions
{
    public static void Scan(List<Finding> rows, CancellationToken token)
    {
        var since = DateTime.Now.AddDays(-30);
        var sessions = new List<Session>();
        var launches = new List<Launch>();

        try
        {
            // A missing Steam path or log file is skipped silently; only I/O, access and security
            // errors become an error row, and the scan continues with the event log.
            if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is string root)
            {
                var file = Path.Combine(root, "logs", "gameprocess_log.txt");
                if (File.Exists(file))
                {
                    using var input = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
                    sessions.AddRange(ReadSteam(input, since, token));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            rows.Add(new Finding(Level.Error, "Rust · Steam", "Журнал Steam недоступен", ex.Message));
        }

        try
        {
            var query = new EventLogQuery("Security", PathType.LogName, "*[System[(EventID=4688 or EventID=4689) and TimeCreated[timediff(@SystemTime) <= 2592600000]]]");
            using var reader = new EventLogReader(query);
            using var selector = new EventLogPropertySelector(["Event/EventData/Data[@Name='NewProcessName']", "Event/EventData/Data[@Name='NewProcessId']", "Event/EventData/Data[@Name='ProcessName']", "Event/EventData/Data[@Name='ProcessId']"]);
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (reader.ReadEvent() is not EventLogRecord record) break;
                using (record)
                {
                    var values = record.GetPropertyValues(selector);
                    // Event 4688 fills the first two selected fields and any other event here
                    // (4689) the last two, so offset picks the image and PID pair and also marks
                    // whether the record is a start.
                    var offset = record.Id == 4688 ? 0 : 2;
                    if (record.TimeCreated is DateTime time && values[offset] is string image && values[offset + 1] is not null)
                        launches.Add(new Launch(time, image, values[offset + 1].ToString()!, offset == 0, "Security"));
                }
            }
            // Stop events alone cannot place anything on the timeline, so a log with only 4689
            // entries is still reported as lacking start events.
            if (!launches.Any(item => item.Start))
                rows.Add(new Finding(Level.Error, "Rust · Windows", "Нет событий запуска 4688", "За 30 дней нет доступных записей о старте процессов. Хронология неполная."));
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            rows.Add(new Finding(Level.Error, "Rust · Windows", "Журнал Security недоступен", ex.Message));
        }

        // Keys are PID plus whole second, so running processes already seen as 4688 starts are not
        // listed twice.
        var seen = launches.Where(item => item.Start).Select(item => (item.Pid, Time: item.Time.Ticks / TimeSpan.TicksPerSecond)).ToHashSet();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var started = process.StartTime;
                    var pid = process.Id.ToString();
                    var ticks = started.Ticks / TimeSpan.TicksPerSecond;
                    // Also skips a match one second later: a process started at 10:00:04.9 falls
                    // in second …04, and an event stamped 10:00:05 still counts as the same start.
                    if (started < since || seen.Contains((pid, ticks)) || seen.Contains((pid, ticks + 1))) continue;
                    launches.Add(new Launch(started, process.ProcessName + ".exe", pid, true, "Активный процесс"));
                }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }

        Correlate(rows, sessions, launches, token);
    }

    /// <summary>
    /// Window on each side of a session within which other starts are listed.
    /// </summary>
    private static readonly TimeSpan Margin = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Lines must contain the app number and carry a 19-character timestamp right after their first
    /// character, read as local time. Repeated start lines keep the earliest time. A stop closes
    /// the open session, and it is kept only if the session began on or after since and the stop is
    /// not earlier than the start. A start left open at the end becomes a session with no end.
    /// </summary>
    internal static List<Session> ReadSteam(TextReader input, DateTime since, CancellationToken token)
    {
        const string start = "AppID 252490 adding PID ";
        const string stop = "Remove 252490 from running list";
        var sessions = new List<Session>();
        DateTime? active = null;
        while (input.ReadLine() is { } line)
        {
            token.ThrowIfCancellationRequested();
            if (!line.Contains("252490", StringComparison.Ordinal) || line.Length < 22 ||
                !DateTime.TryParseExact(line.AsSpan(1, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var time)) continue;
            if (line.Contains(start, StringComparison.Ordinal)) active ??= time;
            if (line.Contains(stop, StringComparison.Ordinal) && active is { } first)
            {
                if (first >= since && time >= first) sessions.Add(new Session(first, time, "Steam"));
                active = null;
            }
        }
        if (active is { } orphan && orphan >= since) sessions.Add(new Session(orphan, null, "Steam"));
        return sessions;
    }

    /// <summary>
    /// Appends to sessions, so the caller's list grows with Windows-origin sessions.
    /// </summary>
    internal static void Correlate(List<Finding> rows, List<Session> sessions, List<Launch> launches, CancellationToken token)
    {
        var open = new Dictionary<string, Launch>();
        foreach (var launch in launches.OrderBy(item => item.Time))
        {
            token.ThrowIfCancellationRequested();
            // Any later event with the same PID closes an open Rust start; it becomes the end only
            // if it is a stop for the same image, otherwise the PID was reused and the end stays
            // unknown.
            if (open.Remove(launch.Pid, out var first))
                AddWindowsSession(first, !launch.Start && first.Image.Equals(launch.Image, StringComparison.OrdinalIgnoreCase) ? launch.Time : null);
            if (launch.Start && IsRust(launch.Image)) open[launch.Pid] = launch;
        }
        foreach (var first in open.Values) AddWindowsSession(first, null);

        void AddWindowsSession(Launch launch, DateTime? end)
        {
            // A Steam session covers a start from 5 seconds before it until its end, or one minute
            // after it if it has no end.
            if (!sessions.Any(item => item.Origin == "Steam" && launch.Time >= item.Start.AddSeconds(-5) && launch.Time <= (item.End ?? item.Start.AddMinutes(1))))
                sessions.Add(new Session(launch.Time, end, $"Windows · {launch.Image}"));
        }

        if (sessions.Count == 0)
            rows.Add(new Finding(Level.Info, "Rust · сеансы", "Запуск Rust не найден", "В доступных журналах за 30 дней."));

        var others = launches.Where(item => item.Start && !IsRust(item.Image)).OrderBy(item => item.Time).ToList();
        var next = 0;
        // Sessions are taken in start order, so the lower bound only moves forward and next never
        // has to go back.
        foreach (var session in sessions.OrderBy(item => item.Start))
        {
            token.ThrowIfCancellationRequested();
            var ended = session.End is { } stopped ? stopped.ToString("yyyy-MM-dd HH:mm:ss") : "завершение неизвестно";
            rows.Add(new Finding(Level.Info, "Rust · сеанс", session.Origin, $"{session.Start:yyyy-MM-dd HH:mm:ss} → {ended}"));
            while (next < others.Count && others[next].Time < session.Start - Margin) next++;
            for (var index = next; index < others.Count; index++)
            {
                var item = others[index];
                if (item.Time > (session.End ?? session.Start) + Margin) break;
                // For a session from 12:00 to 13:00, a start at 11:55 is "до", 12:30 is "во время"
                // and 13:05 is "после"; one at 13:11 ends the loop.
                var relative = item.Time < session.Start ? "до" : session.End is { } until ? (item.Time <= until ? "во время" : "после") : "после старта";
                rows.Add(new Finding(Level.Info, $"Rust · {relative}", item.Image, $"{item.Time:yyyy-MM-dd HH:mm:ss} · {item.Source} · PID {item.Pid} · сеанс {session.Start:yyyy-MM-dd HH:mm:ss}"));
            }
        }
    }

    /// <summary>
    /// Only the file name is compared, so any folder matches.
    /// </summary>
    private static bool IsRust(string path) => Path.GetFileName(path).Equals("RustClient.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// End is null when no stop was seen; Origin is "Steam" or "Windows · " plus the image.
    /// </summary>
    internal sealed record Session(DateTime Start, DateTime? End, string Origin);
    /// <summary>
    /// Start is true for a process start and false for a stop.
    /// </summary>
    internal sealed record Launch(DateTime Time, string Image, string Pid, bool Start, string Source = "Security");
}
