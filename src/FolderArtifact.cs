/*
 * Turns a Finding into a folder artifact with separate timestamp and registry columns, and falls
 * back to the name, the label and the raw Detail when the finding is an error or its Detail cannot
 * be split.
 */
namespace FlowMonitor;

// One folder's artifacts, split from Finding.Detail: state, creation, modification and
// access times, the registry update time and the registry path. Error findings, or a
// Detail without exactly six lines, keep the name, the label and the raw Detail instead.
public sealed record FolderArtifact(
    string Path, string State, string Created, string Modified, string Accessed, string RegistryUpdated, string RegistryPath)
{
    internal static FolderArtifact FromFinding(Finding finding)
    {
        // A count of six caps the result at six parts, so any seventh or later line stays inside
        // the registry path.
        var parts = finding.Detail.Split('\n', 6);
        return finding.Level == Level.Error || parts.Length != 6
            ? new FolderArtifact(finding.Name, finding.Label, "", "", "", "", finding.Detail)
            : new FolderArtifact(finding.Name, parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);
    }
}
