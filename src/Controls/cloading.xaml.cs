/*
 * Shows a loading window on the UI thread, either as one shared instance reached through Spinner
 * or as an independent window, with an optional cancel button tied to a caller action. ShowLoading
 * stores the cancel action, sets up the button, takes the owner only while hidden, and shows the
 * window topmost. HideImmediately clears the action and hides the window. ShowFakeLoading shows
 * the window fully transparent and queues a hide, and the static isFirstLoading flag makes the
 * next HideImmediately restore opacity. OnClosed drops the shared reference so that Spinner builds
 * a new window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using ZalreLia.Properties;
using ZalreLia.Extensions;

namespace ZalreLia.Controls
{
    public partial class CLoading : CLoadingWindowBase
    {
        /// <summary>
        /// Cancel callback for the current showing; null means the cancel button is hidden, and
        /// every hide clears it so an old action can't run later.
        /// </summary>
        private Action cancelLoading = null;
        private static CLoading spinner = new CLoading();
        /// <summary>
        /// Static and shared by every instance; false means ShowFakeLoading zeroed the opacity and
        /// the next HideImmediately must set it back to 1.
        /// </summary>
        private static bool isFirstLoading = false;
        /// <summary>
        /// Returns a window separate from Spinner, so closing it leaves the shared instance in
        /// place.
        /// </summary>
        internal static CLoading CreateIndependent()
        {
            return new CLoading();
        }
        /// <summary>
        /// Singletonのインスタンス
        /// </summary>
        public static CLoading Spinner
        {
            get
            {
                if(spinner == null)
                {
                    spinner = new CLoading();
                }
                spinner.Name = "spinner";
                return spinner;
            }
        }

        private CLoading() : base(true)
        {
            InitializeComponent();
        }

        /// <summary>
        /// 表示
        /// </summary>
        public void ShowLoading(CWindowBase _owner = null)
        {
            this.ShowLoading(_owner, null);
        }
        /// <summary>
        /// Runs synchronously through the dispatcher, so it can be called from any thread and
        /// returns once the window is set up.
        /// </summary>
        public void ShowLoading(CWindowBase _owner, Action cancel)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
            new Action(
            delegate
            {
                this.cancelLoading = cancel;
                this.CancelButton.Content = Properties.Resources.ResourceManager.GetString("GraphicRecordingCancel", Properties.Resources.Culture) ?? "キャンセル";
                this.CancelButton.Visibility = cancel == null ? Visibility.Hidden : Visibility.Visible;
                this.CancelButton.IsEnabled = true;

                // The owner only changes while the window is hidden, so a second call made while
                // it is visible keeps the first owner.
                if (_owner != null && IsVisible == false)
                {
                    this.parent = _owner;
                }

                SetWindowSizeAndPosition();

                if (IsVisible == false)
                {
                    Topmost = true;
                    Show();
                }
            }
            ));
        }

        public void ShowFakeLoading(CWindowBase _owner = null)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(
            new Action(
            delegate
            {
                isFirstLoading = false;
                // The background thread's Invoke can only run after this delegate returns, because
                // the UI thread is busy until then, so the hide always comes after the Show below;
                // it hides this instance, the same window that was shown.
                new Thread(() =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(
                    new Action(
                    delegate
                    {
                        this.HideImmediately();
                    }));
                    
                }).Start();
                
                if (_owner != null && IsVisible == false)
                {
                    this.parent = _owner;
                }
                // Zero opacity keeps this showing invisible; HideImmediately restores 1 through
                // isFirstLoading.
                this.Opacity = 0;

                SetWindowSizeAndPosition();
                
                
                if (IsVisible == false)
                {
                    Show();
                }
            }
            ));
        }

        /// <summary>
        /// 非表示にする
        /// </summary>
        public void HideImmediately()
        {
            // Touches controls directly, so it must run on the UI thread.
            if (isFirstLoading == false)
            {
                isFirstLoading = true;
                this.Opacity = 1;
            }
            this.cancelLoading = null;
            this.CancelButton.Visibility = Visibility.Hidden;
            this.Hide();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The action is taken and cleared, and the button disabled, before invoking it, so a
            // second click or a hide made inside the action cannot run it twice.
            var action = cancelLoading;
            this.cancelLoading = null;
            this.CancelButton.IsEnabled = false;
            action?.Invoke();
            this.HideImmediately();
        }

        /// <summary>
        /// A closed WPF window can't be shown again, so clearing the static reference lets the
        /// Spinner getter create a fresh one.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (spinner == this)
            {
                spinner = null;
            }
        }
    }
}
