/*
 * The main window's view model. A check runs every FlowCore module over the user profile, a deep
 * check over every fixed drive; then come the Rust sessions and the browser marking, and the
 * results screen opens on the chosen tab. The shadow-copy step adds the browser downloads that
 * FlowCore reads from the system drive's shadow copies. It also keeps the SHA-256 signature base
 * and, once a second, the traffic tables. It holds no WPF types, so tests can create it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Input;
using Windows.Networking.Connectivity;

namespace FlowMonitor;

public sealed class MonitorViewModel : INotifyPropertyChanged, IDisposable
{
    const int ProgramTraces = 1, FolderTraces = 2;
    static readonly (int Module, string Source)[] Modules =
        [(ProgramTraces, "Следы программ"), (FolderTraces, "Следы папок"), (10, "История браузера"), (14, "Загрузки браузера"), (15, "Следы загрузок")];
    readonly CancellationTokenSource closing = new();
    readonly PeriodicTimer traffic = new(TimeSpan.FromSeconds(1));
    readonly Dictionary<string, (long Received, long Sent)> totals = [];
    long lastTick = Stopwatch.GetTimestamp();
    SignatureSet signatures = SignatureSet.Empty;
    List<Finding> findings = [];

    public MonitorViewModel()
    {
        try { signatures = SignatureSet.Load(); }
        catch (Exception ex) { Status = ex.Message; }
        SignatureStatus = Describe(signatures);
        GoCheck = new Command(() => ShowResults = false);
        Check = new Command(() => _ = ScanWindows(false));
        DeepCheck = new Command(() => Elevated("--deep", () => ScanWindows(true)));
        BrowserVss = new Command(() => Elevated("--browser-vss", RunBrowserVssOnStartup));
        Download = new Command(() => _ = DownloadSignatures());
        Import = new Command(ChooseSignatures);
        _ = WatchTraffic();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));

    public ICommand GoCheck { get; }
    public ICommand Check { get; }
    public ICommand DeepCheck { get; }
    public ICommand BrowserVss { get; }
    public ICommand Download { get; }
    public ICommand Import { get; }

    /// <summary>
    /// 0 Rust sessions, 1 system findings, 2 browser findings, 3 all findings, 4 folder traces,
    /// 5 traffic. The empty name that follows refreshes every binding that depends on it.
    /// </summary>
    public int ResultTab { get; set { field = value; Raise(); Raise(""); } }
    public bool ShowResults { get; private set { field = value; Raise(""); } }
    public bool ShowCheck => !ShowResults;
    public bool ShowFindings => ResultTab < 4;
    public bool ShowFolders => ResultTab == 4;
    public bool ShowTraffic => ResultTab == 5;
    public bool Idle { get; private set { field = value; Raise(); } } = true;
    public string Status { get; private set { field = value; Raise(); } } = "";
    public string SignatureStatus { get; private set { field = value; Raise(); } } = "";
    public string SignatureAddress { get; set { field = value; Raise(); } } = "";
    public string TrafficStatus { get; private set { field = value; Raise(); } } = "";
    public IReadOnlyList<FolderArtifact> Folders { get; private set { field = value; Raise(); } } = [];
    public IReadOnlyList<TrafficRow> Adapters { get; private set { field = value; Raise(); } } = [];
    public IReadOnlyList<AppTrafficRow> AppTraffic { get; private set { field = value; Raise(); } } = [];

    public IReadOnlyList<Finding> Findings => ResultTab switch
    {
        0 => findings.Where(IsRust).ToList(),
        1 => findings.Where(row => !row.IsBrowser && !IsRust(row)).ToList(),
        2 => findings.Where(row => row.IsBrowser).ToList(),
        3 => findings,
        _ => [],
    };
    static bool IsRust(Finding row) => row.Source.StartsWith("Rust", StringComparison.Ordinal);

    public Task ScanWindows(bool deep) => CheckRoots(deep
        ? DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady).Select(drive => drive.RootDirectory.FullName).ToArray()
        : [Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)]);

    public Task RunBrowserVssOnStartup() => ReadShadowCopies(Path.GetPathRoot(Environment.SystemDirectory)!);

    internal Task CheckRoots(string[] roots) => Run("Проверка", rows =>
    {
        rows.Clear();
        var folders = new List<FolderArtifact>();
        foreach (var root in roots)
            foreach (var (module, source) in Modules)
            {
                var part = new List<Finding>();
                var hashed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Part(part, source, () => Native.Collect(module, source, root, part, closing.Token,
                    module == ProgramTraces ? (name, detail) => Inspect(name, detail, hashed) : null));
                if (module == FolderTraces) folders.AddRange(part.Select(FolderArtifact.FromFinding));
                else rows.AddRange(part.Select(row => hashed.Contains(row.Name) ? row with { Level = Level.Critical, HashMatch = true } : row));
            }
        Part(rows, "Rust · сеансы", () => RustSessions.Scan(rows, closing.Token));
        Folders = folders;
    });

    /// <summary>
    /// FlowCore reads the shadow copies of the drive itself; the rows join the current results.
    /// </summary>
    internal Task ReadShadowCopies(string root) => Run("Проверка теневых копий", rows =>
    {
        foreach (var (module, source) in Modules.Where(item => item.Module is 14 or 15))
            Part(rows, source, () => Native.Collect(module, source, root, rows, closing.Token));
    });

    async Task Run(string title, Action<List<Finding>> work)
    {
        Idle = false;
        Status = title + "…";
        var rows = findings.ToList();
        try
        {
            await Task.Run(() => { work(rows); BrowserOrigins.Mark(rows, closing.Token); }, closing.Token);
            findings = rows;
            Status = $"{title} завершена · записей: {rows.Count}";
            ShowResults = true;
        }
        catch (OperationCanceledException) { }
        finally { Idle = true; }
    }

    /// <summary>
    /// A failing part leaves one error row with its message, and the check goes on.
    /// </summary>
    static void Part(List<Finding> rows, string source, Action run)
    {
        try { run(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            rows.Add(new(Level.Error, source, "Часть проверки не выполнена", ex.Message));
        }
    }

    /// <summary>
    /// A program trace is kept when it names a Rust term or its file's SHA-256 is in the base.
    /// </summary>
    bool Inspect(string name, string detail, HashSet<string> hashed)
    {
        if (signatures.Sha256.Count > 0 && File.Exists(name))
        {
            using var file = File.OpenRead(name);
            if (signatures.Sha256.ContainsKey(Convert.ToHexString(SHA256.HashData(file)))) { hashed.Add(name); return true; }
        }
        return RustIndicators.MatchedTerms(new(Level.Suspicious, "", name, detail)).Length > 0;
    }

    void Elevated(string mode, Func<Task> run)
    {
        if (Environment.IsPrivilegedProcess) { _ = run(); return; }
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, mode) { UseShellExecute = true, Verb = "runas" });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Win32Exception ex) { Status = ex.Message; }
    }

    static string Describe(SignatureSet set) =>
        set.Version == 0 ? "База SHA-256 не загружена" : $"SHA-256 · версия {set.Version} · записей: {set.Sha256.Count}";

    internal async Task DownloadSignatures()
    {
        if (!Uri.TryCreate(SignatureAddress.Trim(), UriKind.Absolute, out var uri)) { Status = "Укажите HTTPS-адрес без учётных данных."; return; }
        await Install(SignatureSet.Download(uri, signatures.Version, closing.Token));
    }

    internal Task ImportSignatures(string file) => Install(SignatureSet.Import(file, signatures.Version, closing.Token));

    void ChooseSignatures()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "База сигнатур (*.json)|*.json|Все файлы|*.*" };
        if (dialog.ShowDialog() == true) _ = ImportSignatures(dialog.FileName);
    }

    async Task Install(Task<SignatureSet> update)
    {
        try
        {
            signatures = await update;
            SignatureStatus = Describe(signatures);
            Status = "База сигнатур обновлена";
        }
        catch (Exception ex) { Status = ex.Message; }
    }

    async Task WatchTraffic()
    {
        while (await traffic.WaitForNextTickAsync())
        {
            try
            {
                Adapters = ReadAdapters();
                AppTraffic = await ReadAppTraffic();
                TrafficStatus = "";
            }
            catch (Exception ex) { TrafficStatus = "Трафик недоступен: " + ex.Message; }
        }
    }

    /// <summary>
    /// Rates come from the change of each adapter's counters since the previous tick.
    /// </summary>
    List<TrafficRow> ReadAdapters()
    {
        var now = Stopwatch.GetTimestamp();
        var seconds = Stopwatch.GetElapsedTime(lastTick, now).TotalSeconds;
        lastTick = now;
        var rows = new List<TrafficRow>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            var statistics = adapter.GetIPStatistics();
            var (received, sent) = (statistics.BytesReceived, statistics.BytesSent);
            var (download, upload) = totals.TryGetValue(adapter.Id, out var last)
                ? ((received - last.Received) / seconds, (sent - last.Sent) / seconds) : (0, 0);
            totals[adapter.Id] = (received, sent);
            rows.Add(new(adapter.Name, adapter.OperationalStatus == OperationalStatus.Up ? "Подключён" : "Отключён",
                FormatBytes(received), FormatBytes(sent), FormatBytes(download) + "/с", FormatBytes(upload) + "/с"));
        }
        return rows;
    }

    /// <summary>
    /// Usage per application and connection profile since the system started.
    /// </summary>
    static async Task<List<AppTrafficRow>> ReadAppTraffic()
    {
        // Without Windows the profile API cannot start, and the failure shows as the traffic status.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("учёт по приложениям есть только в Windows");
        var rows = new List<AppTrafficRow>();
        var states = new NetworkUsageStates { Roaming = TriStates.DoNotCare, Shared = TriStates.DoNotCare };
        var now = DateTimeOffset.Now;
        foreach (var profile in NetworkInformation.GetConnectionProfiles())
            foreach (var usage in await profile.GetAttributedNetworkUsageAsync(now - TimeSpan.FromMilliseconds(Environment.TickCount64), now, states))
                rows.Add(new(string.IsNullOrEmpty(usage.AttributionName) ? usage.AttributionId : usage.AttributionName,
                    profile.ProfileName, usage.BytesReceived, usage.BytesSent));
        return rows.OrderByDescending(row => row.TotalBytes).ToList();
    }

    public static string FormatBytes(double bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        var unit = 0;
        for (; bytes >= 1024 && unit < units.Length - 1; unit++) bytes /= 1024;
        return $"{bytes:0.#} {units[unit]}";
    }

    public void Dispose()
    {
        closing.Cancel();
        traffic.Dispose();
    }

    sealed class Command(Action run) : ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
