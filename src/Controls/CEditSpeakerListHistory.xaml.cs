/*
 * Lets the user rename the speakers of a saved session, in the same way as the live-session editor
 * but against a history panel. The constructor and Show both clear the history panel's topmost
 * flag so the dialog stays in front, and Show runs the modal loop. Losing focus closes the dialog
 * unless a close click is already under way.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DialogResult = System.Windows.Forms.DialogResult;

namespace ZalreLia.Controls;

public partial class CEditSpeakerListHistory : CPopupWindowBase, IDisposable {
    private readonly double PANEL_TOP_OFFSET = 40;
    private ObservableCollection<SpeakerItems> speakerItems = [];
    private PanelHistory panelStream;
    private string beforeEditLabel = "";
    public CEditSpeakerListHistory(PanelHistory window, bool isTopmost, IDictionary<string, string> speakerMap)  : base(window, isTopmost) {
        InitializeComponent();

        ShowInTaskbar = false;

        mIsDisposed = false;
        panelStream = window;
        double top = 0, left = 0;
        var width = PopupWindowBorder.Width;
        var height = PopupWindowBorder.Height;
        // Placement is the same as the other pop-ups: with a 480-high border, a 700-high panel
        // gives top = RealTop + 350 - 240 = RealTop + 110.
        if (window != null) {
            if (window.ActualHeight - PANEL_TOP_OFFSET > PopupWindowBorder.Height) {
                top = window.RealTop + window.ActualHeight / 2 - PopupWindowBorder.Height / 2;
            } else {
                top = window.RealTop + PANEL_TOP_OFFSET;
            }
            left = window.RealLeft + window.ActualWidth / 2 - PopupWindowBorder.Width / 2;
        }
        SetWindowSizeAndPositionNoParent(top, left, width, height);

        foreach (var speaker in speakerMap) {
            // Key becomes BaseName, value becomes the editable Name, and RemarkID stays -1.
            speakerItems.Add(new SpeakerItems(-1, speaker.Key, speaker.Value));
        }

        SpeakerList.ItemsSource = speakerItems;

        if (PanelHistory.Instance != null) {
            PanelHistory.Instance.Topmost = false;
        }
    }

    #region IDisposable Support

    private bool mIsDisposed;

    [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
    public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) {
        lock (this) {
            if (mIsDisposed)
                return;

            mIsDisposed = true;
        }
    }

    #endregion

    /// <summary>
    /// Hides Window.Show, so calls through a Window reference get the base method, which skips the
    /// topmost change and the result.
    /// </summary>
    public DialogResult Show() {
        if (PanelHistory.Instance != null) {
            PanelHistory.Instance.Topmost = false;
        }
        ShowDialog();
        return result;
    }

    private void ClickCancelHandle(object sender, RoutedEventArgs e) {
        isHandling = true;
        Close();
    }
    private void GotFocusSpeakerName(object sender, RoutedEventArgs e) {
        var v = sender as TextBox;
        beforeEditLabel = v.Text; 
    }
    /// <summary>
    /// Sends the text from focus gain and the current text to EditDiarization with an empty third
    /// argument. It then clears the saved label so the next edit starts fresh.
    /// </summary>
    private void LostFocusSpeakerName(object sender, RoutedEventArgs e) {
        var v = (sender as TextBox).Text;
        panelStream.EditDiarization(beforeEditLabel, v, "");
        beforeEditLabel = "";
    }
    private void KeyDownSpeakerName(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter) {
            // Taking focus away triggers LostFocusSpeakerName, which commits the edit.
            CancelBtn.Focus();
        }
    }
    
    private bool isHandling = false;
    /// <summary>
    /// Static, so it is shared across instances; Show returns it when ShowDialog ends.
    /// </summary>
    private static DialogResult result = System.Windows.Forms.DialogResult.No;

    private void DeactivatedHandle(object sender, EventArgs e) {
        if (!isHandling && IsVisible) {
            CloseOnDeactivated();
        }
    }
}
