// The sign-in, meeting and dictionary jobs through the program's own classes (ApiContext and its
// Model<T> calls, the services over them, S3Manager) against the web API and S3 stand-in.
extern alias standin;

#nullable disable

using System.Net;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Meetings;
using Xunit;
using AppContext = ZalreLia.AppContext;

namespace FenveRix.Tests.Servers;

[Collection("AppContext")]
public sealed class WebApiTests : IDisposable
{
    private readonly StandInServer server = new();

    public void Dispose()
    {
        AppContext.SetUserInfo(null);
        server.Dispose();
    }

    /// <summary>Signs in as Login.LoginProcessing does and makes the user current.</summary>
    private static UserInfo SignIn(SchemaVersionEnum version, string email, string password, string groupCode = "G1")
    {
        var api = new ApiContext(version);
        var result = version == SchemaVersionEnum.Lite
            ? api.UserLoginLiteVersion.PostCall(ApiConst.LiteVersion.Params.Login, email, password)
            : Widen(api.UserLoginFullVersion.PostCall(ApiConst.FullVersion.Params.Login, email, password, groupCode));
        Assert.Equal(HttpStatusCode.OK, result.StatusCode);
        Assert.True(LoginIdentityPolicy.MatchesResponse(email, result.Data));
        var user = new UserInfo
        {
            UserName = result.Data.name, UserCode = result.Data.code, Token = result.Data.token ?? "", Email = result.Data.email,
            GroupCode = version == SchemaVersionEnum.Lite ? "deh_12345" : groupCode, Password = password, Version = version,
        };
        AppContext.SetUserInfo(user);
        return user;
    }

    /// <summary>
    /// The request ChannelMeetingService.CreateNewMeetingChannel sends (its result type holds a WPF
    /// control's nested type, so the service itself does not run here).
    /// </summary>
    private static Result<NewMeetingChannelModel> NewMeeting(ApiContext api, UserInfo host) =>
        api.NewMeetingChannelCommonVersion.GetWithHeaderCall(AuthenticatedRequestHeaders.Create(host),
            new List<HttpStatusCode> { HttpStatusCode.Conflict, HttpStatusCode.Created, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized });

    private static Result<LoginModel> Widen(Result<LoginFullModel> full) =>
        new() { StatusCode = full.StatusCode, Success = full.Success, Message = full.Message, Data = full.Data };

    /// <summary>A password as typed, with the quote and backslash registration allows: it must arrive as typed.</summary>
    private const string Typed = "p\"w\\1";

    [Fact]
    public void FullAndLiteSignInKeepARegisteredPasswordAndRefuseCallsWithoutTheSession()
    {
        var register = new ApiContext(SchemaVersionEnum.Full).CreateAccountCommonVersion.PostCall(
            ApiConst.ObnoZa2019.Params.CreateAccount, "Aiko", "aiko@example.com", Typed, Typed, "G1");
        Assert.Equal(HttpStatusCode.Created, register.StatusCode);

        var lite = SignIn(SchemaVersionEnum.Lite, "aiko@example.com", Typed);
        var full = SignIn(SchemaVersionEnum.Full, "aiko@example.com", Typed);
        Assert.Equal(lite.UserCode, full.UserCode);
        Assert.Equal("Aiko", full.UserName);
        var api = new ApiContext(SchemaVersionEnum.Full);
        Assert.True(api.CheckToken(suppressDialogs: true));

        // Another password is refused with the text the login screen recognises.
        var refused = api.UserLoginFullVersion.PostCall(ApiConst.FullVersion.Params.Login, "aiko@example.com", "pw2", "G1");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains(MessageDefault.ResponseMessages[1], refused.Message);

        // A call without the session token, and every call once another sign-in took the session,
        // are refused; the token check then reports the session over.
        var listBody = ApiConst.FullVersion.Params.Meetings;
        var noToken = api.MeetingsFullVersion.PostWithHeaderCall(
            new Dictionary<string, string> { ["Code"] = full.UserCode }, listBody, full.UserCode, "G1", 200, 0, "0");
        Assert.Equal(HttpStatusCode.Unauthorized, noToken.StatusCode);
        var elsewhere = api.UserLoginFullVersion.PostCall(ApiConst.FullVersion.Params.Login, "aiko@example.com", Typed, "G1");
        Assert.Equal(HttpStatusCode.OK, elsewhere.StatusCode);
        var stale = api.MeetingsFullVersion.PostWithHeaderCall(
            AuthenticatedRequestHeaders.Create(full), listBody, full.UserCode, "G1", 200, 0, "0");
        Assert.Equal(HttpStatusCode.Unauthorized, stale.StatusCode);
        Assert.False(api.CheckToken(suppressDialogs: true));
    }

    [Fact]
    public async Task AMeetingIsCreatedListedProtectedRenamedAndItsRemarksRead()
    {
        var host = SignIn(SchemaVersionEnum.Full, "host@example.com", "pw");
        var api = new ApiContext(SchemaVersionEnum.Full);
        var created = NewMeeting(api, host);
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var id = created.Data.meeting.id;
        // While it runs, its host asking for a new one gets it back as the existing meeting.
        var again = NewMeeting(api, host);
        Assert.Equal((HttpStatusCode.Conflict, id), (again.StatusCode, again.Data.meeting.id));

        var headers = AuthenticatedRequestHeaders.Create(host);
        var codes = new List<HttpStatusCode> { HttpStatusCode.OK, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized };
        var body = api.SaveMeetingPasswordFullVersion.CreateHttpPostParamString(ApiConst.ObnoZa2019.Params.SaveMeetingPassword, id, "abc123");
        Assert.Equal(HttpStatusCode.OK, api.SaveMeetingPasswordFullVersion.PostWithHeaderCall(headers, codes, body).StatusCode);
        Assert.True(MeetingPasswordService.Exists(api, id, host.UserCode));
        bool Check(string password) => api.PasswordCheckingRequestFullVersion.PostCall(
            ApiConst.FullVersion.Params.PasswordCheckingRequest, host.UserCode, id, password).Data.result;
        Assert.True(Check("abc123"));
        Assert.False(Check("abc"));

        var rename = api.ChangeMeetingNameCommonVersion.PostWithHeaderCall(headers, ApiConst.CommonVersion.Params.ChangeMeetingName, id, "Weekly \"sync\" \\ 1");
        Assert.Equal(HttpStatusCode.OK, rename.StatusCode);
        var listed = api.MeetingsFullVersion.PostWithHeaderCall(
            headers, ApiConst.FullVersion.Params.Meetings, host.UserCode, host.GroupCode, 200, 0, "0");
        var meeting = Assert.Single(listed.Data.meeting_list);
        Assert.Equal((id, "Weekly \"sync\" \\ 1", true), (meeting.id.ToString(), meeting.name, meeting.exists_password));

        // Remarks as the meeting socket keeps them; the second was hidden there.
        var state = server.Service<standin::ServiceStandIn.StandInState>();
        lock (state.Gate)
        {
            var remarks = state.Meetings[int.Parse(id)].Remarks;
            remarks.Add(new() { Id = 1, UserCode = host.UserCode, UserName = "host", Content = "hello", Diarization = "Speaker 1" });
            remarks.Add(new() { Id = 2, UserCode = host.UserCode, UserName = "host", Content = "oops", Hidden = true });
        }

        // The loader needs OK from the participant list too (its rows hold a WPF image, so they stay unread here).
        var snapshot = await MeetingHistoryLoader.LoadAsync(api, host.UserCode, host.Token, id, 0, CancellationToken.None);
        Assert.Equal(new[] { ("hello", 0), ("oops", 4) }, snapshot.Remarks.Select(remark => (remark.content, remark.remark_type)));
        Assert.Equal(new[] { "Speaker 1" }, snapshot.Diarization.label_list);
        var history = api.GetMeetingHistory.PostWithHeaderCall(
            headers, ApiConst.FullVersion.Params.Meetings, host.UserCode, host.GroupCode, 10, 0, "0");
        Assert.Equal("hello", Assert.Single(Assert.Single(history.Data.meetings).remarks).content);
    }

    [Fact]
    public void AMeetingNameWithATabIsRenamedAsTyped()
    {
        var host = SignIn(SchemaVersionEnum.Full, "tab@example.com", "pw");
        var api = new ApiContext(SchemaVersionEnum.Full);
        var id = NewMeeting(api, host).Data.meeting.id;
        var headers = AuthenticatedRequestHeaders.Create(host);

        var rename = api.ChangeMeetingNameCommonVersion.PostWithHeaderCall(headers, ApiConst.CommonVersion.Params.ChangeMeetingName, id, "Weekly\tsync");
        Assert.Equal(HttpStatusCode.OK, rename.StatusCode);
        var listed = api.MeetingsFullVersion.PostWithHeaderCall(
            headers, ApiConst.FullVersion.Params.Meetings, host.UserCode, host.GroupCode, 200, 0, "0");
        Assert.Equal("Weekly\tsync", Assert.Single(listed.Data.meeting_list).name);
    }

    [Fact]
    public void InvitationCodeAndDeepLinkLeadBackToTheMeeting()
    {
        var host = SignIn(SchemaVersionEnum.Full, "host@example.com", "pw", "G7");
        var api = new ApiContext(SchemaVersionEnum.Full);
        var id = NewMeeting(api, host).Data.meeting.id;

        var pin = ChannelMeetingService.GetInvitationPinCode(id, api).Value;
        var found = api.MeetingsLiteVerion.GetCall("{0}", pin.pin_code);
        Assert.Equal(id, found.Data.meeting_id);

        // The link's query carries what App's start-up decoder reads back.
        var link = new Uri(ChannelMeetingService.GetInvitationDeepLink(id, api).Value);
        var query = link.Query.TrimStart('?').Split('&').Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => EncryptionHelper.decrypt2(Uri.UnescapeDataString(pair[1]), "<DEEP_LINK_DECRYPTION_KEY>"));
        Assert.Equal((id, "G7"), (query["meetingId"], query["gCode"]));
        var check = ChannelMeetingService.CheckDeepLink(query["gCode"], query["meetingId"], api);
        Assert.True(check.IsSuccess && check.Value.permission);
    }

    [Fact]
    public void TheUserDictionaryGoesUpAndComesBackAndAnAbsentOneIsNoError()
    {
        var user = SignIn(SchemaVersionEnum.Full, "dict@example.com", "pw");
        var dictionary = new PList { ["words"] = new List<object> { "東京" } };
        Assert.True(dictionary.ServerSave());

        var downloaded = Path.Combine(server.S3Folder, "download", "UserDictionary.plist");
        using var s3 = new S3Manager(user.Version);
        Assert.True(s3.S3DownloadFile("user.dictionary", downloaded, "c001/" + user.UserCode + "/UserDictionary.plist"));
        Assert.Equal(new List<object> { "東京" }, new PList(downloaded)["words"]);
        Assert.False(s3.S3DownloadFile("user.dictionary", downloaded + ".2", "c001/nobody/UserDictionary.plist"));
    }
}
