/*
 * Embeds a mixer console in a scrollable settings pane and routes its edits to the host callbacks.
 * Input gain and mute changes from the console go through ChangeInput, which forwards them, starts
 * recognition when an input is unmuted while idle, or stops it when the last recognizing input is
 * muted. Committed edits restart a 300 ms timer, and when it fires the configuration is serialized
 * to JSON and handed to apply only if it differs from the last applied one. Status, load and
 * visibility changes drive a refresh pump that redraws meters periodically only while the control
 * is observed and the context is current. Hiding, unloading or disposing flushes pending edits
 * first.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalreLia.Audio.Mixer;
using ZalreLia.UI.Shared;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

/// <summary>MixerStatusModelの限られた変更だけを受けてUIを更新するコントローラー（認識・言語設定 > 入力）。</summary>
internal sealed class MixerControlView : UserControl, IDisposable
{
    private readonly MixerStatusModel status;
    private readonly MixerUiRefreshPump pump;
    private readonly Func<MixerAudioRuntime?> runtime;
    private readonly Func<bool> busy;
    private readonly Func<bool> contextCurrent;
    private readonly Func<bool> canStart;
    private readonly Func<bool> isPresented;
    private readonly Func<bool> reconfiguring;
    private readonly Action<MixerConfiguration> apply;
    private readonly Action? toggleRecognition;
    private readonly Action<int, double, bool>? inputAudioChanged;
    private bool disposed;
    /// <summary>
    /// Set only while ChangeInput applies and starts recognition, so that a Refresh during that
    /// window does not clear recognition selections before recognition is running.
    /// </summary>
    private bool startingInput;
    /// <summary>
    /// True while Apply runs, so that SettingsCommitted raised during an apply does not queue
    /// another one.
    /// </summary>
    private bool applying;
    /// <summary>
    /// Set by every committed edit and cleared by a successful Apply or by a context change;
    /// FlushSettingsCore does nothing while it is false.
    /// </summary>
    private bool settingsDirty;
    private readonly DispatcherTimer autoApplyTimer;
    /// <summary>
    /// JSON of the last configuration handed to apply (or seeded at construction), compared in
    /// Apply to skip calls when nothing changed.
    /// </summary>
    private string appliedFingerprint = "";
    internal MixerSettingsView View { get; }
    internal MixerConsoleView Console { get; }
    internal int Refreshes { get; private set; }
    /// <summary>
    /// The default presentation check is IsLoaded &amp;&amp; IsVisible.
    /// </summary>
    internal bool Observing => !disposed && isPresented();
    public MixerConfiguration? Result { get; private set; }

    public MixerControlView(MixerConfiguration current, IReadOnlyList<MixerEndpoint> capture,
        IReadOnlyList<MixerEndpoint> render, MixerStatusModel status, Func<MixerAudioRuntime?> runtime,
        Func<bool>? busy, Action<MixerConfiguration>? apply, Action? toggleRecognition,
        Action<int, double, bool>? audioChanged, Action<MixerCrosstalkMode>? crosstalkChanged,
        Func<bool>? contextCurrent = null, Func<bool>? canStart = null, bool embedded = false,
        Func<bool>? isPresented = null, Func<bool, int?, MixerLanguageSelection>? chooseLanguage = null,
        Func<bool, int?>? commonLanguage = null, Func<FrameworkElement, Action, bool>? showAudioSettings = null,
        Func<(IReadOnlyList<MixerEndpoint> Input, IReadOnlyList<MixerEndpoint> Output)>? refreshEndpoints = null,
        Func<bool>? reconfiguring = null,
        Func<IReadOnlyList<MixerParticipantChoice>>? participants = null)
    {
        this.status = status ?? new();
        this.runtime = runtime;
        this.busy = busy;
        this.apply = apply!;
        this.toggleRecognition = toggleRecognition;
        this.inputAudioChanged = audioChanged;
        this.contextCurrent = contextCurrent ?? (() => true);
        this.canStart = canStart ?? (() => true);
        this.reconfiguring = reconfiguring ?? (() => false);
        this.isPresented = isPresented ?? (() => IsLoaded && IsVisible);
        // A model that already has inputs is kept as is; only an empty one is configured from
        // current.
        if (this.status.Inputs.Count == 0) this.status.Configure(current);
        Console = new(current, capture, render, ChangeInput, embedded: true,
            crosstalkChanged: crosstalkChanged,
            chooseSpeakerIcon: value => MixerSpeakerIconPicker.Pick(Window.GetWindow(this), value),
            chooseLanguage: chooseLanguage ?? ((translation, value) => MixerLanguagePicker.Pick(Window.GetWindow(this), translation, value)),
            commonLanguage: commonLanguage,
            showAudioSettings: showAudioSettings ?? ((content, validate) => MixerAudioSettingsDialog.Show(Window.GetWindow(this), content, validate)),
            refreshEndpoints: refreshEndpoints,
            chooseIcon: value => MixerBuiltInIconPicker.Pick(Window.GetWindow(this), value),
            participants: participants);
        // With a recognition toggle but nothing running, recognition selections start cleared.
        if (toggleRecognition is not null && !(busy?.Invoke() ?? this.status.Running)) Console.ClearRecognition();
        this.View = new(Console);
        Content = View;
        Console.CompactLayout(embedded);
        if (embedded)
        {
            View.CaptionClose.Visibility = Visibility.Collapsed;
            View.CaptionClose.IsCancel = false;
            View.CornerRadius = new(0);
            View.BorderThickness = new(0);
        }
        // Each commit stops and restarts this timer, so only a pause of 300 ms fires it: commits
        // at 0, 200 and 450 ms give a single tick at 750 ms.
        autoApplyTimer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(300) };
        autoApplyTimer.Tick += OnAutoApply;
        // Seeding the fingerprint means an untouched console never calls apply.
        try { appliedFingerprint = JsonSerializer.Serialize(Console.GetConfiguration()); }
        catch (ArgumentException) { }
        Console.SettingsCommitted += QueueAutoApply;
        if (embedded)
        {
            // 認識・言語同様の独立ウインドウではない領域へ埋め込む。高さの既定（プレビュー相当）へ縮めず、最小高さを確保して縦スクロールで収容する。
            var content = (FrameworkElement)Content;
            // The view is detached before wrapping because a WPF element can have only one parent.
            Content = null;
            content.MinHeight = 510;
            Content = new ScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
        }
        pump = new(Dispatcher, Refresh, RenderMeters);
        this.status.PropertyChanged += OnStatus;
        Loaded += OnVisibility;
        Unloaded += OnVisibility;
        IsVisibleChanged += OnVisible;
        SizeChanged += OnSizeChanged;
        View.SizeChanged += OnInnerSizeChanged;
    }

    /// <summary>
    /// A changed context throws OperationCanceledException, which is swallowed silently.
    /// ArgumentException messages show inline, and any other failure clears the inline error and
    /// shows a snackbar. Refresh runs after every outcome unless disposed.
    /// </summary>
    private void Execute(Action action)
    {
        if (disposed) return;
        try
        {
            if (!contextCurrent()) throw new OperationCanceledException("会議またはユーザーが変更されました。");
            action();
        }
        catch (ArgumentException error) { View.Error.Text = error.Message; }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            View.Error.Text = "";
            AppSnackbarService.Show(error.Message, Window.GetWindow(this), Wpf.Ui.Controls.ControlAppearance.Light);
        }
        Refresh();
    }


    private void ChangeInput(int slot, double gain, bool muted) => Execute(() =>
    {
        var active = busy?.Invoke() ?? status.Running;
        if (toggleRecognition is null)
            inputAudioChanged?.Invoke(Console.UiSlotForInput(slot), gain, muted);
        else if (!active)
        {
            // Muting while idle changes nothing; Execute still refreshes.
            if (muted) return;
            if (!canStart()) throw new InvalidOperationException("会議一覧から会議を開いてから認識をONにしてください。");
            startingInput = true;
            try
            {
                // Devices must be connected before starting. If Apply throws, toggleRecognition is
                // skipped, and finally resets startingInput either way.
                Apply(true);
                toggleRecognition();
            }
            finally { startingInput = false; }
        }
        else
        {
            inputAudioChanged?.Invoke(Console.UiSlotForInput(slot), gain, muted);
            // Recognition is running on this path, so the toggle stops it once the last
            // recognizing input is muted, provided the context is still current and the runtime is
            // active or reconfiguring.
            if (muted && Console.RecognitionCount == 0 && contextCurrent() && (busy?.Invoke() ?? status.Running) && (runtime?.Invoke()?.Active == true || reconfiguring()))
                toggleRecognition();
        }
    });

    private void QueueAutoApply()
    {
        if (disposed || applying) return;
        settingsDirty = true;
        autoApplyTimer.Stop();
        autoApplyTimer.Start();
    }
    private void OnAutoApply(object? sender, EventArgs args)
    {
        autoApplyTimer.Stop();
        // While text is still uncommitted the tick does nothing; settingsDirty stays set for the
        // next commit or flush.
        if (!Console.HasUncommittedText) FlushSettingsCore();
    }
    internal void FlushPendingSettings()
    {
        if (disposed) return;
        // Committing may raise SettingsCommitted, which restarts the timer; stopping it next
        // avoids a second apply.
        Console.CommitPendingEdits();
        autoApplyTimer.Stop();
        if (!Console.HasUncommittedText) FlushSettingsCore();
    }
    private void FlushSettingsCore()
    {
        if (!settingsDirty) return;
        if (!contextCurrent())
        {
            // Edits from a previous meeting or user are discarded rather than applied to the new
            // one.
            settingsDirty = false;
            autoApplyTimer.Stop();
            return;
        }
        Execute(Apply);
    }
    private void Apply() => Apply(false);
    private void Apply(bool requireConnectedDevices)
    {
        // If GetConfiguration or apply throws, Result, the fingerprint and settingsDirty stay
        // unchanged, so the edit remains pending.
        var configuration = Console.GetConfiguration(requireConnectedDevices);
        var fingerprint = JsonSerializer.Serialize(configuration);
        applying = true;
        try
        {
            if (fingerprint != appliedFingerprint) apply?.Invoke(configuration);
            // Result and the fingerprint are updated even when apply was skipped as unchanged.
            Result = configuration;
            appliedFingerprint = fingerprint;
            settingsDirty = false;
            autoApplyTimer.Stop();
            View.Error.Text = "";
        }
        finally { applying = false; }
    }

    private void OnStatus(object? sender, PropertyChangedEventArgs args) { if (Observing) pump.Request(); }
    /// <summary>
    /// Handles both Loaded and Unloaded; only unloading flushes pending edits.
    /// </summary>
    private void OnVisibility(object? sender, RoutedEventArgs args) { if (!IsLoaded) FlushPendingSettings(); Observe(); }
    private void OnVisible(object? sender, DependencyPropertyChangedEventArgs args)
    {
        if (!IsVisible) FlushPendingSettings();
        Observe();
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs args) => FitHeight();
    private void OnInnerSizeChanged(object? sender, SizeChangedEventArgs args) => FitHeight();
    /// <summary>
    /// Gives the console the control height minus the chrome View adds around it: with heights 600,
    /// 700 and 620, the chrome is 80 and the console fits 520.
    /// </summary>
    private void FitHeight()
    {
        if (ActualHeight > 0 && View.ActualHeight > 0)
            Console.FitContentHeight(ActualHeight - (View.ActualHeight - Console.ActualHeight));
    }

    private void Observe()
    {
        if (Observing)
            pump.Request();
        else
        {
            pump.Suspend();
            Console.RefreshMeters();
        }
    }

    /// <summary>
    /// Once unobserved or out of context, the pump stops and the meters are redrawn without runtime
    /// data.
    /// </summary>
    private void RenderMeters(TimeSpan elapsed)
    {
        if (!Observing || !contextCurrent())
        {
            pump.Suspend();
            Console.RefreshMeters();
            return;
        }
        Console.RefreshMeters(runtime?.Invoke(), elapsed);
    }

    internal void Refresh()
    {
        if (disposed) return;
        var active = busy?.Invoke() ?? status.Running;
        var audio = runtime?.Invoke();
        var observing = Observing && contextCurrent();
        // startingInput keeps selections while an unmute is starting recognition.
        if (toggleRecognition is not null && !active && !startingInput) Console.ClearRecognition();
        Console.Refresh(status, audio, active, observing && audio?.Active == true);
        // Without a toggle handler the buttons need only a current context. While running they
        // stay enabled only if the runtime is active or reconfiguring, and while idle only if
        // canStart allows it.
        Console.RecognitionAvailable(contextCurrent() && (toggleRecognition is null ||
            (active ? audio?.Active == true || reconfiguring() : canStart())));
        // Periodic redraws run only while observed, current, and either running or with an active
        // runtime.
        pump.SetPeriodic(observing && (active || audio?.Active == true));
        Refreshes++;
    }
    internal void SelectDisplayMode(MixerDisplayMode mode)
    {
        if (disposed || !contextCurrent()) return;
        Console.SetDisplayMode(mode);
        // Flushing right away applies the mode change without waiting for the timer.
        FlushPendingSettings();
    }
    internal void TestApply() => Execute(Apply);
    internal void TestToggle()
    {
        var button = Console.RecognitionButtons.FirstOrDefault(value => value.IsEnabled);
        // An unset IsChecked counts as false, so the first enabled button becomes checked.
        if (button is not null) button.IsChecked = !(button.IsChecked ?? false);
    }
    internal bool Periodic => pump.Periodic;
    internal bool Rendering => pump.Rendering;
    internal void RenderFrame(TimeSpan time) => pump.RenderFrame(time);
    internal void UpdatePresentation() => Observe();

    public void Dispose()
    {
        if (disposed) return;
        // Flushing must come before disposed is set, because FlushPendingSettings and Execute
        // return early once it is true.
        FlushPendingSettings();
        disposed = true;
        Console.SettingsCommitted -= QueueAutoApply;
        autoApplyTimer.Stop();
        autoApplyTimer.Tick -= OnAutoApply;
        status.PropertyChanged -= OnStatus;
        Loaded -= OnVisibility;
        Unloaded -= OnVisibility;
        IsVisibleChanged -= OnVisible;
        SizeChanged -= OnSizeChanged;
        View.SizeChanged -= OnInnerSizeChanged;
        pump.Dispose();
    }
}
