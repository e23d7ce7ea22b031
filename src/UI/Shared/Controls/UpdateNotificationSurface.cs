using System.Windows;
using System.Windows.Controls;
using ZalreLia.Services.Updates;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// 更新通知を表示する画面を表す。
/// </summary>
public enum UpdateNotificationSurface
{
    /// <summary>
    /// メインビューの上端に固定して表示する。
    /// </summary>
    MainWindow,

    /// <summary>
    /// サーバーID入力中のログインウィンドウ上端に表示する。
    /// </summary>
    Login
}
