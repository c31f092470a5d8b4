/*
 * Each test writes tab-separated text files named flowcore-N.txt or JSON signature bases into its
 * own temporary root, then drives MonitorViewModel or the static helpers and checks the rows each
 * result tab shows. The shared data folder holds the signature cache, so the constructor clears it
 * before every test; one test also restarts the model to check that an imported base is read back
 * from that cache.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using FlowMonitor;
using Xunit;

namespace FlowMonitor.Tests;

// The signature cache lives under local application data, which points at a temporary folder
// here; each test starts without a cache.
public sealed class MonitorTests : IDisposable
{
    /// <summary>
    /// Static, so one data folder is shared by every test in the class and is never deleted here.
    /// </summary>
    static readonly string Data = Directory.CreateTempSubdirectory("flowmonitor-data").FullName;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh root that Dispose
    /// removes.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("flowmonitor").FullName;

    /// <summary>
    /// Runs once, before any instance exists, so every model created by these tests resolves its
    /// data folder under Data.
    /// </summary>
    static MonitorTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);

    public MonitorTests()
    {
        if (Directory.Exists(Path.Combine(Data, "FlowMonitor"))) Directory.Delete(Path.Combine(Data, "FlowMonitor"), true);
    }

    public void Dispose() => Directory.Delete(root, true);

    string Write(string name, string text)
    {
        var path = Path.Combine(root, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The doubled braces are literal; Base(2, "\"abc\":\"short\"") writes base-2.json containing
    /// {"version":2,"sha256":{"abc":"short"}}.
    /// </summary>
    string Base(int version, string table) => Write($"base-{version}.json", $"{{\"version\":{version},\"sha256\":{{{table}}}}}");

    [Fact]
    public async Task CheckRunsEveryModuleThroughFlowCore()
    {
        var loader = Write("loader.bin", "payload");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("payload")));
        // Five rows go in, but tab 1 later lists only three of them while tab 3 counts all five.
        Write("flowcore-1.txt", $"2\t{loader}\tзапуск\n2\tC:\\Games\\AimBot.exe\tзапуск\n2\tC:\\notes.txt\tзапуск\n3\tC:\\signed.exe\tзапуск\n-1\tC:\\cheat.exe\tскрыто\n");
        // The third field holds literal backslash-n separators, not newlines; the assertions
        // expect the state, the last of the four dates, and the registry path with its doubled
        // backslash collapsed.
        Write("flowcore-2.txt", "2\tC:\\Rust\\cfg\tудалена\\n2026-01-01\\n2026-01-02\\n2026-01-03\\n2026-01-04\\nHKCU\\\\Shell\n");
        // Only the https origin should survive the reduction; the ftp address and the /rust path
        // are dropped.
        Write("flowcore-10.txt", "0\thttps://forum.mpgh.net/rust\tИстория · Источник: https://forum.mpgh.net/rust ftp://files.example\n");
        using var model = new MonitorViewModel();
        // The table maps the SHA-256 of "payload" to a name, so loader.bin becomes the Critical
        // row with HashMatch set.
        await model.ImportSignatures(Base(1, $"\"{hash}\":\"loader\""));
        Assert.StartsWith("SHA-256 · версия 1", model.SignatureStatus);

        await model.CheckRoots([root]);

        Assert.True(model.ShowResults);
        model.ResultTab = 1;
        Assert.Equal([loader, "C:\\Games\\AimBot.exe", "C:\\signed.exe"], model.Findings.Select(row => row.Name));
        // IndicatorWords ends in a space after "SHA-256".
        Assert.Equal((Level.Critical, true, "SHA-256 "), (model.Findings[0].Level, model.Findings[0].HashMatch, model.Findings[0].IndicatorWords));
        Assert.Equal(Level.Verified, model.Findings[2].Level);
        model.ResultTab = 2;
        var visit = Assert.Single(model.Findings);
        Assert.Equal("История · Источник: https://forum.mpgh.net", visit.Detail);
        var folder = Assert.Single(model.Folders);
        Assert.Equal(("удалена", "2026-01-04", "HKCU\\Shell"), (folder.State, folder.RegistryUpdated, folder.RegistryPath));
        // The Windows registry and Security log are not here, so the Rust part fails alone.
        model.ResultTab = 0;
        Assert.Equal(Level.Error, Assert.Single(model.Findings).Level);
        model.ResultTab = 3;
        Assert.Equal(5, model.Findings.Count);
    }

    [Fact]
    public async Task ShadowCopiesAddDownloadTracesToTheResults()
    {
        Write("flowcore-15.txt", "2\tsetup.exe\tC:\\Downloads\\setup.exe · Источник: https://www.unknowncheats.me/x\n");
        using var model = new MonitorViewModel();
        await model.ReadShadowCopies(root);
        model.ResultTab = 2;
        Assert.Equal("Следы загрузок", Assert.Single(model.Findings).Source);
    }

    [Fact]
    public async Task SignatureBaseRefusalsKeepTheInstalledBase()
    {
        using var model = new MonitorViewModel();
        Assert.Equal("База SHA-256 не загружена", model.SignatureStatus);
        // Plain http is refused before any download starts.
        model.SignatureAddress = "http://example.com/base.json";
        await model.DownloadSignatures();
        Assert.Equal("Укажите HTTPS-адрес без учётных данных.", model.Status);
        await model.ImportSignatures(Base(2, "\"abc\":\"short\""));
        Assert.Equal("Неверная запись SHA-256 в базе сигнатур.", model.Status);
        await model.ImportSignatures(Base(2, ""));
        Assert.Equal("Требуется версия и непустая таблица SHA-256.", model.Status);
        // Version 2 is installed; the later version 1 import is then refused and the status still
        // shows version 2 with one record.
        await model.ImportSignatures(Base(2, $"\"{new string('a', 64)}\":\"x\""));
        await model.ImportSignatures(Base(1, $"\"{new string('b', 64)}\":\"y\""));
        Assert.Equal("Версия базы ниже установленной.", model.Status);
        Assert.Equal("SHA-256 · версия 2 · записей: 1", model.SignatureStatus);
        // A new model reads the cached base, so both report the same status.
        using var restarted = new MonitorViewModel();
        Assert.Equal(model.SignatureStatus, restarted.SignatureStatus);
    }

    [Fact]
    public void BrowserMarkingUpgradesListedSitesOnce()
    {
        var rows = new List<Finding>
        {
            new(Level.Info, "История браузера", "https://notmpgh.net/", "") { IsBrowser = true },
            new(Level.Info, "История браузера", "https://forum.mpgh.net/", "Визит") { IsBrowser = true },
            new(Level.Info, "Следы программ", "https://mpgh.net/", ""),
        };
        BrowserOrigins.Mark(rows, default);
        // The second pass adds nothing: the forum row is already Suspicious, so its detail is not
        // extended again, and no download path exists for a file row.
        BrowserOrigins.Mark(rows, default);
        // notmpgh.net fails the host-or-subdomain rule, and the third row is not a browser row.
        Assert.Equal([Level.Info, Level.Suspicious, Level.Info], rows.Select(row => row.Level));
        Assert.Equal("Визит · Домен из базы: mpgh.net", rows[1].Detail);
    }

    [Fact]
    public void SteamSessionsListProgramsStartedAround()
    {
        var log = """
            [2026-12-01 12:00:00] AppID 252490 adding PID 100 as a tracked process
            [2026-12-01 12:00:05] AppID 252490 adding PID 101 as a tracked process
            [2026-12-01 13:00:00] Game process removed: AppID 252490 "Rust", Remove 252490 from running list
            [2026-11-01 10:00:00] AppID 252490 adding PID 90 as a tracked process
            """;
        // The cutoff of 15 November drops the PID 90 entry, leaving one session from 12:00.
        var sessions = RustSessions.ReadSteam(new StringReader(log), new DateTime(2026, 11, 15), default);
        Assert.Equal(new DateTime(2026, 12, 1, 12, 0, 0), Assert.Single(sessions).Start);
        RustSessions.Launch At(int hour, int minute, string image, string pid) => new(new DateTime(2026, 12, 1, hour, minute, 0), image, pid, true, "Security");
        var rows = new List<Finding>();
        RustSessions.Correlate(rows, sessions,
            [At(11, 55, "a.exe", "1"), At(12, 30, "b.exe", "2"), At(13, 5, "c.exe", "3"), At(13, 11, "d.exe", "4"),
             At(12, 0, "RustClient.exe", "5"), At(15, 0, "RustClient.exe", "6")], default);
        Assert.Equal(["Rust · сеанс", "Rust · до", "Rust · во время", "Rust · после", "Rust · сеанс"], rows.Select(row => row.Source));
        Assert.Equal("Windows · RustClient.exe", rows[4].Name);
    }

    [Fact]
    public async Task TrafficTableFillsFromAdapters()
    {
        // Steps are 1024: 1536 / 1024 = 1.5 KB and 3221225472 = 3 × 1024³ gives 3 GB.
        Assert.Equal(["512 B", "1.5 KB", "3 GB"], new[] { 512, 1536, 3221225472.0 }.Select(MonitorViewModel.FormatBytes));
        using var model = new MonitorViewModel();
        // Waits for the model's background refresh to fill the adapters before checking the table.
        await Task.Delay(1500);
        Assert.NotEmpty(model.Adapters);
        Assert.StartsWith("Трафик недоступен", model.TrafficStatus);
    }
}
