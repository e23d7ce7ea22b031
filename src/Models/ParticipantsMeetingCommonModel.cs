/*
 * Holds a meeting's participant list. After loading, CreateAvatarImage builds each participant's
 * avatar from their face image, name and color code. Code and Name read and write user_code and
 * user_name under other names.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ZalreLia.Models
{
    [ModelAtr("participants", "caption", "list", true, true)]
    public class ParticipantsMeetingCommonModel
    {
        public class Participant
        {
            public string user_code { get; set; }
            public string user_name { get; set; }
            public string code_color { get; set; }
            public string face_image { get; set; }
            public string background { get; set; }

            /// <summary>
            /// Set only by CreateAvatarImage, so it stays null until that call.
            /// </summary>
            public ImageSource avatar { get; private set; }

            public bool isTyping { get; set; }


            public void CreateAvatarImage() => avatar = ZalreLia.UI.Shared.MeetingPresentation.CreateParticipantAvatar(face_image, user_name, code_color);
            public string Code { get => user_code; set => user_code = value; }
            public string Name { get => user_name; set => user_name = value; }
            public string user_name_constanst { get; set; }


        }

        public List<Participant> data { get; set; }

        /// <summary>
        /// data must be non-null; each avatar is rebuilt from that participant's current fields.
        /// </summary>
        public void CreateAvatarImage()
        {
            foreach (var participant in data)
                participant.CreateAvatarImage();
        }
    }
}
