/*
 * The language pair the caption board sends to the server after a language swap (PanelStream
 * SendLangInfo): the recognition language, the second (translation) language or "non", and the
 * action to run once the server has accepted the change. cza is the completion handed to
 * UserLanguageUpdateQueue.
 */
using System;
using System.Net;

namespace ZalreLia.Models;

public class changeDicSetting
{
    public string language { get; set; }
    public string secondLanguage { get; set; }
    public Action onSuccess { get; set; }

    /// <summary>
    /// Runs onSuccess only for an accepted (HTTP 200) update, on the UI thread: the queue reports
    /// on its worker thread and onSuccess reconfigures the board.
    /// </summary>
    public Action<Result<UpdateUserLanguage>> cza => result =>
    {
        if (result?.StatusCode == HttpStatusCode.OK && onSuccess != null)
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(onSuccess);
    };
}
