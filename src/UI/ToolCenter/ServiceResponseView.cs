/*
 * Supplies localized text and renders the panel content: live median delay, health and trend for
 * recognition and the streaming connection, plus the manual recognition test. The view paints the
 * shared snapshot when it is built; after that, callers push new snapshots through Update, the
 * stream state through SetPanelStreamOpen and manual test progress through SetManualState. It
 * never runs a test itself. It raises ManualTestRequested whenever the test button is clicked,
 * whether the button reads start, retry or cancel, and raises CloseRequested for its close button.
 * The tab order and selection decide which of the two content areas is visible.
 */
using System.Windows.Controls;
using ZalreLia.Services.Networking;

namespace ZalreLia.UI.ToolCenter;

public static class ServiceResponseText
{
    /// <summary>
    /// Looks the key up with the prefix "ServiceResponse". A missing resource returns the bare key,
    /// for example "Slow", so the caller never gets null. Each property repeats the lookup on every
    /// read.
    /// </summary>
    public static string Get(string key) =>
        ZalreLia.Properties.Resources.ResourceManager.GetString(
            "ServiceResponse" + key, ZalreLia.Properties.Resources.Culture) ?? key;
    public static string ManualTitle => Get("ManualTitle");
    public static string ManualStart => Get("ManualStart");
    public static string ManualCaption => Get("ManualCaption");
    public static string ManualMetricHint => Get("ManualMetricHint");
    public static string WebSocket => Get("WebSocket");
    public static string WebSocketHint => Get("WebSocketHint");
    public static string LiveHint => Get("LiveHint");
    public static string Details => Get("Details");
    public static string Title => Get("Title");
    public static string Description => Get("Description");
    public static string Features => Get("Features");
    public static string Live => Get("Live");
    public static string Window => Get("Window");
    public static string Recognition => Get("Recognition");
    public static string RecognitionCaption => Get("RecognitionCaption");
    public static string MeetingCaption => Get("MeetingCaption");
    public static string Meeting => Get("Meeting");
    public static string EstimatedMedian => Get("EstimatedMedian");
    public static string Median => Get("Median");
    public static string RecognitionHint => Get("RecognitionHint");
    public static string MeetingHint => Get("MeetingHint");
    public static string Scope => Get("Scope");
    public static string Passive => Get("Passive");
    public static string Samples => Get("Samples");
    public static string Updated => Get("Updated");
    public static string Inactive => Get("Inactive");
    public static string Waiting => Get("Waiting");
    public static string Idle => Get("Idle");
    public static string Normal => Get("Normal");
    public static string Slow => Get("Slow");
    public static string Interrupted => Get("Interrupted");
    public static string Close => Get("Close");
    public static string Thresholds => Get("Thresholds");
}

public partial class ServiceResponseView : UserControl
{
    /// <summary>
    /// Nullable so that the first call always rebuilds the tabs, even when it passes false.
    /// </summary>
    private bool? panelStreamOpen;
    private bool reorderingTabs;
    private bool manualRunning;
    public event EventHandler? CloseRequested;
    internal event EventHandler? ManualTestRequested;
    private void ManualTest_Click(object sender, System.Windows.RoutedEventArgs e) => ManualTestRequested?.Invoke(this, EventArgs.Empty);

    internal void SetPanelStreamOpen(bool open)
    {
        if (panelStreamOpen == open) return;
        panelStreamOpen = open;
        var selected = TabStrip.SelectedItem;
        // Clear, Add and the new selection all raise SelectionChanged. The flag mutes those events
        // so UpdateTabContent runs once afterwards, and finally resets the flag even if something
        // throws.
        reorderingTabs = true;
        try {
            TabStrip.Items.Clear();
            // The tab that matches the stream state comes first: Live when the stream is open,
            // Manual when it is closed.
            TabStrip.Items.Add(open ? LiveTab : ManualTab);
            TabStrip.Items.Add(open ? ManualTab : LiveTab);
            // While a test is running, the earlier selection is kept (or Manual if there was
            // none), so a rebuild does not pull the user off the test. Otherwise the first tab is
            // selected.
            TabStrip.SelectedItem = manualRunning ? selected ?? ManualTab : open ? LiveTab : ManualTab;
        }
        finally { reorderingTabs = false; }
        UpdateTabContent();
    }
    private void Tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so events raised by anything other than TabStrip are
        // ignored.
        if (e.Source != TabStrip || reorderingTabs) return;
        UpdateTabContent();
    }
    private void UpdateTabContent()
    {
        // Guards against running before the content elements are assigned.
        if (LiveContent is null || ManualContent is null) return;
        // Any state other than Live selected, including no selection, shows the manual content.
        var live = LiveTab.IsSelected;
        LiveContent.Visibility = live ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ManualContent.Visibility = live ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
    internal void SetManualState(bool running, string status, RecognitionTestReport? report = null)
    {
        static string Ms(double? value) => value?.ToString("0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";
        // True only on the change from idle to running. The Manual tab is forced only then, so the
        // user can switch tabs during a test.
        var started = running && !manualRunning;
        manualRunning = running;
        if (started) ManualTab.IsSelected = true;
        ManualTestButton.Content = ServiceResponseText.Get(running ? "ManualCancel" : report is null ? "ManualStart" : "ManualRetry");
        // The automation name is set once in XAML, so it is updated to match the new button label.
        System.Windows.Automation.AutomationProperties.SetName(ManualTestButton, (string)ManualTestButton.Content);
        ManualStatus.Text = status;
        // The status line is shown only until a report exists; after that the summary replaces it.
        ManualStatus.Visibility = report is null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        ManualRecognitionValue.Text = Ms(report?.ResponseMilliseconds);
        bool allFailed = report is not null && (report.SuccessCount == 0 || report.ResponseMilliseconds is null);
        bool partial = report is not null && report.SuccessCount < report.Rounds.Count;
        // No report gives Inactive. No success or no median gives Interrupted. Any failed round
        // gives Slow whatever the time: for example, 3 rounds with 2 successes is partial. Only
        // then do thresholds apply. The .Value is reached only when the median is non-null,
        // because allFailed covers the null case.
        var health = report is null ? ResponseHealth.Inactive : allFailed ? ResponseHealth.Interrupted
            : partial ? ResponseHealth.Slow : ServiceResponseMonitor.LatencyHealth(report.ResponseMilliseconds.Value, true);
        ManualRecognitionStatus.Text = report is null ? ServiceResponseText.Get(running ? "ManualMeasuring" : "ManualNotMeasured")
            : allFailed ? ServiceResponseText.Get("ManualFailed") : partial ? ServiceResponseText.Get("ManualPartial") : Status(health);
        ManualRecognitionStatus.Foreground = Color(health);
        ManualRecognitionStatus.ToolTip = ServiceResponseText.Thresholds;
        ManualRecognitionSummary.Text = report is null ? string.Empty
            : string.Format(ServiceResponseText.Get("ManualCompleted"), report.SuccessCount);
        // Each distinct failure kind appears once, looked up as "Manual" plus its enum name. For
        // example, failures A, A and B append " · A-text / B-text".
        var failures = report?.Rounds.Where(r => r.Failure != RecognitionTestFailure.None)
            .Select(r => r.Failure).Distinct().ToArray();
        if (failures is { Length: > 0 })
            ManualRecognitionSummary.Text += " · " + string.Join(" / ", failures.Select(f =>
                ServiceResponseText.Get("Manual" + f)));
        // A null report makes the lifted comparison false, so the details stay hidden until at
        // least one round succeeds.
        ManualDetails.Visibility = ManualMetrics.Visibility = report?.SuccessCount > 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (report is null) ManualDetails.IsExpanded = false;
        ManualMetrics.Text = report is null ? string.Empty : string.Format(
            ServiceResponseText.Get("ManualDetailsFormat"), Ms(report.FirstMilliseconds), Ms(report.FinalMilliseconds));
    }

    private void Close_Click(object sender, System.Windows.RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    public ServiceResponseView()
    {
        InitializeComponent();
        // Paints the current shared snapshot so the panel is not empty before the first Update.
        Update(ServiceResponseMonitor.Shared.Snapshot());
    }

    internal void Update(ServiceResponseSnapshot snapshot)
    {
        Apply(snapshot.Recognition, RecognitionValue, RecognitionStatus, RecognitionSamples, RecognitionTrend);
        Apply(snapshot.WebSocket, WebSocketValue, WebSocketStatus, WebSocketSamples, WebSocketTrend);
    }

    /// <summary>
    /// Inactive, Idle and Interrupted, or a missing median, show a dash. Any other value is rounded
    /// to whole milliseconds in the current culture.
    /// </summary>
    internal static string Value(ResponseMetricSnapshot metric) =>
        metric.Health is ResponseHealth.Inactive or ResponseHealth.Idle or ResponseHealth.Interrupted ||
        metric.MedianMilliseconds is not { } value ? "—"
        : value.ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    internal static string Status(ResponseHealth health) => ServiceResponseText.Get(health.ToString());

    /// <summary>
    /// States not listed, such as Inactive, Idle or Waiting, are gray. A new brush is created on
    /// every call.
    /// </summary>
    internal static System.Windows.Media.Brush Color(ResponseHealth health) => new System.Windows.Media.SolidColorBrush(
        health switch {
            ResponseHealth.Normal => System.Windows.Media.Color.FromRgb(22, 134, 116),
            ResponseHealth.Slow => System.Windows.Media.Color.FromRgb(165, 100, 0),
            ResponseHealth.Interrupted => System.Windows.Media.Color.FromRgb(180, 65, 65),
            _ => System.Windows.Media.Color.FromRgb(98, 113, 126),
        });

    private static void Apply(ResponseMetricSnapshot metric, TextBlock value, TextBlock status,
        TextBlock samples, System.Windows.Shapes.Polyline trend)
    {
        value.Text = Value(metric);
        status.Text = Status(metric.Health);
        status.Foreground = Color(metric.Health);
        status.ToolTip = ServiceResponseText.Thresholds;
        // The count uses every sample, while the trend draws only the last 30.
        samples.Text = string.Format(ServiceResponseText.Samples, metric.Samples.Length);
        if (metric.AgeSeconds is { } age) samples.Text += " · " + string.Format(ServiceResponseText.Updated, Math.Floor(age));
        var points = new System.Windows.Media.PointCollection();
        var shown = metric.Samples.TakeLast(30).ToArray();
        // At least two points are needed to draw a line; Idle gets an empty line.
        if (shown.Length > 1 && metric.Health != ResponseHealth.Idle) {
            // The ceiling is at least 1000 ms, otherwise 15 % above the peak. For example, a peak
            // of 2000 gives a ceiling of 2300, so the peak plots at y = 36 − 2000/2300·32 ≈ 8.2.
            // Five samples give x = 2, 27, 52, 77, 102.
            var ceiling = Math.Max(1000, shown.Max() * 1.15);
            for (var index = 0; index < shown.Length; index++) points.Add(new System.Windows.Point(
                2 + index * 100.0 / (shown.Length - 1), 36 - shown[index] / ceiling * 32));
        }
        // Assigning a new collection replaces the old line; an empty collection clears it.
        trend.Points = points;
    }
}
