/*
 * Holds mixer and per-input status for WPF binding. Configure and Begin rebuild one
 * MixerInputStatus per configured input and increment Epoch; Begin returns that epoch, and
 * SetState, Notify, Fail and Stop ignore any older one, so late reports from a previous run cannot
 * alter the display. Statuses are matched across rebuilds by input identity, not position,
 * carrying over their last error. Overview shows the stop cause first, then a general error, then
 * the running state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices ;
namespace ZalreLia.Audio.Mixer;

internal sealed class MixerInputStatus : INotifyPropertyChanged
{
    public int Slot { get; }
    public int UiSlot { get; private set; }
    internal string InputKey { get; }
    public string Heading { get; private set; }
    public MixerInputState State { get; private set; }
    public string LastError { get; private set; } = string.Empty;
    public DateTime? LastErrorAt { get; private set; }
    public string StateText => State switch { MixerInputState.Starting => "開始中", MixerInputState.Recognizing => "認識中", MixerInputState.Reconnecting => "再接続中", MixerInputState.Stopped => "停止", MixerInputState.Failed => "障害", _ => "待機" };
    public string ErrorText => string.IsNullOrEmpty(LastError) ? "最終エラー: なし" : $"最終エラー ({LastErrorAt:HH:mm:ss}): {LastError}";
    public string Summary => $"{Heading} — {StateText}";
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// UiSlot falls back to the ordered slot; the heading counts from 1 and shows a negative
    /// ChannelIndex as an all-channel mix. A given previous status supplies the retained error and
    /// its time.
    /// </summary>
    internal MixerInputStatus(int slot, MixerInput input, MixerInputStatus previous) { Slot = slot; UiSlot = input.UiSlot ?? slot; InputKey = Key(input); Heading = $"入力{UiSlot + 1}: {input.SpeakerName} ({(input.Kind == MixerInputKind.RenderLoopback ? "内部音" : "マイク")} / {(input.ChannelIndex < 0 ? "全chミックス" : "ch " + (input.ChannelIndex + 1))})"; LastError = previous?.LastError ?? string.Empty; LastErrorAt = previous?.LastErrorAt; }
    internal void UpdateHeading(MixerInput input)
    {
        int uiSlot = input.UiSlot ?? Slot;
        if (UiSlot != uiSlot) { UiSlot = uiSlot; Changed(nameof(UiSlot)); }
        string heading = $"入力{uiSlot + 1}: {input.SpeakerName} ({(input.Kind == MixerInputKind.RenderLoopback ? "内部音" : "マイク")} / {(input.ChannelIndex < 0 ? "全chミックス" : "ch " + (input.ChannelIndex + 1))})";
        if (Heading == heading) return;
        Heading = heading; Changed(nameof(Heading)); Changed(nameof(Summary));
    }
    // The ordered device list is separate from speaker naming. Keep statuses attached
    // to the input identity so swapping a saved device assignment between rows does
    // not misreport which backend failed.
    internal static string Key(MixerInput input) => $"{input.Backend}:{input.Kind}:{input.EndpointId}:{input.ChannelIndex}";
    internal void SetState(MixerInputState state) { if (State == state) return; State = state; Changed(nameof(State)); Changed(nameof(StateText)); Changed(nameof(Summary)); }
    /// <summary>
    /// Blank errors are ignored so they cannot erase a retained one; long messages are cut to 2048
    /// characters and stamped in local time.
    /// </summary>
    internal void RecordError(string error) { if (string.IsNullOrWhiteSpace(error)) return; LastError = error.Length > 2048 ? error[..2048] : error; LastErrorAt = DateTime.Now; Changed(nameof(LastError)); Changed(nameof(LastErrorAt)); Changed(nameof(ErrorText)); }
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

internal sealed class MixerStatusModel : INotifyPropertyChanged
{
    public long Epoch { get; private set; }
    public ObservableCollection<MixerInputStatus> Inputs { get; } = [];
    public bool Running { get; private set; }
    public string Overview => string.IsNullOrEmpty(StopCause) ? string.IsNullOrEmpty(GeneralError) ? (Running ? Inputs.Any(x => x.State == MixerInputState.Starting) ? "ミキサー開始中" : Inputs.Any(x => x.State == MixerInputState.Reconnecting) ? "ミキサー: 一部入力を再接続中" : "ミキサー稼働中" : "ミキサー停止 / 待機") : "ミキサー: " + GeneralError : "全体停止の原因: " + StopCause;
    public string StopCause { get; private set; } = string.Empty;
    public string GeneralError { get; private set; } = string.Empty;
    public event PropertyChangedEventHandler PropertyChanged;
    public void Configure(MixerConfiguration configuration)
    {
        // Keep already-seen inputs' retained errors when the ordered backend collection is rebuilt.
        var old = Inputs.GroupBy(x => x.InputKey).ToDictionary(x => x.Key, x => x.First());
        Inputs.Clear();
        foreach (var (input, slot) in configuration.Inputs.Select((input, slot) => (input, slot)))
        {
            old.TryGetValue(MixerInputStatus.Key(input), out var previous);
            Inputs.Add(new MixerInputStatus(slot, input, previous));
        }
        // Each rebuild starts a new epoch and clears the stop cause and general error, while
        // per-input errors survive.
        Epoch++; Running = false; StopCause = GeneralError = string.Empty; Changed();
    }
    public void RefreshHeadings(MixerConfiguration configuration)
    {
        if (configuration.Inputs.Count != Inputs.Count) return;
        for (int i = 0; i < Inputs.Count; i++) Inputs[i].UpdateHeading(configuration.Inputs[i]);
    }
    /// <summary>
    /// Configure increments Epoch before every input is marked Starting; callers pass the returned
    /// epoch back to the other methods.
    /// </summary>
    public long Begin(MixerConfiguration configuration) { Configure(configuration); Running = true; foreach (var input in Inputs) input.SetState(MixerInputState.Starting); Changed(); return Epoch; }
    public void SetState(long epoch, int slot, MixerInputState state)
    {
        // Failed is final for the epoch, and nothing changes after Stop.
        if (epoch != Epoch || !Running || slot < 0 || slot >= Inputs.Count || Inputs[slot].State == MixerInputState.Failed) return;
        Inputs[slot].SetState(state); Changed();
    }
    /// <summary>
    /// Errors are recorded even when not running, as long as the epoch matches.
    /// </summary>
    public void Notify(long epoch, int slot, string error) { if (epoch == Epoch && slot >= 0 && slot < Inputs.Count) { Inputs[slot].RecordError(error); Changed(); } }
    public void Fail(long epoch, Exception error)
    {
        if (epoch != Epoch) return;
        foreach (var item in MixerFailureException.Expand(error))
        {
            int[] slots = item is MixerFailureException mixerError ? [.. mixerError.Slots.Where(x => x >= 0 && x < Inputs.Count)] : [];
            // Render failures name the AEC reference output, slotted ones the affected headings,
            // others common processing; a null Operation reads as start.
            string context = item is MixerFailureException failure && failure.IsRender ? "AEC参照出力" : slots.Length > 0 ? string.Join("、", slots.Select(x => Inputs[x].Heading)) : "共通処理";
            string started = (item as MixerFailureException)?.Operation ?? "開始";
            string message = started + ": " + item.Message;
            foreach (int slot in slots) { Inputs[slot].RecordError(message); Inputs[slot].SetState(MixerInputState.Failed); }
            if (slots.Length == 0) GeneralError = context + ": " + message;
            // Only the first expanded item sets StopCause, while each slot-less item overwrites
            // GeneralError, so the last one shows.
            if (string.IsNullOrEmpty(StopCause)) StopCause = context + ": " + message;
        }
        Stop(epoch); Changed();
    }
    public void Stop(long epoch) { if (epoch != Epoch) return; Running = false; foreach (var input in Inputs) if (input.State != MixerInputState.Failed) input.SetState(MixerInputState.Stopped); Changed(); }
    private void Changed() { foreach(string name in new[] {nameof(Overview), nameof(StopCause), nameof(GeneralError), nameof(Running)}) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
}
