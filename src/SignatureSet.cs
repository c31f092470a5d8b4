/*
 * Holds a fingerprint table that maps SHA-256 hex strings to names, together with a version
 * number. Load reads the table from a cache file under local application data. Download and Import
 * each read at most 4,000,000 bytes, and both pass the bytes to Install. Install validates the
 * bytes through Parse, refuses any version lower than the one already present, and then replaces
 * the cache through a temporary file.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlowMonitor;

internal sealed record SignatureSet(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("sha256")] Dictionary<string,string> Sha256)
{
    /// <summary>
    /// Rejecting duplicate JSON properties makes a payload that repeats a key fail to parse instead
    /// of keeping one of the values.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web){AllowDuplicateProperties=false};
    static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FlowMonitor");
    static readonly string Cache=Path.Combine(Folder,"signatures.json");
    /// <summary>
    /// Version 0 sits below the minimum of 1 that Parse accepts, so any valid file outranks this
    /// empty fallback.
    /// </summary>
    internal static SignatureSet Empty{get;}=new(0,new(StringComparer.OrdinalIgnoreCase));
    const int MaximumBytes=4_000_000;
    /// <summary>
    /// A corrupt or invalid cache file throws from Parse rather than falling back to Empty.
    /// </summary>
    internal static SignatureSet Load()=>File.Exists(Cache)?Parse(File.ReadAllBytes(Cache)):Empty;
    internal static async Task<SignatureSet> Download(Uri uri,int installedVersion,CancellationToken token)
    {
        if(uri.Scheme!=Uri.UriSchemeHttps||uri.UserInfo.Length!=0) throw new InvalidDataException("Укажите HTTPS-адрес без учётных данных.");
        // Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of
        // leading to another host.
        using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});
        // The 30-second limit covers the whole download, and the caller's token can still cancel
        // it earlier.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // Reading headers first lets the body be streamed and capped below, instead of buffered
        // whole.
        using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        response.EnsureSuccessStatusCode();
        await using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
        using var body=new MemoryStream();
        var buffer=new byte[16*1024];int read;
        while((read=await stream.ReadAsync(buffer,timeout.Token))>0)
        {
            // For example, 3,990,000 bytes already held plus a 16,384-byte chunk makes 4,006,384,
            // which is rejected before the chunk is written.
            if(body.Length+read>MaximumBytes) throw new InvalidDataException("База превышает 4 МБ.");
            body.Write(buffer,0,read);
        }
        return await Install(body.ToArray(),installedVersion,timeout.Token);
    }
    internal static async Task<SignatureSet> Import(string file,int installedVersion,CancellationToken token)
    {
        await using var input=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(input.Length>MaximumBytes) throw new InvalidDataException("База превышает 4 МБ.");
        // The cast is in range because the length was capped at 4,000,000 just above.
        var bytes=new byte[(int)input.Length];
        await input.ReadExactlyAsync(bytes,token);
        return await Install(bytes,installedVersion,token);
    }
    static async Task<SignatureSet> Install(byte[] bytes,int installedVersion,CancellationToken token)
    {
        var update=Parse(bytes);
        Directory.CreateDirectory(Folder);
        // The exclusive lock serializes installs, so a second concurrent install fails to open the
        // lock file. It also makes the version check and the file replacement act as one step.
        using var updateLock=new FileStream(Path.Combine(Folder,"signatures.lock"),FileMode.OpenOrCreate,FileAccess.Write,FileShare.None);
        // An equal version is accepted. For example, with installed 5 and cached 7, an update at
        // version 6 is rejected and one at version 7 passes.
        if(update.Version<Math.Max(installedVersion,Load().Version))
            throw new InvalidDataException("Версия базы ниже установленной.");
        var temporary=Path.Combine(Folder,Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary,bytes,token);
            token.ThrowIfCancellationRequested();
            File.Move(temporary,Cache,true);
        }
        finally{File.Delete(temporary);}
        return update;
    }
    static SignatureSet Parse(byte[] bytes)
    {
        if(bytes.Length>MaximumBytes) throw new InvalidDataException("База превышает 4 МБ.");
        var value=JsonSerializer.Deserialize<SignatureSet>(bytes,JsonOptions);
        if(value is null||value.Version<1||value.Sha256 is null||value.Sha256.Count==0)
            throw new InvalidDataException("Требуется версия и непустая таблица SHA-256.");
        // The table is rebuilt with a case-insensitive comparer, so "AB…" and "ab…" count as
        // duplicates and are rejected by TryAdd.
        var checkedHashes=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        foreach(var (hash,name) in value.Sha256)
        {
            if(!IsHash(hash)||string.IsNullOrWhiteSpace(name)||name.Length>200||!checkedHashes.TryAdd(hash,name))
                throw new InvalidDataException("Неверная запись SHA-256 в базе сигнатур.");
        }
        return new(value.Version,checkedHashes);
    }
    /// <summary>
    /// The check requires exactly 64 hex characters of either case, which is the hex length of a
    /// 32-byte SHA-256 digest.
    /// </summary>
    internal static bool IsHash(string value)=>value.Length==64&&value.All(Uri.IsHexDigit);
}
