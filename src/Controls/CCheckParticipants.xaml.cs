/*
 * Lists meeting participants in a modal pop-up centred on the calling window. The constructor
 * places the window and copies each participant's avatar and name into a collection bound to the
 * list view, and Show runs the modal loop. A close click marks the close as deliberate; otherwise,
 * losing focus closes the dialog through the base class.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System;
using System.Windows;
using ZalreLia.Models;
using DialogResult = System.Windows.Forms.DialogResult;

namespace ZalreLia.Controls;

public partial class CCheckParticipants : CPopupWindowBase, IDisposable {
    /// <summary>
    /// Static, so every instance shares it; Show returns it once ShowDialog ends.
    /// </summary>
    private static DialogResult result = System.Windows.Forms.DialogResult.No;
    private readonly double PANEL_TOP_OFFSET = 40;
    private ObservableCollection<Dto> dtos = [];

    public CCheckParticipants(CWindowBase window, bool isTopmost , List<ParticipantsMeetingCommonModel.Participant> participants) : base(window, isTopmost) {
        InitializeComponent();

        ShowInTaskbar = false;

        mIsDisposed = false;
        double top = 0, left = 0;
        var width = PopupWindowBorder.Width;
        var height = PopupWindowBorder.Height;
        if (window != null) {
            // The popup is centred vertically only when the window minus the 40 offset is taller
            // than the 480-high border. A 600-high window gives top = RealTop + 300 - 240 =
            // RealTop + 60, while a 500-high one falls back to RealTop + 40. With a null window
            // the popup stays at 0,0.
            if (window.ActualHeight - PANEL_TOP_OFFSET > PopupWindowBorder.Height) {
                top = window.RealTop + window.ActualHeight / 2 - PopupWindowBorder.Height / 2;
            } else {
                top = window.RealTop + PANEL_TOP_OFFSET;
            }
            left = window.RealLeft + window.ActualWidth / 2 - PopupWindowBorder.Width / 2;
        }
        SetWindowSizeAndPositionNoParent(top, left, width, height);

        // Throws if participants is null; an empty list leaves the view empty.
        participants.ForEach(it => { dtos.Add(new Dto(it.avatar, it.user_name_constanst)); });

        PaticipantsListView.ItemsSource = dtos;

        MainWindow.Instance?.LowerPrimaryBoardForDialog();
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

    public void ShowSetting() {
        ResetUI();
        Show();
    }

    /// <summary>
    /// Hides Window.Show, so only calls made through this type get the DialogResult. ShowDialog
    /// blocks until the window closes.
    /// </summary>
    public DialogResult Show() {
        GridError.Visibility = Visibility.Hidden;
        Error.Visibility = Visibility.Hidden;
        MainWindow.Instance?.LowerPrimaryBoardForDialog();
        ShowDialog();
        return result;
    }

    private bool isHandling = false;

    /// <summary>
    /// Setting isHandling first keeps DeactivatedHandle from starting a second close while this one
    /// runs.
    /// </summary>
    private void ClickCancelHandle(object sender, RoutedEventArgs e) {
        isHandling = true;
        Close();
    }


    private void ResetUI() {
        if (GridError.Visibility == Visibility.Visible) {
            GridError.Visibility = Visibility.Hidden;
        }
    }

    private void DeactivatedHandle(object sender, EventArgs e) {
        if (!isHandling && IsVisible) {
            CloseOnDeactivated();
        }
    }
}

/// <summary>
/// These are plain properties with no change notification, so edits made after the list is shown do
/// not reach the bound template.
/// </summary>
public sealed class Dto(ImageSource avatar, string name) {
    public ImageSource Avatar { get; set; } = avatar;
    public string Name { get; set; } = name;
}
