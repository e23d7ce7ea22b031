/*
 * Splash window for the caption log that only loads its XAML-defined content when constructed.
 */
using System.Windows;

namespace ZalreLia
{
    /// <summary>
    /// CaptionLogSplashWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class CaptionLogSplashWindow : Window
    {
        public CaptionLogSplashWindow()
        {
            InitializeComponent();
        }
    }
}
