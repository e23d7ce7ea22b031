/*
 * Wraps the meeting REST endpoints in static methods. Each one builds authenticated headers from
 * AppContext.User, sends one request through an ApiContext endpoint and turns the status into a
 * ChannelMeetingCreationResult or ChannelMeetingApiResult. A 407 response is always reported
 * through requiresProxyAuthentication with no message, so the caller can tell a proxy challenge
 * apart from other failures. All other failures get their text from GetErrorMessage. Creating an
 * open meeting can chain into SetRandomPassword, which posts a generated password and then records
 * it, encrypted, in the local JSON file at AppConfig.MeetingPasswordPath under the user code and
 * meeting id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using ZalreLia.Contanst;
using static ZalreLia.Controls.CLimitedNewMeeting;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;

namespace ZalreLia.Services.Meetings
{
    public class ChannelMeetingService
    {
        /// <summary>
        /// Prefers Name, then Mail, then the caller's fallback, and treats whitespace-only values
        /// as missing. For example, a participant with Name " " and Mail "a@x" yields "a@x", and a
        /// null participant yields the fallback.
        /// </summary>
        private static string GetParticipantDisplayName(SearchedUser participant, string fallback)
        {
            if (participant != null)
            {
                if (!string.IsNullOrWhiteSpace(participant.Name))
                {
                    return participant.Name;
                }

                if (!string.IsNullOrWhiteSpace(participant.Mail))
                {
                    return participant.Mail;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Drops null participants, blank mails and duplicate addresses. A null sequence gives an
        /// empty list, so the request body always carries a participants array.
        /// </summary>
        private static List<string> GetParticipantMails(IEnumerable<SearchedUser> participants)
        {
            if (participants == null)
            {
                return new List<string>();
            }
            return participants.Where((SearchedUser it) => it != null && !string.IsNullOrWhiteSpace(it.Mail)).Select((SearchedUser it) => it.Mail).Distinct().ToList();
        }

        /// <summary>
        /// The anonymous type's property names become the JSON keys, giving a body of the form
        /// {"user_code":...,"participants":[...]}.
        /// </summary>
        private static string CreateLimitedMeetingJsonBody(string userCode, IEnumerable<SearchedUser> participants)
        {
            var body = new
            {
                user_code = userCode,
                participants = GetParticipantMails(participants)
            };
            return Newtonsoft.Json.JsonConvert.SerializeObject(body);
        }

        /// <summary>
        /// Asks the server for a new open meeting. A Conflict carrying a meeting means one already
        /// exists: it is returned with isExistingMeeting set and an empty password. A Created
        /// response returns the new meeting, and gets a random password when defaultPw is true and
        /// the server sent none. Any other status, or a response without a meeting payload, becomes
        /// a failure.
        /// </summary>
        public static ChannelMeetingCreationResult CreateNewMeetingChannel(ApiContext apiContext, bool defaultPw = false)
        {
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            // Only Conflict and Created are handled below. BadRequest, Unauthorized and any
            // unlisted status all end in the failure branch at the bottom.
            List<HttpStatusCode> responseCode = new List<HttpStatusCode>
            {
                HttpStatusCode.Conflict,
                HttpStatusCode.Created,
                HttpStatusCode.BadRequest,
                HttpStatusCode.Unauthorized
            };

            Result<NewMeetingChannelModel> response = apiContext.NewMeetingChannelCommonVersion.GetWithHeaderCall(headers, responseCode);

            // Checked before anything else, so a proxy challenge never becomes a user-facing error
            // message.
            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return ChannelMeetingCreationResult.Failure(null, requiresProxyAuthentication: true);
            }

            if (response.StatusCode == HttpStatusCode.Conflict && response.Data?.meeting != null)
            {
                ClsLog.Info("会議の主催 既存会議に入ります。");
                return ChannelMeetingCreationResult.Success(
                    response.Data.meeting.id,
                    response.Data.meeting.name,
                    response.Data.meeting.user_code,
                    "",
                    isExistingMeeting: true);
            }

            if (response.StatusCode == HttpStatusCode.Created && response.Data?.meeting != null)
            {
                // A null server password is normalised to an empty string, so the IsNullOrEmpty
                // check below covers both cases.
                string meetingPassword = response.Data.meeting.password ?? "";
                string warningMessage = null;
                bool requiresProxyAuthentication = false;

                // Only a missing password is filled in; a password the server already returned is
                // kept. If setting the password fails, meetingPassword becomes empty and
                // warningMessage carries the reason, while creation is still reported as a
                // success.
                if (defaultPw && string.IsNullOrEmpty(meetingPassword))
                {
                    meetingPassword = SetRandomPassword(response.Data.meeting.id, apiContext, out warningMessage, out requiresProxyAuthentication);
                }

                ClsLog.Info("会議の主催 新規会議を作成しました。");
                return ChannelMeetingCreationResult.Success(
                    response.Data.meeting.id,
                    response.Data.meeting.name,
                    response.Data.meeting.user_code,
                    meetingPassword,
                    message: warningMessage,
                    requiresProxyAuthentication: requiresProxyAuthentication);
            }

            ClsLog.Error(response.StatusCode);
            return ChannelMeetingCreationResult.Failure(
                GetErrorMessage(response.Message, response.Data?.error_discription));
        }

        /// <summary>
        /// Creates an invite-only meeting for the participants' mail addresses, and only Created
        /// counts as success. The server's refusal_participants lists the mails it would not
        /// invite. These are turned into display names for the caller and removed from the accepted
        /// participants.
        /// </summary>
        public static ChannelMeetingCreationResult CreateNewLimitedMeetingChannel(ApiContext apiContext, IReadOnlyList<SearchedUser> participants)
        {
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            List<HttpStatusCode> responseCode = new List<HttpStatusCode> { HttpStatusCode.Created };

            // The body is built from the signed-in user's code and the cleaned, de-duplicated mail
            // list.
            Result<CreateLimitedMeetingModel> response = apiContext.CreateLimitedMeeting.PostWithHeaderCall(headers, responseCode, CreateLimitedMeetingJsonBody(AppContext.User.UserCode, participants));

            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return ChannelMeetingCreationResult.Failure(null, requiresProxyAuthentication: true);
            }

            if (response.StatusCode == HttpStatusCode.Created)
            {
                // The body is parsed from the raw response message rather than taken from
                // response.Data. A body without a meeting object yields the common message.
                CreateLimitedMeetingModel responseBody = Newtonsoft.Json.JsonConvert.DeserializeObject<CreateLimitedMeetingModel>(response.Message);
                if (responseBody?.meeting == null)
                {
                    return ChannelMeetingCreationResult.Failure(MessageDefault.CommonMessage);
                }

                // A missing refusal list means nobody was refused.
                List<string> refusalParticipants = responseBody.refusal_participants ?? new List<string>();
                // Each refused mail is shown as the matching participant's display name, or as the
                // mail itself when no participant has it. For example, refusal ["b@x"] with
                // participant {Name "Bo", Mail "b@x"} gives ["Bo"]; blank results are dropped.
                List<string> refusedNames = refusalParticipants
                    .Select((string mail) => GetParticipantDisplayName(participants.FirstOrDefault((SearchedUser it) => it?.Mail == mail), mail))
                    .Where((string name) => !string.IsNullOrWhiteSpace(name))
                    .ToList();
                // Keeps the caller's order and drops nulls. Participants with a blank mail were
                // never sent to the server, so they are not in the refusal list and still count as
                // accepted.
                List<SearchedUser> acceptedParticipants = participants
                    .Where((SearchedUser participant) => participant != null && !refusalParticipants.Contains(participant.Mail))
                    .ToList();

                ClsLog.Info("会議の主催 参加者を限定して新規会議を作成しました。");
                return ChannelMeetingCreationResult.Success(
                    responseBody.meeting.id,
                    responseBody.meeting.name,
                    responseBody.meeting.user_code,
                    "",
                    participants: acceptedParticipants,
                    refusedParticipantNames: refusedNames);
            }

            // Error bodies are parsed leniently: a malformed body is logged and ignored, and the
            // description then falls back to response.Data.
            CreateLimitedMeetingModel errorResponse = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(response.Message))
                {
                    errorResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<CreateLimitedMeetingModel>(response.Message);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            string responseError = errorResponse?.error_discription ?? response.Data?.error_discription;
            ClsLog.Error(response.StatusCode);
            return ChannelMeetingCreationResult.Failure(GetErrorMessage(response.Message, responseError));
        }

        /// <summary>
        /// Fetches the PIN code data used for invitations. Success needs both OK and a non-null
        /// pin_code_data, so an OK response without it is reported as a failure.
        /// </summary>
        public static ChannelMeetingApiResult<Pincode.PinCodeData> GetInvitationPinCode(string meetingId, ApiContext apiContext)
        {
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            List<HttpStatusCode> responseCode = new List<HttpStatusCode>
            {
                HttpStatusCode.OK,
                HttpStatusCode.BadRequest,
                HttpStatusCode.Unauthorized
            };

            // The meeting id fills the {0} placeholder of the endpoint's GET parameter string.
            string urlString = apiContext.PinCodeLiteVersion.CreateHttpGetParamString("{0}", meetingId);
            Result<Pincode> response = apiContext.PinCodeLiteVersion.GetWithHeaderCall(headers, responseCode, urlString);

            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return ChannelMeetingApiResult<Pincode.PinCodeData>.Failure(null, requiresProxyAuthentication: true);
            }

            if (response.StatusCode == HttpStatusCode.OK && response.Data?.pin_code_data != null)
            {
                return ChannelMeetingApiResult<Pincode.PinCodeData>.Success(response.Data.pin_code_data);
            }

            ClsLog.Error(response.StatusCode);
            return ChannelMeetingApiResult<Pincode.PinCodeData>.Failure(
                GetErrorMessage(response.Message, response.Data?.error_discription));
        }

        /// <summary>
        /// Fetches the invitation deep link for a meeting. An OK response whose deep_link is null
        /// counts as a failure.
        /// </summary>
        public static ChannelMeetingApiResult<string> GetInvitationDeepLink(string meetingId, ApiContext apiContext)
        {
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            List<HttpStatusCode> responseCode = new List<HttpStatusCode>
            {
                HttpStatusCode.OK,
                HttpStatusCode.BadRequest,
                HttpStatusCode.Unauthorized
            };

            string urlString = apiContext.CreateDeepLink.CreateHttpGetParamString("{0}", meetingId);
            Result<CreateDeepLinkModel> response = apiContext.CreateDeepLink.GetWithHeaderCall(headers, responseCode, urlString);

            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return ChannelMeetingApiResult<string>.Failure(null, requiresProxyAuthentication: true);
            }

            if (response.StatusCode == HttpStatusCode.OK && response.Data?.deep_link != null)
            {
                return ChannelMeetingApiResult<string>.Success(response.Data.deep_link);
            }

            ClsLog.Error(response.StatusCode);
            return ChannelMeetingApiResult<string>.Failure(
                GetErrorMessage(response.Message, response.Data?.error_discription));
        }

        /// <summary>
        /// Posts a group code and meeting id to check a deep link, and returns the whole response
        /// model on OK.
        /// </summary>
        public static ChannelMeetingApiResult<CheckDeepLinkModel> CheckDeepLink(string groupCode, string meetingId, ApiContext apiContext)
        {
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            List<HttpStatusCode> responseCode = new List<HttpStatusCode>
            {
                HttpStatusCode.OK,
                HttpStatusCode.BadRequest,
                HttpStatusCode.Unauthorized
            };

            // meeting_id is inserted into the JSON template without quotes, so meetingId must be a
            // numeric string for the body to be valid JSON. group_code is inserted inside quotes.
            string postJson = apiContext.CheckDeepLink.CreateHttpPostParamString("\"group_code\":\"{0}\",\"meeting_id\":{1}", groupCode, meetingId);
            Result<CheckDeepLinkModel> response = apiContext.CheckDeepLink.PostWithHeaderCall(headers, responseCode, postJson);

            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return ChannelMeetingApiResult<CheckDeepLinkModel>.Failure(null, requiresProxyAuthentication: true);
            }

            if (response.StatusCode == HttpStatusCode.OK && response.Data != null)
            {
                return ChannelMeetingApiResult<CheckDeepLinkModel>.Success(response.Data);
            }

            ClsLog.Error(response.StatusCode);
            return ChannelMeetingApiResult<CheckDeepLinkModel>.Failure(
                GetErrorMessage(response.Message, response.Data?.error_discription));
        }

        /// <summary>
        /// Fetches the browser-viewing information for a meeting. Success needs OK and a non-null
        /// viewing_info.
        /// </summary>
        public static ChannelMeetingApiResult<ShareBrowser.ShareBrowserData> GetInvitationBrowserCode(string meetingId, ApiContext apiContext)
        {
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            List<HttpStatusCode> responseCode = new List<HttpStatusCode>
            {
                HttpStatusCode.OK,
                HttpStatusCode.BadRequest,
                HttpStatusCode.Unauthorized
            };

            string urlString = apiContext.ShareBrowserCommonVersion.CreateHttpGetParamString("{0}", meetingId);
            Result<ShareBrowser> response = apiContext.ShareBrowserCommonVersion.GetWithHeaderCall(headers, responseCode, urlString);

            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                return ChannelMeetingApiResult<ShareBrowser.ShareBrowserData>.Failure(null, requiresProxyAuthentication: true);
            }

            if (response.StatusCode == HttpStatusCode.OK && response.Data?.viewing_info != null)
            {
                return ChannelMeetingApiResult<ShareBrowser.ShareBrowserData>.Success(response.Data.viewing_info);
            }

            ClsLog.Error(response.StatusCode);
            return ChannelMeetingApiResult<ShareBrowser.ShareBrowserData>.Failure(
                GetErrorMessage(response.Message, response.Data?.error_discription));
        }

        /// <summary>
        /// Builds a password of pwLength characters drawn from digits and upper- and lower-case
        /// ASCII letters through CryptographicPasswordGenerator.
        /// </summary>
        private static string getRandPassword(int pwLength)
        {
            const string characters = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
            return Infrastructure.Security.CryptographicPasswordGenerator.Generate(pwLength, characters);
        }

        /// <summary>
        /// Chooses the text to show the user. It uses the raw response message when it is one of
        /// MessageDefault.ResponseMessages, then the server's error description, then the common
        /// message. For example, message "xyz" (not in the list) with description "bad id" gives
        /// "bad id", and with no description gives CommonMessage.
        /// </summary>
        private static string GetErrorMessage(string responseMessage, string responseError)
        {
            if (!string.IsNullOrEmpty(responseMessage) && MessageDefault.ResponseMessages.Contains(responseMessage))
            {
                return responseMessage;
            }
            if (string.IsNullOrEmpty(responseError))
            {
                return MessageDefault.CommonMessage;
            }
            return responseError;
        }

        /// <summary>
        /// Generates an 8-character password, posts it for the meeting and, when the server answers
        /// OK, inserts or updates an encrypted record in the local password file. It returns the
        /// password on success. On failure it returns an empty string and sets
        /// requiresProxyAuthentication for a 407, or warningMessage for any other status.
        /// </summary>
        private static string SetRandomPassword(
            string meetingId,
            ApiContext apiContext,
            out string warningMessage,
            out bool requiresProxyAuthentication)
        {
            warningMessage = null;
            requiresProxyAuthentication = false;
            List<HttpStatusCode> responseCode = new List<HttpStatusCode>
            {
                HttpStatusCode.Conflict,
                HttpStatusCode.Created,
                HttpStatusCode.BadRequest,
                HttpStatusCode.Unauthorized
            };
            string createdPassword = getRandPassword(8);
            Dictionary<string, string> headers = Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
            string postJson = apiContext.SaveMeetingPasswordFullVersion.CreateHttpPostParamString("\"meeting_id\":\"{0}\",\"password\":\"{1}\"", meetingId, createdPassword);
            Result<SaveMeetingPassword> response = apiContext.SaveMeetingPasswordFullVersion.PostWithHeaderCall(headers, responseCode, postJson);

            if (response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                requiresProxyAuthentication = true;
                return "";
            }

            // Only OK counts as saved; every other status goes to the warning branch.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                string path = AppConfig.MeetingPasswordPath;
                if (!File.Exists(path))
                {
                    // Creates an empty file so ReadAllText cannot fail on a missing path. Close
                    // releases the handle that File.Create returns.
                    File.Create(path).Close();
                }
                string stringJson = File.ReadAllText(path);
                List<MeetingPasswordInfo> meetingPasswordInfoList = new List<MeetingPasswordInfo>();
                if (!string.IsNullOrEmpty(stringJson))
                {
                    try
                    {
                        // A corrupt file is logged and the list stays empty, so the write below
                        // leaves a file holding only the new record. File text that parses to null
                        // is handled by the null check below.
                        meetingPasswordInfoList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MeetingPasswordInfo>>(stringJson);
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                }

                // Every stored field is encrypted, so matching decrypts each entry and compares it
                // with the plain user code and meeting id. This keeps at most one record per user
                // and meeting.
                if (meetingPasswordInfoList == null || !meetingPasswordInfoList.Any((MeetingPasswordInfo info) => Infrastructure.Security.EncryptionHelper.Decrypt(info.UserCode) == AppContext.User.UserCode && Infrastructure.Security.EncryptionHelper.Decrypt(info.MeetingId) == meetingId))
                {
                    if (meetingPasswordInfoList == null)
                    {
                        meetingPasswordInfoList = new List<MeetingPasswordInfo>();
                    }
                    MeetingPasswordInfo infoForEncrypt = new MeetingPasswordInfo
                    {
                        UserCode = Infrastructure.Security.EncryptionHelper.Encrypt(AppContext.User.UserCode),
                        MeetingId = Infrastructure.Security.EncryptionHelper.Encrypt(meetingId),
                        Password = Infrastructure.Security.EncryptionHelper.Encrypt(createdPassword)
                    };
                    meetingPasswordInfoList.Add(infoForEncrypt);
                    File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(meetingPasswordInfoList));
                }
                else
                {
                    // A record for this user and meeting already exists, so only its password is
                    // replaced with the newly encrypted one, and the whole list is then rewritten
                    // to the file.
                    meetingPasswordInfoList.Where((MeetingPasswordInfo info) => Infrastructure.Security.EncryptionHelper.Decrypt(info.UserCode) == AppContext.User.UserCode && Infrastructure.Security.EncryptionHelper.Decrypt(info.MeetingId) == meetingId).FirstOrDefault().Password = Infrastructure.Security.EncryptionHelper.Encrypt(createdPassword);
                    File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(meetingPasswordInfoList));
                }
                return createdPassword;
            }
            else
            {
                string responseError = null;
                try
                {
                    // The description comes from parsing the raw message as APIErrResponse. A
                    // parse failure is logged and leaves it null, so GetErrorMessage falls back to
                    // the common message.
                    responseError = Newtonsoft.Json.JsonConvert.DeserializeObject<APIErrResponse>(response.Message)?.error_discription;
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
                ClsLog.Error(response.StatusCode);
                warningMessage = GetErrorMessage(response.Message, responseError);
                return "";
            }
        }
    }
}
