/*
 * Plain splash window; its constructor does nothing beyond loading the XAML layout.
 */
using System.Windows;

namespace ZalreLia
{
    /// <summary>
    /// SplashWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }
    }
}
