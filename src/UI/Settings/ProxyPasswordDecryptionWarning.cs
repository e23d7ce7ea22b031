/*
 * Tells the user once per loaded settings object that the saved proxy password could not be
 * decrypted (the settings store kept the ciphertext and set PreserveEncryptedProxyPassword) and
 * has to be typed again.
 */
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

internal static class ProxyPasswordDecryptionWarning
{
    internal static void ShowIfNeeded(RecordingSetting? setting)
    {
        if (setting == null || !setting.PreserveEncryptedProxyPassword || setting.ProxyPasswordDecryptionWarningShown) return;
        setting.ProxyPasswordDecryptionWarningShown = true;
        PopupHelper.ShowMessage(Properties.Resources.ProxyPasswordReentryRequired);
    }
}
