/*
 * Shows a brief pop-up naming the microphone and the system output device in use. After loading it
 * lowers the main board and starts a WinForms timer whose tick runs the base
 * GrowAnimation_Completed handler. Before that completion, or when CloseImediately is called, the
 * board is raised again and IsClosed is set so callers can tell the pop-up is gone. Closing
 * disposes the timer.
 */
using System.Windows;
using ZalreLia.Properties;
using ZalreLia.UI.Dialogs.Common;

namespace ZalreLia.Controls
{
    public partial class CInOutAudioDeviceMsg : CAnimationPopupWindowBase, IDisposable
    {
        public bool IsClosed;
        private bool mIsDisposed;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public CInOutAudioDeviceMsg(string micName, string systemOutName, CWindowBase parent) : base(parent, true)
        {
            InitializeComponent();
            SetWindowSizeAndPosition();
            this.ShowInTaskbar = false;
            // The DeviceInfo resource receives the microphone name as {0} and the output name as
            // {1}.
            string msg = string.Format(Properties.Resources.DeviceInfo, micName, systemOutName);
            txtMessageIn.Text = msg;
            IsClosed = false;
            mIsDisposed = false;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag and the null check make disposal run only once. A second call, for example from
        /// AfterClosingAction after an explicit Dispose, finds the timer already released.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (this)
            {
                if (!mIsDisposed)
                {
                    mIsDisposed = true;
                    if (timer != null)
                    {
                        timer.Stop();
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        protected override void AfterLoadAction()
        {
            // The tick fires 3000 ms (3 seconds) after loading.
            timer.Interval = 3000;
            timer.Tick += new EventHandler(GrowAnimation_Completed);
            timer.Start();
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
        }

        protected override void AfterClosingAction()
        {
            this.Dispose();
        }

        protected override void BeforeGrowAnimationCompletedAction()
        {
            MainWindow.Instance?.RestorePrimaryBoardTopmostWithChildWindows();
            IsClosed = true;
        }

        /// <summary>
        /// Skips the timed path but does the same restore and flag as
        /// BeforeGrowAnimationCompletedAction before closing.
        /// </summary>
        public void CloseImediately()
        {
            MainWindow.Instance?.RestorePrimaryBoardTopmostWithChildWindows();
            IsClosed = true;
            base.Close();
        }
    }
}
