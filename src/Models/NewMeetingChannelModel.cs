/*
 * Reply of the meeting-creation endpoint. Model<T> also treats a 409 whose meeting is filled as
 * refreshing the session, which applies only when the caller accepts Conflict so that the body
 * gets parsed.
 */
namespace ZalreLia.Models;

[ModelAtr("meetings", "caption", "new", true, false)]
public class NewMeetingChannelModel
{
    public Meeting? meeting { get; set; }

    public string? token { get; set; }
    public string? error_code { get; set; }
    public string? error_discription { get; set; }

    public class Meeting
    {
        public string? id { get; set; }
        public string? name { get; set; }
        public string? place_id { get; set; }
        public string? user_code { get; set; }
        public string? password { get; set; }

        public int created_by { get; set; }
        public bool exists_password { get; set; }
    }
}
