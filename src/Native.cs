/*
 * Bridges to the native FlowCore scanner. Collect passes a module number and root to Scan, which
 * reports each result through a callback. The callback returns 0 on cancellation or failure and 1
 * otherwise. Exceptions raised in the callback are stored and rethrown after Scan returns, not
 * passed through native frames. SignatureBrushConverter picks a brush from a text prefix.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Data;

namespace FlowMonitor;

internal static class Native
{
    /// <summary>
    /// The string arguments are marshalled as UTF-16 to match the native signature.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int Callback(int level, string name, string detail);
    [DllImport("FlowCore.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern void Scan(int module, string root, Callback callback);

    internal static void Collect(int module, string source, string root, List<Finding> output, CancellationToken token,
        Func<string, string, bool>? inspect = null)
    {
        Exception? failure = null;
        Scan(module, root, (level, name, detail) =>
        {
            if (token.IsCancellationRequested) return 0;
            // Negative levels are skipped without adding a finding.
            if (level < 0) return 1;
            try
            {
                // Modules 10, 14 and 15 are the ones marked as browser findings below; their level
                // 0 details pass through BrowserOrigins.Reduce.
                if (level == 0 && module is 10 or 14 or 15) detail = BrowserOrigins.Reduce(detail);
                // Level 3 is always added as Verified; any other level is added as Suspicious
                // unless inspect returns false, and a null inspect keeps them all.
                if (level == 3 || inspect?.Invoke(name, detail) != false)
                    output.Add(new(level == 3 ? Level.Verified : Level.Suspicious, source, name, detail)
                    { IsBrowser = module is 10 or 14 or 15 });
                return 1;
            }
            catch (Exception ex)
            {
                failure = ex;
                return 0;
            }
        });
        // Cancellation takes precedence over a stored failure.
        token.ThrowIfCancellationRequested();
        if (failure is not null)
            throw new InvalidOperationException(failure.Message, failure);
    }
}

public sealed class SignatureBrushConverter : IValueConverter
{
    /// <summary>
    /// Text starting with "SHA-256 ·" gets SuccessBrush; anything else, including null or
    /// non-string values, gets WarningBrush.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        Application.Current.FindResource(value is string text && text.StartsWith("SHA-256 ·", StringComparison.Ordinal)
            ? "SuccessBrush"
            : "WarningBrush");

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
}
