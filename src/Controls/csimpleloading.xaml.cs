/*
 * Loading window that is sized and placed from its parent on construction and kept out of the
 * taskbar; with showUpdateNotification it adds a right-aligned update notification, using the
 * login surface, to the header grid.
 */
namespace ZalreLia.Controls
{
    public partial class CSimpleLoading : CLoadingWindowBase
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="window">親ウィンドウ</param>
        /// <param name="isTopmost">最前面表示</param>
        public CSimpleLoading(CWindowBase window, bool isTopmost, bool showUpdateNotification = false) : base(window, isTopmost)
        {
            InitializeComponent();

            if (showUpdateNotification)
            {
                UpdateHeader.Children.Add(new ZalreLia.UI.Shared.Controls.UpdateNotification
                {
                    Surface = ZalreLia.UI.Shared.Controls.UpdateNotificationSurface.Login,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                });
            }
            this.ShowInTaskbar = false;
            SetWindowSizeAndPosition();
        }
    }
}
