/*
 * Reply of the viewing-info endpoint. Here meeting_id arrives as an integer, while the other
 * meeting models hold meeting ids as strings.
 */
namespace ZalreLia.Models;
[ModelAtr("meetings", "caption", "viewing/info", true, false)]
public class ShareBrowser
{
    public ShareBrowserData? viewing_info { get; set; }
    public string? token { get; set; }

    // エラー情報
    public string? error_code { get; set; }
    public string? error_discription { get; set; }

    public class ShareBrowserData
    {
        public int meeting_id { get; set; }
        public string? meeting_url { get; set; }
        public string? viewing_password { get; set; }
        public bool browser_viewing_keyboard { get; set; }
    }
}
