/*
 * Defines immutable outcome objects for meeting API calls and for meeting creation. Constructors
 * and setters are private, so the Success and Failure factories are the only way to build them. A
 * failure carries a message and a flag saying proxy authentication is needed, while a success
 * carries a value or the meeting details. Creation results always expose non-null participant and
 * refused-name lists, which are empty when none were given.
 */
using System.Collections.Generic;
using ZalreLia.Controls;

namespace ZalreLia.Services.Meetings;

public sealed class ChannelMeetingApiResult<T>
{
    public bool IsSuccess { get; private set; }
    public bool RequiresProxyAuthentication { get; private set; }
    public string? Message { get; private set; }
    public T? Value { get; private set; }

    private ChannelMeetingApiResult()
    {
    }

    /// <summary>
    /// Success leaves Message null and the proxy flag false.
    /// </summary>
    public static ChannelMeetingApiResult<T> Success(T value) => new() { IsSuccess = true, Value = value };
    /// <summary>
    /// Failure leaves IsSuccess false and Value at its default.
    /// </summary>
    public static ChannelMeetingApiResult<T> Failure(string message, bool requiresProxyAuthentication = false) => new() { Message = message, RequiresProxyAuthentication = requiresProxyAuthentication };
}

public sealed class ChannelMeetingCreationResult
{
    public bool IsSuccess { get; private set; }
    public bool IsExistingMeeting { get; private set; }
    public bool RequiresProxyAuthentication { get; private set; }
    public string? Message { get; private set; }
    public string? MeetingId { get; private set; }
    public string? MeetingName { get; private set; }
    public string? OwnerUserCode { get; private set; }
    public string? Password { get; private set; }
    public IReadOnlyList<CLimitedNewMeeting.SearchedUser> Participants { get; private set; } = [];
    public IReadOnlyList<string> RefusedParticipantNames { get; private set; } = [];

    private ChannelMeetingCreationResult()
    {
    }

    /// <summary>
    /// A success can still carry a message and the proxy flag, and IsExistingMeeting is set only
    /// from the caller's argument.
    /// </summary>
    public static ChannelMeetingCreationResult Success(string meetingId, string meetingName, string ownerUserCode, string? password, bool isExistingMeeting = false, IReadOnlyList<CLimitedNewMeeting.SearchedUser>? participants = null, IReadOnlyList<string>? refusedParticipantNames = null, string? message = null, bool requiresProxyAuthentication = false)
    {
        return new ChannelMeetingCreationResult
        {
            IsSuccess = true,
            IsExistingMeeting = isExistingMeeting,
            RequiresProxyAuthentication = requiresProxyAuthentication,
            MeetingId = meetingId,
            MeetingName = meetingName,
            OwnerUserCode = ownerUserCode,
            Password = password,
            Participants = participants ?? [],
            RefusedParticipantNames = refusedParticipantNames ?? [],
            Message = message
        };
    }

    /// <summary>
    /// Failure sets only the message and the proxy flag, so MeetingId, MeetingName, OwnerUserCode
    /// and Password stay null.
    /// </summary>
    public static ChannelMeetingCreationResult Failure(string message, bool requiresProxyAuthentication = false)
    {
        return new ChannelMeetingCreationResult
        {
            Message = message,
            RequiresProxyAuthentication = requiresProxyAuthentication,
            Participants = [],
            RefusedParticipantNames = []
        };
    }
}
