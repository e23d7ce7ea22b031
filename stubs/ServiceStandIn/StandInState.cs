/*
 * The stand-in's state for one run, shared by its parts: users and their session tokens, the
 * tokens issued for the speech server, meetings with their participants, remarks and diarization
 * labels. Every part locks Gate around reads and writes.
 */
namespace ServiceStandIn;

public sealed class StandInState
{
    public StandInState(string s3Folder)
    {
        S3Folder = s3Folder;
    }

    public object Gate { get; } = new();

    /// <summary>The folder S3 objects live in, one file per bucket and key.</summary>
    public string S3Folder { get; }

    public Dictionary<string, UserRecord> UsersByCode { get; } = new();

    /// <summary>Session token (the Access-Token header) to user code.</summary>
    public Dictionary<string, string> SessionTokens { get; } = new();

    /// <summary>Tokens issued by get/yyapis/token, with their expiry, that the speech server accepts.</summary>
    public Dictionary<string, DateTimeOffset> SpeechTokens { get; } = new();

    public Dictionary<int, MeetingRecord> Meetings { get; } = new();

    public int NextMeetingId { get; set; } = 1;

    public int NextRemarkId { get; set; } = 1;
}

public sealed class UserRecord
{
    public string UserCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Password { get; set; }
    public string GroupCode { get; set; } = "";
    public string FaceImage { get; set; } = "";
    public string Language { get; set; } = "";
    public string SecondLanguage { get; set; } = "";
    public string CodeColor { get; set; } = "";
    /// <summary>The app version the user last reported (usage_version).</summary>
    public string AppVersion { get; set; } = "";
    /// <summary>The board state last posted (states/caption/new): 1 idle, 2 a board open, 3 recognising.</summary>
    public int AppState { get; set; }
    /// <summary>Device ids of the user's own engines (my_engine/connect), offered as speech models.</summary>
    public List<string> Engines { get; } = new();
}

public sealed class MeetingRecord
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string GroupCode { get; set; } = "";
    /// <summary>The creator's user code.</summary>
    public string UserCode { get; set; } = "";
    public DateTimeOffset StartedAt { get; set; }
    public string? Password { get; set; }
    public bool LimitParticipant { get; set; }
    /// <summary>User codes invited to a limited meeting (the creator is not among them).</summary>
    public List<string> Participants { get; } = new();
    /// <summary>User codes that joined the meeting (meetings/caption/join, the socket's subscribe and the creator).</summary>
    public List<string> Attendees { get; } = new();
    public string? PinCode { get; set; }
    public DateTimeOffset PinCreatedAt { get; set; }
    /// <summary>Whether browser viewers may type (meetings/caption/viewing/use/keyboard).</summary>
    public bool BrowserKeyboard { get; set; }
    public bool Finished { get; set; }
    public List<RemarkRecord> Remarks { get; } = new();
}

public sealed class RemarkRecord
{
    public int Id { get; set; }
    public string RemarkUuid { get; set; } = "";
    public string UserCode { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Content { get; set; } = "";
    /// <summary>The language Content is in; an edit_remark in another language edits a translation.</summary>
    public string Language { get; set; } = "";
    /// <summary>Translations by language code, as put_message or put_translated_remark give them and list_two reads them.</summary>
    public Dictionary<string, string> Translations { get; } = new();
    public string Diarization { get; set; } = "";
    public string AudioPath { get; set; } = "";
    public string ImageFileName { get; set; } = "";
    public int RemarkType { get; set; }
    public bool Hidden { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset SpeechedAt { get; set; }
}
