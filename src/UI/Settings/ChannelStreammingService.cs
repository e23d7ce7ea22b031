/*
 * Posts the signed-in user's recognition and translation languages to the web API through the
 * shared language update queue and returns the API result.
 */
using ZalreLia.Models;
using ZalreLia.Services.Settings;

namespace ZalreLia.UI.Settings;

internal static class ChannelStreammingService
{
    internal static Task<Result<UpdateUserLanguage>> UpdateLanguageAsync(string language, string secondLanguage)
        => UserLanguageUpdateQueue.EnqueueAsync(MainWindow.Instance.ApiContext, AppContext.User.UserCode,
            language, secondLanguage, CancellationToken.None);
}
