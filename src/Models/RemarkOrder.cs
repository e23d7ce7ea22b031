/*
 * Parses and builds remark order identifiers made of a meeting prefix, a segment, a participant
 * and a positive number joined by underscores. Everything before the last underscore is kept as
 * Group.
 */
namespace ZalreLia.Models;

internal readonly record struct RemarkOrder(
    string Group,
    long Number,
    string Value)
{
    public RemarkOrder(string group, long number)
        : this(
            group,
            number,
            $"{group}_{number.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
    {
    }

    public static RemarkOrder? Parse(
        string? value,
        string? meetingId = null,
        string? userCode = null)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // With meetingId given, its length marks where the prefix ends, so a prefix containing
        // underscores still works; otherwise the first underscore ends it. Example: "m1_s_u2_5"
        // yields Group "m1_s_u2", participant "u2" and Number 5.
        var groupStart = meetingId?.Length ?? value.IndexOf('_');
        if (groupStart <= 0 ||
            groupStart >= value.Length ||
            value[groupStart] != '_' ||
            (meetingId is not null &&
             !value.AsSpan(0, groupStart).SequenceEqual(meetingId.AsSpan())))
        {
            return null;
        }

        var participantSeparator = value.IndexOf('_', groupStart + 1);
        var numberSeparator = value.LastIndexOf('_');
        // NumberStyles.None accepts digits only, so signs, spaces, 0 and overflowing numbers all
        // return null. "05" parses as 5, but Value keeps the original "05".
        if (participantSeparator <= groupStart + 1 ||
            numberSeparator <= participantSeparator + 1 ||
            value.AsSpan(
                    groupStart + 1,
                    participantSeparator - groupStart - 1)
                .IsWhiteSpace() ||
            !long.TryParse(
                value.AsSpan(numberSeparator + 1),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var number) ||
            number < 1)
        {
            return null;
        }

        var participant = value.AsSpan(
            participantSeparator + 1,
            numberSeparator - participantSeparator - 1);
        if (participant.IsWhiteSpace() ||
            (userCode is not null &&
             !participant.SequenceEqual(userCode.AsSpan())))
        {
            return null;
        }

        return new RemarkOrder(
            value[..numberSeparator],
            number,
            value);
    }
}
