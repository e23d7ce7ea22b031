/*
 * What the meeting lists and participant lists show for a meeting or a person, worked out from the
 * API's fields. GetMeetingIcon gives a Segoe MDL2 glyph: a lock for a password meeting of someone
 * else whose password the user has not saved (an open lock once saved, with the key
 * "userCode|meetingId" that the password dialog stores under), a people glyph for a limited
 * meeting, and nothing otherwise. An avatar is the participant's face image (base64) or, without
 * one, the first letter of the name on the participant's colour.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalreLia.Extensions;
using ZalreLia.Services.Meetings;

namespace ZalreLia.UI.Shared;

internal static class MeetingPresentation
{
    private const string LockGlyph = "\uE72E";
    private const string UnlockGlyph = "\uE785";
    private const string LimitedGlyph = "\uE716";

    public static bool IsOwnedBy(string? ownerUserCode, string? currentUserCode) =>
        !string.IsNullOrEmpty(ownerUserCode) && ownerUserCode == currentUserCode;

    public static string GetOwnerVisibility(string? ownerUserCode, string? currentUserCode) =>
        IsOwnedBy(ownerUserCode, currentUserCode) ? "Visible" : "Collapsed";

    public static string GetMeetingIcon(bool existsPassword, string? currentUserCode, string? ownerUserCode, int meetingId) =>
        GetMeetingIcon(existsPassword, false, currentUserCode, ownerUserCode, meetingId);

    public static string GetMeetingIcon(bool existsPassword, bool limitParticipant, string? currentUserCode, string? ownerUserCode, int meetingId)
    {
        if (existsPassword && !IsOwnedBy(ownerUserCode, currentUserCode))
        {
            return MeetingPasswordService.ContainsSavedPassword(currentUserCode + "|" + meetingId) ? UnlockGlyph : LockGlyph;
        }
        return limitParticipant ? LimitedGlyph : string.Empty;
    }

    public static ImageSource CreateParticipantAvatar(string? faceImage, string? userName, string? codeColor)
    {
        byte[] bytes;
        try
        {
            bytes = string.IsNullOrEmpty(faceImage) ? CreateInitialAvatar(userName, codeColor) : Convert.FromBase64String(faceImage);
        }
        catch (FormatException)
        {
            bytes = CreateInitialAvatar(userName, codeColor);
        }

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static byte[] CreateInitialAvatar(string? userName, string? codeColor)
    {
        Color background = Color.FromRgb(0x88, 0x88, 0x88);
        try
        {
            if (!string.IsNullOrEmpty(codeColor)) background = (Color)ColorConverter.ConvertFromString(codeColor);
        }
        catch (FormatException)
        {
        }
        return ImageEx.ConvertTextToImage(string.IsNullOrEmpty(userName) ? "?" : userName[0].ToString(), "Arial", 70, background, Colors.White, 150, 150);
    }
}
