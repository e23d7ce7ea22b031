/*
 * Shows a brief pop-up saying that a participant joined or left. The constructor writes the name
 * into the bold run of either the joining or the leaving message and shows only that one. After
 * loading, a WinForms timer ticks into the base GrowAnimation_Completed handler, and the main
 * board is lowered. Before completion, or on CloseImediately, the board is raised again and
 * IsClosed is set. Closing disposes the timer once.
 */
using System.Windows;
using ZalreLia.UI.Dialogs.Common;

namespace ZalreLia.Controls
{
    public partial class CInOutMsg : CAnimationPopupWindowBase, IDisposable
    {

        public bool IsClosed;
        private bool mIsDisposed;
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public CInOutMsg(bool isIn, string userName, CWindowBase parent) : base(parent, true)
        {
            InitializeComponent();
            SetWindowSizeAndPosition();
            this.ShowInTaskbar = false;
            // When isIn is true, the joining text is shown. Otherwise the leaving text is shown.
            // Exactly one of the two messages is visible.
            if (isIn)
            {
                userNameIn.Text = userName;
                txtMessageIn.Visibility = Visibility.Visible;
                txtMessageOut.Visibility = Visibility.Collapsed;
            }
            else
            {
                userNameOut.Text = userName;
                txtMessageIn.Visibility = Visibility.Collapsed;
                txtMessageOut.Visibility = Visibility.Visible;
            }
            IsClosed = false;
            mIsDisposed = false;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag and the null check make repeated calls harmless. The timer is stopped and
        /// released only on the first call.
        /// </summary>
        protected virtual void Dispose(bool disposing)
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
        /// Closes without waiting for the timer, but restores the main board and sets IsClosed the
        /// same way the timed path does.
        /// </summary>
        public void CloseImediately()
        {
            MainWindow.Instance?.RestorePrimaryBoardTopmostWithChildWindows();
            IsClosed = true;
            base.Close();
        }
    }
}
