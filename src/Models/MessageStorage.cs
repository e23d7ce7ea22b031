/*
 * Process-wide static lists of displayed messages, summaries, sidebar participants and
 * participating user codes. None is initialized here, so each stays null until assigned.
 */
using ZalreLia.Speech;

namespace ZalreLia.Models
{
    // グローバルで保有する値
    public static class MessageStorage
    {
        public static ObservableCollectionEX<DisplayMessage> Messages { get; set; }
        public static ObservableCollectionEX<DisplayMessage?> Summaries { get; set; }
        public static List<ParticipantsMeetingCommonModel.Participant> Users { get; set; }  // サイドバーに表示する参加者リスト
        public static List<string> ParticipationUserCodeList { get; set; }
    }
}
