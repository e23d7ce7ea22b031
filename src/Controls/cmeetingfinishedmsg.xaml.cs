/*
 * Animated popup that lowers the main window's primary board once it has loaded and restores that
 * board's topmost state with its child windows just before the grow animation completes; both
 * steps are skipped when no main window instance exists.
 */
using ZalreLia.Properties;
using System.Windows;

namespace ZalreLia.Controls
{
    public partial class CMeetingFinishedMsg : CAnimationPopupWindowBase
    {
        public CMeetingFinishedMsg(CWindowBase parent) : base(parent, true)
        {
            InitializeComponent();
            SetWindowSizeAndPosition();
            ShowInTaskbar = false;
        }

        protected override void AfterLoadAction()
        {
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
        }

        protected override void BeforeGrowAnimationCompletedAction()
        {
            MainWindow.Instance?.RestorePrimaryBoardTopmostWithChildWindows();
        }

    }
}
