/*
 * The built-in Rust cheat indicators: terms looked for, case-insensitively, in a finding's name
 * and detail, and cheat-site domains matched against the hosts of the web addresses it holds.
 */
namespace FlowMonitor;

internal static class RustIndicators
{
    static readonly string[] Terms = ["aimbot", "wallhack", "triggerbot", "norecoil", "no-recoil", "silentaim", "spoofer", "injector", "cheat", "rusthack"];
    static readonly string[] Sites = ["unknowncheats.me", "mpgh.net", "elitepvpers.com", "guidedhacking.com"];

    internal static string[] MatchedTerms(Finding finding) => Terms.Where(term =>
        finding.Name.Contains(term, StringComparison.OrdinalIgnoreCase) || finding.Detail.Contains(term, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// A site is listed for a record when one of its http or https addresses has the site's host
    /// or a subdomain of it, so "forum.mpgh.net" names mpgh.net and "notmpgh.net" does not.
    /// </summary>
    internal static string[] ListedSites(Finding finding) =>
        (finding.Name + " " + finding.Detail).Split([' ', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Select(text => Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri.IdnHost : "")
            .SelectMany(host => Sites.Where(site => host.Equals(site, StringComparison.OrdinalIgnoreCase) ||
                host.EndsWith("." + site, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
}
