/*
 * The display board's background and clock options kept in BoardBackgroundSettings. The settings
 * page's selectors use each member's number as their item index, and the reception config names
 * the members as text.
 */
namespace ZalreLia.Models;

/// <summary>会議ボードの背景の種類。</summary>
public enum BoardBackgroundKind
{
    None,
    Color,
    Image,
    Video,
}

/// <summary>背景の写真・動画の配置。</summary>
public enum BoardMediaLayout
{
    Fill,
    Fit,
    Cover,
}

/// <summary>時計の時刻表示形式。</summary>
public enum BoardClockTimeFormat
{
    Hhmm,
    TwentyFourHour,
}

/// <summary>時計の日付表示形式。</summary>
public enum BoardClockDateFormat
{
    None,
    Japanese,
}

/// <summary>時計の焼き付き軽減。</summary>
public enum BoardClockProtection
{
    Off,
    Standard,
    Move,
}
