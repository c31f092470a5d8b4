/*
 * Marks browser findings that name listed domains and produces trimmed source summaries. Reduce
 * keeps the text before the first source separator and replaces the rest with distinct http or
 * https origins. Mark first removes the file rows it added earlier, so rerunning it on the same
 * list does not stack them. It then upgrades matching browser rows and groups listed domains by
 * the local file each download record points to. Finally it appends one suspicious row per grouped
 * path that still exists. The two traffic records are plain table rows, and the per-application
 * one formats its byte counts through MonitorViewModel.FormatBytes.
 */
using System.IO;

namespace FlowMonitor;

internal static class BrowserOrigins
{
    // Browser records that name a listed domain are marked suspicious; each local file they
    // point to gets one row of its own.
    internal const string FileSource = "Файл загрузки";
    private const string Separator = " · Источник: ";

    internal static string Reduce(string detail)
    {
        // With no separator the detail is returned unchanged; otherwise everything before the
        // first separator is kept verbatim.
        var sourcesStart = detail.IndexOf(Separator, StringComparison.Ordinal);
        if (sourcesStart < 0) return detail;

        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in detail[(sourcesStart + Separator.Length)..].Split(Separator))
        {
            foreach (var candidate in source.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) continue;
                if (uri.Scheme is not ("http" or "https")) continue;
                try { origins.Add(uri.Scheme + "://" + uri.IdnHost); }
                catch (UriFormatException) { }
            }
        }
        // If no origin survives, the separator is dropped as well.
        return detail[..sourcesStart] + (origins.Count == 0 ? "" : Separator + string.Join(" ", origins));
    }

    internal static void Mark(List<Finding> rows, CancellationToken token)
    {
        rows.RemoveAll(r => r.IsBrowser && r.Source == FileSource);
        var matches = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < rows.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var record = rows[i];
            // Error rows are skipped, so they are neither upgraded nor matched to files.
            if (!record.IsBrowser || record.Level == Level.Error) continue;
            var domains = RustIndicators.ListedSites(record).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (domains.Length == 0) continue;
            // Only Info rows are upgraded; rows that are already suspicious keep their text but
            // still take part in file matching.
            if (record.Level == Level.Info)
                rows[i] = record with
                {
                    Level = Level.Suspicious,
                    Detail = record.Detail + " · Домен из базы: " + string.Join(", ", domains)
                };
            // Download records use their name as the path, and download-trace rows use the detail
            // before the first separator. Other browser rows have no file.
            var location = record.Detail.StartsWith("Загрузка UTC", StringComparison.Ordinal)
                ? record.Name
                : record.Source == "Следы загрузок"
                    ? record.Detail.Split(Separator, 2)[0]
                    : null;
            if (location == null) continue;
            var path = LocalPath(location);
            if (path == null) continue;
            // The dictionary ignores case when comparing paths, so several records pointing at one
            // file merge their domains into a single row.
            if (!matches.TryGetValue(path, out var pathDomains))
                matches[path] = pathDomains = new(StringComparer.OrdinalIgnoreCase);
            pathDomains.UnionWith(domains);
        }
        foreach (var (path, domains) in matches)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(path)) continue;
            var hosts = string.Join(" ", domains.Select(host => "https://" + host));
            // Domains are always written with an https prefix, whatever scheme the record used.
            rows.Add(new(Level.Suspicious, FileSource, Path.GetFileName(path),
                $"{path} · Совпадение по пути · Домены из базы: {hosts} · Содержимое не подтверждено") { IsBrowser = true });
        }
    }

    // A drive-letter path or file: URI resolved to a full path on a fixed or removable
    // drive; anything else, or a path that cannot be resolved, yields null.
    private static string? LocalPath(string value)
    {
        try
        {
            if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) &&
                Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
                value = uri.LocalPath;
            // Only rooted drive paths such as "C:\x" or "C:/x" pass. Relative paths, UNC paths and
            // any later colon are rejected.
            if (value.Length < 3 || !char.IsAsciiLetter(value[0]) || value[1] != ':' ||
                value[2] is not ('/' or '\\') || value.AsSpan(2).Contains(':')) return null;
            var full = Path.GetFullPath(value);
            // full[..3] is the drive root, such as "C:\".
            var drive = new DriveInfo(full[..3]).DriveType;
            return drive is DriveType.Removable or DriveType.Fixed ? full : null;
        }
        catch (Exception e) when (e is ArgumentException or IOException or
            UnauthorizedAccessException or NotSupportedException or UriFormatException)
        { return null; }
    }
}

// One row of the network adapter table: adapter, state, cumulative received/sent and the
// formatted download/upload rates.
public sealed record TrafficRow(
    string Adapter,
    string State,
    string Received,
    string Sent,
    string Download,
    string Upload);

// One row of the per-application traffic table. Received/Sent are kept as double byte
// counts; the displayed strings are formatted from them.
public sealed record AppTrafficRow(
    string App,
    string Profile,
    double ReceivedBytes,
    double SentBytes)
{
    public string Received => MonitorViewModel.FormatBytes(ReceivedBytes);
    public string Sent => MonitorViewModel.FormatBytes(SentBytes);
    public double TotalBytes => ReceivedBytes + SentBytes;
    public string Total => MonitorViewModel.FormatBytes(TotalBytes);
}
