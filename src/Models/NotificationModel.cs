/*
 * Holds one notification list entry, with read state driving its text color and font weight for
 * binding.
 */
using System.Windows;
using ZalreLia.Enumes;

namespace ZalreLia.Models
{
    public class NotificationModel
    {
        public int Index { get; set; }
        public string DateTime { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
        public bool IsReaded { get; set; }
        public string Color
        {
            // Unread entries get the second color and bold text; read entries get the first color
            // and normal weight.
            get { return IsReaded ? "#2B2B2B" : "#D96A00"; }
        }
        public string FontWeight
        {
            get { return IsReaded ? "Normal" : "Bold"; }
        }
        public bool IsAllowShowing { get; set; }
        public string GroupId { get; set; }

    }

}
