/*
 * Lists the three ways subtitles are published: in realtime, after review, or from a script.
 */
namespace ZalreLia.Services.Meetings;

/// <summary>
/// 字幕の公開方式を表す。
/// </summary>
internal enum SubtitlePublicationMode
{
    Realtime,
    Review,
    Script
}
