/*
 * Exposes the static MessageStorage collections through IMeetingMessageStore as one shared
 * instance. Every getter and setter forwards directly, so assigning a property replaces the global
 * MessageStorage value that all other users of MessageStorage see. AppContext hands it out as the
 * ObservableMessageStore; PromoteStreamEnd marks the row of a stream whose remark was published.
 */
using System.Collections.Generic;
using ZalreLia.Models;

namespace ZalreLia.Services.Meetings
{
    internal sealed class LegacyMeetingMessageStore : IMeetingMessageStore
    {
        /// <summary>
        /// The private constructor makes this the only instance; it holds no state of its own.
        /// </summary>
        public static LegacyMeetingMessageStore Instance { get; } = new LegacyMeetingMessageStore();

        private LegacyMeetingMessageStore()
        {
        }

        public ObservableCollectionEX<DisplayMessage> Messages
        {
            get => MessageStorage.Messages;
            set => MessageStorage.Messages = value;
        }

        public ObservableCollectionEX<DisplayMessage> Summaries
        {
            get => MessageStorage.Summaries;
            set => MessageStorage.Summaries = value;
        }

        public List<ParticipantsMeetingCommonModel.Participant> Users
        {
            get => MessageStorage.Users;
            set => MessageStorage.Users = value;
        }

        public List<string> ParticipationUserCodeList
        {
            get => MessageStorage.ParticipationUserCodeList;
            set => MessageStorage.ParticipationUserCodeList = value;
        }

        /// <summary>
        /// A published remark ends its stream: the Recording row of that stream (by its recognition
        /// result id, or by its remark order for other speakers) is marked as awaiting its final,
        /// as a stream-end status marks it, so later interim results skip it and the final claims
        /// it. A blank id, or no such row, changes nothing.
        /// </summary>
        public void PromoteStreamEnd(string streamingId)
        {
            if (string.IsNullOrWhiteSpace(streamingId) || Messages == null)
            {
                return;
            }

            var recording = Messages.LastOrDefault(message => message.Status == Enumes.MessageStatusEnum.Recording
                && (message.RecognitionResultId == streamingId || message.WebSocketRemarkOrder?.Value == streamingId));
            if (recording != null)
            {
                recording.IsAwaitingFinal = true;
            }
        }
    }
}
