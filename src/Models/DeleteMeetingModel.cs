/*
 * Holds the reply to a bulk meeting delete: besides the token and error pair, status_message
 * reports one outcome per meeting.
 */
using System.Collections.Generic;

namespace ZalreLia.Models
{
    [ModelAtr("meetings", "caption", "deletes", true, false)]
    public class DeleteMeetingModel
    {
        public class StatusMessage
        {
            public int meeting_id { get; set; }
            public bool status { get; set; }
            public string reason { get; set; }
        }

        public string token { get; set; }
        public string error_code { get; set; }
        public string error_discription { get; set; }
        /// <summary>
        /// Each entry pairs a meeting_id with its own status and reason.
        /// </summary>
        public List<StatusMessage> status_message { get; set; }

    }
}
