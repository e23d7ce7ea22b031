/*
 * Shows a PIN pop-up that counts down and then closes itself. Loading starts two WinForms timers
 * on the UI thread: one fires once after the full count to close, and the other ticks each second
 * to redraw the remaining mm:ss. Both close paths restore the main board's topmost state, dispose
 * the timers and close, flagging the close so deactivation does not close again.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace ZalreLia.Controls;

public partial class CCountDownPinCode : CPopupWindowBase, IDisposable
{
    private readonly double PANEL_TOP_OFFSET = 40;

    private TimeSpan _time;
    private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
    private System.Windows.Forms.Timer countDownTimer = new System.Windows.Forms.Timer();
    private int _count;
    
    /// <summary>
    /// The base gets null rather than window; window is only used for centring here.
    /// </summary>
    public CCountDownPinCode(CWindowBase window, bool isTopmost, int seconds) : base(null, isTopmost)
    {
        InitializeComponent();

        ShowInTaskbar = false;

        mIsDisposed = false;
        _count = seconds;
        // Seconds must be at least 1, because Window_Loaded sets the close timer's Interval to
        // seconds times 1000 and a WinForms Timer rejects values below 1.
        txtCountDown.Text = TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss");
        double top = 0, left = 0;
        var width = PopupWindowBorder.Width;
        var height = PopupWindowBorder.Height;
        if (window != null)
        {
            if (window.ActualHeight - PANEL_TOP_OFFSET > PopupWindowBorder.Height)
            {
                top = window.RealTop + window.ActualHeight / 2 - PopupWindowBorder.Height / 2;
            }
            else
            {
                top = window.RealTop + PANEL_TOP_OFFSET;
            }
            left = window.RealLeft + window.ActualWidth / 2 - PopupWindowBorder.Width / 2;
        }
        SetWindowSizeAndPositionNoParent(top, left, width, height);

        MainWindow.Instance?.LowerPrimaryBoardForDialog();
    }

    #region IDisposable Support

    private bool mIsDisposed;

    [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        lock (this)
        {
            if (mIsDisposed)
                return;

            mIsDisposed = true;

            // Each timer is stopped and nulled once; the lock and flag make a second Dispose a
            // no-op.
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
                timer = null;
            }
            if (countDownTimer != null)
            {
                countDownTimer.Stop();
                countDownTimer.Dispose();
                countDownTimer = null;
            }
        }
    }

    #endregion


    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Starts one below the count because the constructor already displays the full value. For
        // 3 seconds the ticks show 00:02, 00:01 and 00:00, and the close timer fires at the third
        // second.
        _time = TimeSpan.FromSeconds(_count -1);
     
        timer.Interval = _count * 1000;
        countDownTimer.Interval = 1000;
        timer.Tick += ClosingAnimation_Completed;
        countDownTimer.Tick += CountDownHandle;
        timer.Start();
        countDownTimer.Start();
    }

    private void CountDownHandle(object? sender, EventArgs e) 
    {
        txtCountDown.Text = _time.ToString(@"mm\:ss");
        if (_time == TimeSpan.Zero)
        {
            // After stopping, the subtraction below still runs once more, but no tick follows to
            // display it.
            countDownTimer.Stop();
        }
        _time = _time.Add(TimeSpan.FromSeconds(-1));
    }

    private void ClosingAnimation_Completed(object? sender, EventArgs e)
    {
        isHandling = true;
        MainWindow.Instance?.RestorePrimaryBoardTopmostAfterDialog();
        Dispose();
        Close();
    }

    private void BtnCloseHandle(object sender, RoutedEventArgs e)
    {
        isHandling = true;
        MainWindow.Instance?.RestorePrimaryBoardTopmostAfterDialog();
        Dispose();
        Close();
    }

    private bool isHandling = false;

    private void DeactivatedHandle(object sender, EventArgs e)
    {
        if (!isHandling && IsVisible)
        {
            Dispose();
            CloseOnDeactivated();
        }
        // Clearing the flag lets a later deactivation close the window again.
        isHandling = false;
    }
}
