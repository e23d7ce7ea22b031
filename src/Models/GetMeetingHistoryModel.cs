/*
 * Holds one page of meeting history with preview remarks. Each Meeting notifies bindings when its
 * content changes. It derives its icon and owner marker from its fields and current_user_code each
 * time they are read.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalreLia.Models
{
    [ModelAtr("meetings", "caption", "history", true, false)]
    public class GetMeetingHistoryModel
    {
        /// <summary>
        /// Only content raises PropertyChanged; changes to other properties, including
        /// is_delete_select, are not announced to bindings.
        /// </summary>
        public class Meeting : INotifyPropertyChanged
        {
            private string previewContent;


            public event PropertyChangedEventHandler PropertyChanged;
            public int id { get; set; }
            public string name { get; set; }
            public string user_code { get; set; }

            //if add ,update ,delete>start get meeting history model,it shows the result.
            //using hidden value to update for `meeting.content`, even if not add ,delete, ... that can Bindable and can update
            public string content
            {
                get
                {
                    return previewContent;
                }
                set
                {
                    // Assigning the same text again returns early, so no redundant change
                    // notification reaches the UI.
                    if (previewContent == value)
                        return;

                    previewContent = value;
                    // The event uses the literal name "content", which must match the property
                    // name for bindings to refresh.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("content"));
                }
            }
            public string started_at { get; set; }
            public bool exists_password { get; set; }
            public List<Remark> remarks { get; set; }

            public string current_user_code { get; set; }
            //delete select list meeting
            public bool is_delete_select { get; set; }

            /// <summary>
            /// Uses the GetMeetingIcon overload without limit_participant, unlike
            /// MeetingsFullModel.Meeting.icon.
            /// </summary>
            public string icon => ZalreLia.UI.Shared.MeetingPresentation.GetMeetingIcon(exists_password, current_user_code, user_code, id);

            /// <summary>
            /// Computed from user_code and current_user_code on every read.
            /// </summary>
            public string owner => ZalreLia.UI.Shared.MeetingPresentation.GetOwnerVisibility(user_code, current_user_code);


        }

        public class Remark
        {
            public int id { get; set; }
            public string content { get; set; }
        }

        public string token { get; set; }
        public int total_meetings { get; set; }
        public int total_pages { get; set; }
        public List<Meeting> meetings { get; set; }
    }


}
