/*
 * Sends typed reception messages through the injected SubmitHandler, keeping the draft unless the
 * send succeeds. Enter and the send button both run SubmitAsync, which snapshots the text, marks a
 * send in progress and awaits the handler. A generation counter, bumped by each send and by
 * CancelPending, lets stale results be dropped. RefreshSendButton derives the button state from
 * the availability, submitting, composing and handler state.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalreLia.Speech.TransparentConversation;

namespace ZalreLia;

/// <summary>
/// 透明会話の受付キーボード入力。
/// アプリ内入力、IME安全な送信、送信成功時のみの消去を扱う。
/// </summary>
public partial class ReceptionKeyboardInput : UserControl
{
    private bool submitting;
    /// <summary>
    /// True from the start of a text composition until its text arrives; losing focus also resets
    /// it so an abandoned composition stops blocking sends.
    /// </summary>
    private bool composing;
    /// <summary>
    /// An awaited result is applied only while the value captured at its start still matches.
    /// </summary>
    private int generation;

    /// <summary>
    /// While null, the button stays disabled and SubmitAsync does nothing.
    /// </summary>
    internal Func<string, Task<KeyboardSubmissionResult>>? SubmitHandler { get; set; }

    public ReceptionKeyboardInput()
    {
        InitializeComponent();
        TextCompositionManager.AddPreviewTextInputStartHandler(
            InputText, (_, _) => composing = true);
        TextCompositionManager.AddPreviewTextInputHandler(
            InputText, (_, _) => composing = false);
        InputText.LostKeyboardFocus += (_, _) => composing = false;
    }

    internal void SetLanguage(string displayName)
    {
        LanguageHint.Text = $"入力言語：{displayName}　Enter：送信／Shift+Enter：改行";
        RefreshSendButton();
    }

    private bool available = true;

    internal void SetAvailable(bool value)
    {
        available = value;
        StatusText.Text = value ? string.Empty : "接続が利用できるようになってから送信してください。";
        RefreshSendButton();
    }

    /// <summary>
    /// For example, a send that captured 4 finds 5 after this runs, so it skips clearing, status
    /// and flag reset.
    /// </summary>
    internal void CancelPending(bool clearDraft = false)
    {
        // 処理中の送信結果を現在の草稿へ適用しない。
        generation++;
        submitting = false;
        composing = false;
        StatusText.Text = string.Empty;
        if (clearDraft) InputText.Clear();
        RefreshSendButton();
    }

    private void RefreshSendButton()
    {
        if (SendButton is not null)
            SendButton.IsEnabled = available && !submitting && SubmitHandler is not null &&
                                    !string.IsNullOrWhiteSpace(InputText.Text);
    }

    private void InputText_TextChanged(object sender, TextChangedEventArgs e)
        => RefreshSendButton();

    /// <summary>
    /// Shift+Enter fails the modifier check, so AcceptsReturn inserts the line break.
    /// </summary>
    internal static bool ShouldSubmit(Key key, ModifierKeys modifiers, bool isComposing)
        => key == Key.Enter && modifiers == ModifierKeys.None && !isComposing;

    private async void InputText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!ShouldSubmit(e.Key, Keyboard.Modifiers, composing)) return;
        // Enter送信時にTextBoxへ改行が入らないよう常に抑止する。
        e.Handled = true;
        await SubmitAsync();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
        => await SubmitAsync();

    private async Task SubmitAsync()
    {
        // Repeats the button's conditions because Enter reaches here even while the button is
        // disabled.
        if (!available || submitting || composing || SubmitHandler is null ||
            string.IsNullOrWhiteSpace(InputText.Text)) return;

        var currentGeneration = ++generation;
        var draft = InputText.Text;
        submitting = true;
        RefreshSendButton();
        StatusText.Text = "送信しています…";
        try
        {
            var result = await SubmitHandler(draft);
            if (currentGeneration != generation) return;
            // The text comparison keeps edits typed during the await.
            if (result == KeyboardSubmissionResult.Sent && InputText.Text == draft)
                InputText.Clear();
            StatusText.Text = result switch
            {
                KeyboardSubmissionResult.Sent => "送信しました。翻訳結果は文字起こしボードに表示されます。",
                KeyboardSubmissionResult.Unavailable => "文字起こしボードの接続を確認して、再送信してください。",
                KeyboardSubmissionResult.LanguageUpdateFailed => "言語設定を反映できませんでした。再送信してください。",
                KeyboardSubmissionResult.Cancelled => "送信を中止しました。入力を確認して再送信してください。",
                _ => string.Empty,
            };
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, never the draft.
            ZalreLia.Infrastructure.Logging.ClsLog.Warn(
                $"TransparentConversation[keyboard-send] {ex.GetType().Name}");
            if (currentGeneration == generation)
                StatusText.Text = "送信できませんでした。接続を確認して再送信してください。";
        }
        finally
        {
            // A stale send leaves submitting alone, since CancelPending reset it and a newer send
            // may own it.
            if (currentGeneration == generation)
            {
                submitting = false;
                RefreshSendButton();
            }
        }
    }
}
