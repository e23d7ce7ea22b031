/*
 * Exposes the static MessageStorage collections through IMeetingMessageStore as one shared
 * instance. Every getter and setter forwards directly, so assigning a property replaces the global
 * MessageStorage value that all other users of MessageStorage see.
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
    }
}
