/*
 * Runs a ten-second mouse-click timing test. Start clears state, restarts the stopwatch and
 * enables the pad. Each click stores the gap in milliseconds since the previous click's event
 * timestamp. A 100 ms timer updates progress and ends the test at 10 s, while losing focus aborts
 * it. The finish step computes the mean and standard deviation, looks for a repeating series
 * across all intervals and then in 20-interval windows, and shows one of four verdicts.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace FlowMonitor;

public partial class MouseTimingWindow : Window
{
    /// <summary>
    /// The timer only drives the progress display and the 10 s cutoff; click timing comes from the
    /// event timestamps.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Stopwatch clock = new();
    private readonly List<int> intervals = [];
    /// <summary>
    /// Null until the first click of a test, so n clicks give n − 1 intervals.
    /// </summary>
    private int? previous;

    public MouseTimingWindow()
    {
        InitializeComponent();
        timer.Tick += (_, _) =>
        {
            Elapsed.Value = clock.Elapsed.TotalSeconds;
            if (Elapsed.Value >= 10) FinishTest();
        };
        Deactivated += (_, _) =>
        {
            // Acts only while a test runs; an aborted test keeps its intervals but never evaluates
            // them.
            if (!timer.IsEnabled) return;
            timer.Stop();
            Start.IsEnabled = true;
            Pad.IsEnabled = false;
            Result.Text = "Тест прерван, потому что окно потеряло фокус.";
        };
        Closed += (_, _) => timer.Stop();
    }

    private void StartTest(object sender, RoutedEventArgs e)
    {
        intervals.Clear();
        Elapsed.Value = 0;
        clock.Restart();
        previous = null;
        Start.IsEnabled = false;
        Pad.IsEnabled = true;
        Result.Text = "Тест идёт · 0 кликов";
        timer.Start();
    }

    private void RecordClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks after 10 s that arrive before the next tick finishes the test are dropped.
        if (!timer.IsEnabled || clock.Elapsed.TotalSeconds >= 10) return;
        if (previous is int last) intervals.Add(e.Timestamp - last);
        previous = e.Timestamp;
        Result.Text = $"Тест идёт · {intervals.Count + 1} кликов";
    }

    /// <summary>
    /// Returns the smallest period p from 2 to min(8, n/5) for which at least 95% of values lie
    /// within 3 ms of the value p places earlier, or 0. Fewer than 20 values, or any value of 0 or
    /// less, also gives 0. Example: 20 values alternating 100 and 150 allow periods up to 4, and at
    /// p = 2 all 18 pairs match, so the result is 2.
    /// </summary>
    internal static int RepeatedPeriod(IReadOnlyList<int> values)
    {
        if (values.Count < 20 || values.Any(value => value <= 0)) return 0;
        for (var period = 2; period <= Math.Min(8, values.Count / 5); period++)
        {
            var matches = 0;
            for (var index = period; index < values.Count; index++)
                if (Math.Abs(values[index] - values[index - period]) <= 3) matches++;
            // With 20 values and p = 2 the threshold is 17.1, so 18 matches are needed.
            if (matches >= .95 * (values.Count - period)) return period;
        }
        return 0;
    }

    private void FinishTest()
    {
        timer.Stop();
        Pad.IsEnabled = false;
        Start.IsEnabled = true;
        if (intervals.Count < 20)
        {
            Result.Text = $"Интервалов: {intervals.Count}. Для оценки нужно минимум 20.";
            return;
        }
        double mean = intervals.Average();
        // Population deviation, since the squared differences are averaged over all n intervals.
        double deviation = Math.Sqrt(intervals.Average(interval => Math.Pow(interval - mean, 2)));
        int period = RepeatedPeriod(intervals);
        int segmentPeriod = 0;
        // Windows with a spread under 10 ms are skipped, because near-constant runs would match
        // every period without holding a true series.
        if (period == 0) for (int start = 0; start + 20 <= intervals.Count; start++)
        {
            var segment = intervals.GetRange(start, 20);
            if (segment.Max() - segment.Min() < 10) continue;
            segmentPeriod = RepeatedPeriod(segment);
            if (segmentPeriod > 0) break;
        }
        // Checked in order: high regularity (σ ≤ 3 and a mean between 0 and 300 ms) wins, a
        // full-length series counts only when σ > 3, and the partial-window series comes last.
        var summary = deviation <= 3 && mean is > 0 and < 300
            ? "Замечена высокая регулярность. Она сама по себе не подтверждает применение макроса."
            : period > 0 && deviation > 3
                ? $"Повторяется серия из {period} интервалов. Для вывода о макросе нужна дополнительная проверка."
                : segmentPeriod > 0
                    ? $"В части теста повторяется серия из {segmentPeriod} интервалов. Повторите тест для проверки."
                    : "Регулярность и повторяющиеся серии не обнаружены.";
        Result.Text = $"Интервалов: {intervals.Count} · средний: {mean:F1} мс · разброс (σ): {deviation:F1} мс\n{summary}";
    }
}
