/*
 * Backs the message-editing screen and its speaker dialog. MessageEditingNavigator keeps a
 * selected remark ID and steps through a shared message list from it.
 * MessageEditingPlaybackController drives a MediaElement, a 0–1 progress slider and time labels
 * from a one-second timer, and pauses progress updates while the slider is being dragged.
 * MessageEditingSubmission checks an edit before sending it through a transport or a websocket.
 * The two converters turn avatar bytes and color strings into bound values.
 * ScriptSpeakerAssignmentsWindow builds one editable row per script speaker, checks the rows, and
 * awaits a caller-supplied save delegate before closing.
 */
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace ZalreLia.UI.MessageEditing;

/// <summary>
/// Selection is tracked by remark ID rather than by position, so each move looks up where that ID
/// now sits in the list.
/// </summary>
internal sealed class MessageEditingNavigator
{
    private readonly IList<DisplayMessage> messages;
    private readonly bool skipChatGptMessages;
    /// <summary>
    /// Only meaningful once hasSelection is true; moves fail until TrySelectLastByRemarkId has
    /// found a match.
    /// </summary>
    private int currentRemarkId;
    private bool hasSelection;

    public MessageEditingNavigator(IList<DisplayMessage> messages, bool skipChatGptMessages)
    {
        this.messages = messages;
        this.skipChatGptMessages = skipChatGptMessages;
    }

    public int Index { get; private set; }

    /// <summary>
    /// Scans from the end, so when several messages share a remark ID the last one is selected.
    /// </summary>
    public bool TrySelectLastByRemarkId(int remarkId, out DisplayMessage message)
    {
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].RemarkID != remarkId)
                continue;
            Index = i; currentRemarkId = remarkId; hasSelection = true; message = messages[i]; return true;
        }
        message = null; return false;
    }

    public bool TryMovePrevious(out DisplayMessage message) => TryMove(-1, out message);
    public bool TryMoveNext(out DisplayMessage message) => TryMove(1, out message);

    private bool TryMove(int direction, out DisplayMessage message)
    {
        // Trusts Index only while it still holds the current ID; otherwise re-finds that ID.
        // Example: IDs [3,5,5,7] with 5 selected start at index 2, and moving next lands on index 3 (ID 7).
        var start = Index;
        if (!hasSelection || (!(IsInRange(Index) && messages[Index].RemarkID == currentRemarkId)
            && !TryFindLastByRemarkId(currentRemarkId, out start))) { message = null; return false; }
        var index = start + direction;
        // When skipping is on, messages with RemarkType 10 are passed over. If only such messages
        // remain in that direction, the move fails and the selection stays where it was.
        while (IsInRange(index) && skipChatGptMessages && messages[index].RemarkType == Contanst.AppConfig.REMARK_TYPE_CHATGPT)
            index += direction;
        if (!IsInRange(index)) { message = null; return false; }
        Index = index; message = messages[Index]; currentRemarkId = message.RemarkID; return true;
    }

    private bool TryFindLastByRemarkId(int remarkId, out int index)
    {
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].RemarkID == remarkId) { index = i; return true; }
        }
        index = -1; return false;
    }

    private bool IsInRange(int index) => index >= 0 && index < messages.Count;
}

internal sealed class MessageEditingPlaybackController
{
    private const string PlayGlyph = "\uE768";
    private const string PauseGlyph = "\uE769";
    private readonly MediaElement media;
    private readonly Slider slider;
    private readonly TextBlock current;
    private readonly TextBlock total;
    private readonly Button play;
    private readonly Button forward;
    private readonly Button rewind;
    private readonly Button previous;
    private readonly Button next;
    private readonly Wpf.Ui.Controls.FontIcon playIcon;
    /// <summary>
    /// Ticks once a second while playing to move the slider and the current-time label.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Stays zero until Opened reads a duration, and UpdateProgress does nothing while it is zero.
    /// </summary>
    private double totalSeconds;
    public bool IsPlaying { get; private set; }

    public MessageEditingPlaybackController(MediaElement media, Slider slider, TextBlock current,
        TextBlock total, Button play, Button forward, Button rewind, Button previous, Button next,
        Wpf.Ui.Controls.FontIcon playIcon)
    {
        this.media = media;
        this.slider = slider;
        this.current = current;
        this.total = total;
        this.play = play;
        this.forward = forward;
        this.rewind = rewind;
        this.previous = previous;
        this.next = next;
        this.playIcon = playIcon;
        timer.Tick += (_, _) => UpdateProgress();
        UpdatePlayButton();
    }

    public void TogglePlay()
    {
        if (IsPlaying) { Pause(); return; }
        IsPlaying = true;
        UpdatePlayButton();
        // Starts from the slider's fraction of the duration, so a drag made while paused takes
        // effect. Example: 0.5 of 120 s starts at 60 s.
        media.Position = TimeSpan.FromSeconds(slider.Value * totalSeconds);
        media.Play();
        timer.Start();
    }

    public void Prepare() { media.Play(); media.Stop(); }

    public void Opened()
    {
        if (!media.NaturalDuration.HasTimeSpan)
            return;
        totalSeconds = media.NaturalDuration.TimeSpan.TotalSeconds;
        total.Text = TimeSpan.FromSeconds(totalSeconds).ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// With repeat on, playback restarts from the start because Stop rewinds the media. The slider
    /// and label are only reset when no drag is in progress, so a thumb the user is holding is not
    /// moved.
    /// </summary>
    public void Ended(bool repeatOff)
    {
        IsPlaying = false;
        media.Stop();
        timer.Stop();
        if (!Equals(slider.GetValue(Controls.SliderTools.OnDraggingProperty), true))
        {
            slider.Value = 0;
            current.Text = "00:00:00";
        }
        if (!repeatOff)
        {
            IsPlaying = true;
            media.Play();
            timer.Start();
        }
        UpdatePlayButton();
    }
    /// <summary>
    /// The dragging flag blocks UpdateProgress, so timer ticks do not move the thumb under the
    /// user.
    /// </summary>
    public void BeginDrag() => slider.SetValue(Controls.SliderTools.OnDraggingProperty, true);
    public void CompleteDrag()
    {
        // Applies the position before clearing the flag, so the next tick reads the new position.
        media.Position = TimeSpan.FromSeconds(slider.Value * totalSeconds);
        slider.SetValue(Controls.SliderTools.OnDraggingProperty, false);
    }
    /// <summary>
    /// Updates only the label during a drag; the media is repositioned in CompleteDrag.
    /// </summary>
    public void PreviewDrag() => SetCurrent(totalSeconds * slider.Value);

    public void Seek(int seconds)
    {
        timer.Stop();
        // Moves relative to the current position, so a negative value rewinds.
        media.Position = TimeSpan.FromSeconds(media.Position.TotalSeconds + seconds);
        UpdateProgress();
        if (IsPlaying) timer.Start();
    }

    public void SeekBoundary(bool start)
    {
        timer.Stop();
        media.Position = TimeSpan.FromSeconds(start ? 0 : totalSeconds);
        UpdateProgress();
        // The timer is restarted only after a jump to the start; after a jump to the end it stays
        // stopped.
        if (start && IsPlaying) timer.Start();
    }

    /// <summary>
    /// Disabling also pauses playback and clears the progress display, so disabled controls never
    /// show a stale position.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        play.IsEnabled = forward.IsEnabled = rewind.IsEnabled = slider.IsEnabled =
            previous.IsEnabled = next.IsEnabled = enabled;
        if (enabled)
            return;
        StopForNavigation();
        slider.Value = 0;
        current.Text = "00:00:00";
    }

    public void StopForNavigation() { if (IsPlaying) Pause(); }

    public void StopAndReset()
    {
        Pause();
        slider.Value = 0;
        current.Text = "00:00:00";
    }

    private void Pause()
    {
        IsPlaying = false;
        UpdatePlayButton();
        media.Pause();
        timer.Stop();
    }

    private void UpdatePlayButton()
    {
        playIcon.Glyph = IsPlaying ? PauseGlyph : PlayGlyph;
        var label = IsPlaying ? "一時停止" : "再生";
        play.ToolTip = label;
        AutomationProperties.SetName(play, label);
    }

    private void UpdateProgress()
    {
        if (totalSeconds <= 0 || Equals(slider.GetValue(Controls.SliderTools.OnDraggingProperty), true))
            return;
        // The slider holds a 0–1 fraction. Example: 30 s of 120 s gives 0.25.
        slider.Value = media.Position.TotalSeconds / totalSeconds;
        SetCurrent(media.Position.TotalSeconds);
    }

    private void SetCurrent(double seconds)
    {
        var text = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
        // Shows 00:00:01 instead of 00:00:00 whenever the slider is past zero. Example: 0.4 s at a
        // slider value of 0.003 reads 00:00:01.
        current.Text = text == "00:00:00" && slider.Value != 0 ? "00:00:01" : text;
    }
}

internal static class MessageEditingSubmission
{
    public static MessageEditingSubmissionResult Submit(IMeetingMessageTransport transport,
        int remarkId, string inputContent, string currentContent, string language) =>
        SubmitCore(() => transport?.EditRemark(remarkId, inputContent, language), inputContent, currentContent);

    public static MessageEditingSubmissionResult Submit(Websocket.Client.WebsocketClient socket,
        int remarkId, string inputContent, string currentContent, string language, string remarkUuid) =>
        SubmitCore(() =>
        {
            if (socket?.IsRunning == true)
                socket.Send(socket.EditRemark(remarkId, inputContent, language, remarkUuid));
        }, inputContent, currentContent);

    /// <summary>
    /// Checks run in order: blank text, then network availability, then an unchanged text. The send
    /// runs only if all three pass.
    /// </summary>
    private static MessageEditingSubmissionResult SubmitCore(Action send,
        string inputContent, string currentContent)
    {
        if (string.IsNullOrWhiteSpace(inputContent))
            return MessageEditingSubmissionResult.EmptyContent;
        if (!NetworkInterface.GetIsNetworkAvailable())
            return MessageEditingSubmissionResult.NetworkUnavailable;
        // The comparison is ordinal and case-sensitive, so a change in case or spacing alone
        // counts as an edit.
        if (inputContent.Equals(currentContent))
            return MessageEditingSubmissionResult.Unchanged;
        // Updated is returned once the checks pass; whether the delegate actually sends anything
        // does not change the result.
        send?.Invoke();
        return MessageEditingSubmissionResult.Updated;
    }
}

public sealed class ScriptAvatarImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            // Any failure while loading the image yields null, so a bad byte array shows no avatar
            // instead of throwing during binding.
            return ScriptAvatarImageLoader.GetImage(value as byte[]);
        }
        catch { return null; }
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class ScriptLineColorConverter : IValueConverter
{
    internal static Color? Parse(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;
        // Accepts anything ColorConverter can parse. A blank or unparsable string gives null
        // instead of an exception.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { return null; }
        catch (ArgumentException) { return null; }
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var color = Parse(value as string);
        // With parameter "Brush" the result is a frozen brush, falling back to Transparent for a
        // bad color. Otherwise the nullable Color itself is returned.
        if (Equals(parameter, "Brush"))
        {
            var brush = new SolidColorBrush(color ?? Colors.Transparent);
            brush.Freeze();
            return brush;
        }
        return color;
    }
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
}

public partial class ScriptSpeakerAssignmentsWindow : CPopupWindowBase
{
    private readonly InputOption[] inputs;
    /// <summary>
    /// Receives the name-to-slot map, the old-to-new name renames, and whether the first
    /// caption-name source is selected. It returns whether saving succeeded.
    /// </summary>
    private readonly Func<Dictionary<string, int?>, Dictionary<string, string>, bool, Task<bool>> save;
    private readonly ObservableCollection<SpeakerRow> rows = [];
    private bool saving;

    internal ScriptSpeakerAssignmentsWindow(IEnumerable<string> names,
        IEnumerable<SubtitleScriptMixerInput> mixerInputs,
        IReadOnlyDictionary<string, int?> assignments, bool useScriptSpeakerNames,
        Func<Dictionary<string, int?>, Dictionary<string, string>, bool, Task<bool>> save) : base(false)
    {
        InitializeComponent();
        this.save = save;
        CaptionSpeakerNameSource.SelectedIndex = useScriptSpeakerNames ? 0 : 1;
        // The first option has a null slot, so an unassigned speaker matches it by slot and every
        // row's default is inputs[0].
        inputs = new InputOption[] { new(null, "未割り当て") }
            .Concat(mixerInputs.Select(input => new InputOption(input.Slot, input.Number))).ToArray();
        foreach (var name in names.Where(name => !string.IsNullOrWhiteSpace(name)))
        {
            // Names with no entry, or a null map, fall back to a null slot, which is the
            // unassigned option.
            var slot = assignments?.TryGetValue(name, out var value) == true ? value : null;
            var current = inputs.FirstOrDefault(option => option.Slot == slot);
            var availableInputs = inputs;
            if (current == null)
            {
                // Keep an assignment whose input is missing from the current mixer layout.
                current = new InputOption(slot, $"{slot + 1:00}",
                    "この入力番号は現在のミキサーに設定されていません。");
                // The extra option is added only to this row's list, so other rows never offer it.
                // Example: slot 4 is labelled "05".
                availableInputs = inputs.Append(current).ToArray();
            }
            rows.Add(new SpeakerRow { OriginalName = name, Name = name, Input = current, InputOptions = availableInputs });
        }
        SpeakerRows.ItemsSource = rows;
    }

    private sealed record InputOption(int? Slot, string Label, string Status = null);

    private sealed class SpeakerRow
    {
        /// <summary>
        /// Null for rows added in the dialog, so those rows never produce a rename.
        /// </summary>
        internal string OriginalName { get; init; }
        public string Name { get; set; }
        public IReadOnlyList<InputOption> InputOptions { get; init; }
        public InputOption Input { get; set; }
    }

    private void AddSpeaker_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var row = new SpeakerRow { Name = string.Empty, Input = inputs[0], InputOptions = inputs };
        rows.Add(row);
        // Forces the new row's container to be generated, so ContainerFromItem can find it and its
        // name box can be focused.
        SpeakerRows.UpdateLayout();
        SpeakerScroll.ScrollToEnd();
        if (SpeakerRows.ItemContainerGenerator.ContainerFromItem(row)
            is ContentPresenter item
            && item.ContentTemplate.FindName("SpeakerNameEditor", item) is TextBox editor)
            editor.Focus();
    }

    private async void Save_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var assignments = new Dictionary<string, int?>(StringComparer.Ordinal);
        var renames = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var name = row.Name?.Trim();
            // Names are trimmed and compared ordinally, so " A" and "A" collide while "a" and "A"
            // do not. The first blank or duplicate row stops the save and shows its message.
            if (string.IsNullOrEmpty(name) || !assignments.TryAdd(name, row.Input?.Slot))
            {
                ValidationMessage.Text = string.IsNullOrEmpty(name) ? "台本の話者名を入力してください。"
                    : "同じ話者名は登録できません。";
                return;
            }
            // A rename is recorded only when a loaded name was changed, keyed by its original
            // name.
            if (row.OriginalName is not null && row.OriginalName != name)
                renames.Add(row.OriginalName, name);
        }
        ValidationMessage.Text = string.Empty;
        // The window is disabled and flagged as saving for the whole await, which blocks a second
        // save and, through OnClosing, blocks closing.
        saving = true; IsEnabled = false;
        bool saved;
        try { saved = await save(assignments, renames, CaptionSpeakerNameSource.SelectedIndex == 0); }
        finally { saving = false; IsEnabled = true; }
        // On failure the dialog stays open with every row kept, so the user can retry.
        if (saved)
            DialogResult = true;
        else
            ValidationMessage.Text = "割り当てを保存できませんでした。入力内容はこの画面に残っています。";
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Closing is refused only while a save is pending and the owner is still visible.
        if (saving && Owner?.IsVisible == true)
            e.Cancel = true;
        base.OnClosing(e);
    }
}
