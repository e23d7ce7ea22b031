/*
 * Lets the user rename the speakers of a live session. Each map entry becomes a row whose key
 * stays as BaseName and whose value is edited in a text box. When a box loses focus, the text it
 * had on gaining focus and its new text go to the panel's EditDiarization. The dialog disposes
 * itself on close.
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

namespace ZalreLia.Controls;

public partial class CEditSpeakerList : CPopupWindowBase, IDisposable {
    private readonly double PANEL_TOP_OFFSET = 40;
    private ObservableCollection<SpeakerItems> speakerItems = [];
    private PanelStream panelStream;
    private string beforeEditLabel = "";
    public CEditSpeakerList(PanelStream window, bool isTopmost , IDictionary<string, string> speakerMap)  : base(window, isTopmost) {
        InitializeComponent();

        ShowInTaskbar = false;

        mIsDisposed = false;
        panelStream = window;
        double top = 0, left = 0;
        var width = PopupWindowBorder.Width;
        var height = PopupWindowBorder.Height;
        // Placement is the same as the other pop-ups: centred on the panel, or 40 below its top
        // when the panel is too short. A null panel leaves the popup at 0,0 and later makes
        // LostFocusSpeakerName throw.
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
            // RemarkID is fixed at -1 for every row, and rows follow the dictionary's enumeration
            // order.
            speakerItems.Add(new SpeakerItems(-1, speaker.Key, speaker.Value));
        }

        SpeakerList.ItemsSource = speakerItems;
        // WPF refuses an Owner that has not been shown yet, so the owner is set only for a loaded
        // panel.
        if (window?.IsLoaded == true) {
            Owner = window;
        }
        
        Closed += (_, _) => Dispose();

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

    private void ClickCancelHandle(object sender, RoutedEventArgs e) {
        Close();
    }
    private void GotFocusSpeakerName(object sender, RoutedEventArgs e) {
        var v = sender as TextBox;
        beforeEditLabel = v.Text; 
    }
    private void LostFocusSpeakerName(object sender, RoutedEventArgs e) {
        var v = (sender as TextBox).Text;
        var beforeLabel = beforeEditLabel;
        // Runs on every focus loss, including when the text is unchanged. The binding's default
        // LostFocus update also writes the new text into Name.
        panelStream.EditDiarization(beforeLabel, v, "");
        beforeEditLabel = "";
    }
    private void KeyDownSpeakerName(object sender, KeyEventArgs e) {
        if (e.Key == Key.Enter) {
            // Moving focus away fires LostFocusSpeakerName, so Enter commits the rename.
            CancelBtn.Focus();
        }
    }
}

public sealed class SpeakerItems(int remarkID, string baseName, string name) {
    public int RemarkID { get; set; } = remarkID;
    public string BaseName { get; set; } = baseName;
    public string Name { get; set; } = name;
}
