/*
 * Covers meeting lookup by PIN, the password check, joining and saving a password.
 * JoinMeetingDetail is never parsed and SaveMeetingPassword has no fields, so for those only
 * status and raw body carry information.
 */
namespace ZalreLia.Models;

[ModelAtr("meetings", "caption", "pincode", true, false)]
public class MeetingsLiteModel
{
    public string? meeting_id { get; set; }
    public string? meeting_name { get; set; }
}

[ModelAtr("meetings", "caption", "meeting_password/check", true, false)]
public class PasswordCheckingRequestModel
{
    public bool result { get; set; }
}

[ModelAtr("meetings", "caption", "join", false, false)]
public class JoinMeetingDetail
{
}

[ModelAtr("meetings", "caption", "meeting_password/set", true, false)]
public class SaveMeetingPassword
{
}
