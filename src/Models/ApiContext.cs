/*
 * Builds, for one schema version, the full set of server endpoint models the client calls, plus
 * the socket dataset, and supplies the HttpClient instances those calls travel through. When no
 * version is passed, the constructor reads the stored user's version, so every endpoint but the
 * PIN-code one targets the same version. ApiHttpClientFactory first builds an HttpClientHandler
 * and lets ProxyManager configure it. When no proxy ends up in use, that handler is discarded and
 * a shared direct SocketsHttpHandler takes its place, so direct clients share one connection pool.
 * A proxy failure never stops client creation: the handler falls back to a direct connection.
 */
using System.Net;
using System;
using Grpc.Net.Client;
using Google.Protobuf;
using Grpc.Core;
using Newtonsoft.Json;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Extensions;

namespace ZalreLia.Models
{
    public class ApiContext
    {
        /// <summary>
        /// コンストラクタ
        /// ※バージョンを指定しなかった場合はコンフィグから取得
        /// </summary>
        /// <param name="schemaVersionEnum"></param>
        public ApiContext(SchemaVersionEnum schemaVersionEnum = SchemaVersionEnum._)
        {
            // Starts with an empty UserInfo, so a failed read below still leaves a non-null object
            // whose Version is used when no version was passed.
            var user = new UserInfo();

            // Any exception while reading the stored user info is swallowed, so construction never
            // fails on this step; the empty UserInfo created above is kept in that case.
            try
            {
                user = ConfigurationManagerEx.GetUserInfoDecryption();
            }
            catch
            {}

            // A null result leaves the version argument unchanged, even the unspecified
            // SchemaVersionEnum._ value.
            if (user != null)
            {
                // SchemaVersionEnum._ is the default argument and means no version was chosen;
                // only then does the stored user's version replace it.
                if (schemaVersionEnum == SchemaVersionEnum._)
                {
                    schemaVersionEnum = user.Version;
                }
            }
            // IPアドレス取得
            this.CheckIPAddress = new Model<CheckIPAddressModel>(schemaVersionEnum);
            // 顔出し状態変更
            this.SetAppState = new Model<SetAppStateModel>(schemaVersionEnum);
            // ミーティング一覧取得
            this.MeetingsFullVersion = new Model<MeetingsFullModel>(schemaVersionEnum);
            // ミーティング一覧取得（軽量版）
            this.MeetingsLiteVerion = new Model<MeetingsLiteModel>(schemaVersionEnum);
            // ミーティングの履歴を取得
            this.GetMeetingHistory = new Model<GetMeetingHistoryModel>(schemaVersionEnum);
            // ログイン（軽量版）
            this.UserLoginLiteVersion = new Model<LoginModel>(schemaVersionEnum);
            // ログイン（通常版）
            this.UserLoginFullVersion = new Model<LoginFullModel>(schemaVersionEnum);
            // myEngineAINeiky接続
            this.ConnectMyEngine = new Model<ConnectMyEngineModel>(schemaVersionEnum);
            // トークン（コンセント）取得（共通）
            this.GetTokenCommonVersion = new Model<GetTokenModel>(schemaVersionEnum);
            // トークン更新（共通）
            this.UpdateTokenCommonVersion = new Model<UpdateTokenModel>(schemaVersionEnum);
            // 発言リスト
            this.GetRemarkListCommonVersion = new Model<GetRemarkListModel>(schemaVersionEnum);
            // 発言リスト（翻訳付き：軽量版でも翻訳を取得できる）
            this.GetRemarkListWithTranslation = new Model<GetRemarkListWithTranslationModel>(schemaVersionEnum);
            // 参加者名簿取得
            this.ParticipantsMeetingCommonVersion = new Model<ParticipantsMeetingCommonModel>(schemaVersionEnum);
            // パスワードチェック（通常版）
            this.PasswordCheckingRequestFullVersion = new Model<PasswordCheckingRequestModel>(schemaVersionEnum);
            // ミーティング参加
            this.JoinMeetingDetailCommonVersion = new Model<JoinMeetingDetail>(schemaVersionEnum);
            // アプリバージョンチェック（共通）
            this.CurrentAppVersionCommonVersion = new Model<CurrentAppVersion>(schemaVersionEnum);
            // 翻訳言語(ユーザー)（共通）
            this.UpdateUserVersionCommonVersion = new Model<UpdateUserVersion>(schemaVersionEnum);
            // 翻訳言語(ユーザー)更新（共通）
            this.UpdateUserLanguageCommonVersion = new Model<UpdateUserLanguage>(schemaVersionEnum);
            // アカウントアイコン更新
            this.UpdateUserIcon = new Model<UpdateUserIconModel>(schemaVersionEnum);
            // パスワード設定
            this.CreateAccountCommonVersion = new Model<CreateAccount>(schemaVersionEnum);
            // パスワード保存
            this.SaveMeetingPasswordFullVersion = new Model<SaveMeetingPassword>(schemaVersionEnum);
            // ミーティング登録
            this.NewMeetingChannelCommonVersion = new Model<NewMeetingChannelModel>(schemaVersionEnum);
            // パスワードのリセット
            this.PasswordResetModelCommonVersion = new Model<PasswordResetModel>(schemaVersionEnum);
            // パスワードの忘れた場合
            this.ReissuePasswordModelCommonVersion = new Model<ReissuePasswordModel>(schemaVersionEnum);
            // ピンコード
            this.PinCodeLiteVersion = new Model<Pincode>(SchemaVersionEnum.Lite);
            // 招待URL作成
            this.CreateDeepLink = new Model<CreateDeepLinkModel>(schemaVersionEnum);
            // 招待URL承認
            this.CheckDeepLink = new Model<CheckDeepLinkModel>(schemaVersionEnum);
            // ブラウザ画面共有
            this.ShareBrowserCommonVersion = new Model<ShareBrowser>(schemaVersionEnum);
            this.ShareUseKeyboardVersion = new Model<ShareUseKeyboard>(schemaVersionEnum);
            // ミーティング名変更
            this.ChangeMeetingNameCommonVersion = new Model<ChangeMeetingNameModel>(schemaVersionEnum);
            // 氏名変更
            this.ChangeUserNameCommonVersion = new Model<ChangeUserNameModel>(schemaVersionEnum);
            // 企業設定マージ関連
            // グループ紐付け申請可能一覧取得
            this.GetGroupSettingCommonVersion = new Model<GetGroupSettingModel>(schemaVersionEnum);
            // 日本時間
            this.TimesJstModelCommonVersion = new Model<TimesJstModel>(schemaVersionEnum);
            // グループIDチェック
            this.GroupIdCheckingModelFullVersion = new Model<GroupIdCheckingModel>(schemaVersionEnum);
            // AWS S3認証情報取得
            this.AwsS3Credentials = new Model<AwsS3CredentialsModel>(schemaVersionEnum);
            // YY-APIsトークン取得
            this.YyApisToken = new Model<YyApisTokenModel>(schemaVersionEnum);
            // Azure Speech STTトークン取得
            this.AzureSpeechToken = new Model<AzureSpeechTokenModel>(schemaVersionEnum);
            // 招待用ユーザー検索
            this.SearchUserCommonVersion = new Model<SearchUserModel>(schemaVersionEnum);
            // ミーティング削除
            this.DeleteMeetingCommonVersion = new Model<DeleteMeetingModel>(schemaVersionEnum);
            // 会議モード用
            this.CreateLimitedMeeting = new Model<CreateLimitedMeetingModel>(schemaVersionEnum);
            this.AddLimitedMeetingUser = new Model<AddLimitedMeetingUserModel>(schemaVersionEnum);
            this.RemoveLimitedMeetingUser = new Model<RemoveLimitedMeetingUserModel>(schemaVersionEnum);
            // 本日の会議名簿
            this.GetParticipants = new Model<GetParticipantsModel>(schemaVersionEnum);
            // 話者確定依頼
            this.EditDiarization = new Model<EditDiarizationModel>(schemaVersionEnum);
            // 話者取得
            this.GetDiarization = new Model<GetDiarizationModel>(schemaVersionEnum);

            // アカウント削除（法人版のみ）
            this.DeleteAccount = new Model<DeleteAccountModel>(schemaVersionEnum);

            // Socket is typed as Dataset<SocketModel>, so SocketDataSet is a Dataset<SocketModel>;
            // it receives the same resolved version as the endpoints above.
            this.Socket = new SocketDataSet(schemaVersionEnum);
        }

        /// <summary>
        /// The constructor assigns every endpoint property. The public setters let one be swapped
        /// out later, and because the type is nullable, a replacement may be null.
        /// </summary>
        public Model<CheckIPAddressModel>? CheckIPAddress { get; set; }
        public Model<SetAppStateModel>? SetAppState { get; set; }
        public Model<MeetingsFullModel>? MeetingsFullVersion { get; set; }
        public Model<MeetingsLiteModel>? MeetingsLiteVerion { get; set; }
        public Model<GetMeetingHistoryModel>? GetMeetingHistory { get; set; }
        public Model<LoginModel>? UserLoginLiteVersion { get; set; }
        public Model<LoginFullModel>? UserLoginFullVersion { get; set; }
        public Model<ConnectMyEngineModel>? ConnectMyEngine { get; set; }
        public Model<GetTokenModel>? GetTokenCommonVersion { get; set; }
        public Model<UpdateTokenModel>? UpdateTokenCommonVersion { get; set; }
        public Model<GetRemarkListModel>? GetRemarkListCommonVersion { get; set; }
        public Model<GetRemarkListWithTranslationModel>? GetRemarkListWithTranslation { get; set; }
        public Model<ParticipantsMeetingCommonModel>? ParticipantsMeetingCommonVersion { get; set; }
        public Model<PasswordCheckingRequestModel>? PasswordCheckingRequestFullVersion { get; set; }
        public Model<JoinMeetingDetail>? JoinMeetingDetailCommonVersion { get; set; }
        public Model<CurrentAppVersion>? CurrentAppVersionCommonVersion { get; set; }
        public Model<UpdateUserVersion>? UpdateUserVersionCommonVersion { get; set; }
        public Model<UpdateUserLanguage>? UpdateUserLanguageCommonVersion { get; set; }
        public Model<UpdateUserIconModel>? UpdateUserIcon { get; set; }
        public Model<CreateAccount>? CreateAccountCommonVersion { get; set; }
        public Model<SaveMeetingPassword>? SaveMeetingPasswordFullVersion { get; set; }
        public Model<NewMeetingChannelModel>? NewMeetingChannelCommonVersion { get; set; }
        /// <summary>
        /// Unlike the other endpoints, this one is always built for SchemaVersionEnum.Lite,
        /// whatever version the constructor resolved.
        /// </summary>
        public Model<Pincode>? PinCodeLiteVersion { get; set; }
        public Model<CreateDeepLinkModel>? CreateDeepLink { get; set; }
        public Model<CheckDeepLinkModel>? CheckDeepLink { get; set; }
        public Model<ShareBrowser>? ShareBrowserCommonVersion { get; set; }
        public Model<ShareUseKeyboard>? ShareUseKeyboardVersion { get; set; }
        public Model<ChangeMeetingNameModel>? ChangeMeetingNameCommonVersion { get; set; }
        public Model<GetGroupSettingModel>? GetGroupSettingCommonVersion { get; set; }
        public Model<ChangeUserNameModel>? ChangeUserNameCommonVersion { get; set; }
        public Model<PasswordResetModel>? PasswordResetModelCommonVersion { get; set; }
        public Model<ReissuePasswordModel>? ReissuePasswordModelCommonVersion { get; set; }
        public Model<GroupIdCheckingModel>? GroupIdCheckingModelFullVersion { get; set; }
        public Model<AwsS3CredentialsModel>? AwsS3Credentials { get; set; }
        public Model<YyApisTokenModel>? YyApisToken { get; set; }
        public Model<AzureSpeechTokenModel>? AzureSpeechToken { get; set; }
        public Model<SearchUserModel>? SearchUserCommonVersion { get; set; }
        public Model<DeleteMeetingModel>? DeleteMeetingCommonVersion { get; set; }
        public Model<CreateLimitedMeetingModel>? CreateLimitedMeeting { get; set; }
        public Model<AddLimitedMeetingUserModel>? AddLimitedMeetingUser { get; set; }
        public Model<RemoveLimitedMeetingUserModel>? RemoveLimitedMeetingUser { get; set; }
        public Model<GetParticipantsModel>? GetParticipants { get; set; }
        // 話者確定依頼
        public Model<EditDiarizationModel>? EditDiarization { get; set; }
        // 話者取得
        public Model<GetDiarizationModel>? GetDiarization { get; set; }

        // アカウント削除（法人版のみ）
        public Model<DeleteAccountModel>? DeleteAccount { get; set; }

        public Model<TimesJstModel>? TimesJstModelCommonVersion { get; set; }

        public Dataset<SocketModel>? Socket { get; set; }

        /// <summary>
        /// Each call returns a new HttpClient. Disposing that client disposes its handler only when
        /// the handler was created for it, never the shared DirectHandler.
        /// </summary>
        public static class ApiHttpClientFactory
        {
            /// <summary>
            /// Applied when CreateHttpClient gets no timeout. Example: a null timeout yields a
            /// 30-second limit, while passing TimeSpan.FromMinutes(5) overrides it for that client
            /// only.
            /// </summary>
            private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
            /// <summary>
            /// One process-wide handler is reused by every client that ends up without a proxy, so
            /// they share its connection pool; nothing here disposes it. A PooledConnectionLifetime
            /// of two minutes makes pooled connections close and reopen periodically, so a changed
            /// DNS answer is picked up instead of one connection living forever. Cookies are off,
            /// so no cookie state is shared across those clients.
            /// </summary>
            private static readonly SocketsHttpHandler DirectHandler = new()
            {
                UseProxy = false,
                UseCookies = false,
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                PooledConnectionLifetime = TimeSpan.FromMinutes(2)
            };

            /// <summary>
            /// API/Firebaseで共通使用するHttpClientを生成する。
            /// </summary>
            public static HttpClient CreateHttpClient(string? requestUrl = null, TimeSpan? timeout = null, bool forceLite = false)
            {
                // A proxy-configured HttpClientHandler is built first, because only after
                // ProxyManager has run is it known whether a proxy is needed.
                var handler = CreateHandler(requestUrl, forceLite);
                // Example: if ProxyManager sets UseProxy to true, ownsHandler is true and the
                // client keeps that handler and later disposes it. If UseProxy stays false,
                // ownsHandler is false.
                var ownsHandler = !(handler is HttpClientHandler httpHandler) || httpHandler.UseProxy;
                if (!ownsHandler)
                {
                    // The freshly built handler is disposed at once since it will not be used, and
                    // the shared DirectHandler takes its place.
                    handler.Dispose();
                    handler = DirectHandler;
                }
                // disposeHandler follows ownsHandler, so disposing this client never disposes the
                // shared DirectHandler that other clients may still be using.
                var httpClient = new HttpClient(handler, disposeHandler: ownsHandler)
                {
                    Timeout = timeout ?? DefaultTimeout
                };
                // Accept is cleared and then set to application/json only, so requests from this
                // client ask for JSON by default.
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                return httpClient;
            }

            /// <summary>
            /// HttpMessageHandler を生成し、プロキシ設定を適用する。
            /// </summary>
            public static HttpMessageHandler CreateHandler(string? requestUrl = null, bool forceLite = false)
            {
                // Cookies are disabled and redirects and gzip/deflate decompression are on,
                // matching DirectHandler, so a client behaves the same whether or not it ends up
                // on the shared direct handler.
                var handler = new HttpClientHandler
                {
                    UseCookies = false,
                    AllowAutoRedirect = true,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
                // The handler is returned even when proxy setup failed. In that case ApplyProxy
                // has already turned the proxy off, so CreateHttpClient will replace this handler
                // with DirectHandler.
                ApplyProxy(handler, requestUrl, forceLite);
                return handler;
            }

            /// <summary>
            /// Changes the given handler in place; on success, its proxy settings are whatever
            /// ProxyManager.Configure chose for this URL and forceLite value.
            /// </summary>
            private static void ApplyProxy(HttpClientHandler handler, string? requestUrl, bool forceLite)
            {
                try
                {
                    ZalreLia.Network.Proxy.ProxyManager.Configure(handler, requestUrl, forceLite);
                }
                catch (Exception ex)
                {
                    // プロキシ解決で生成が落ちるとAPI・gRPC-Web・Firebase全経路が止まるため、
                    // プロキシなしで生成を続ける。失敗した経路名はログから辿る。
                    ClsLog.Error("ProxyManager.Configure failed. requestUrl=" + (requestUrl ?? "-") + " " + ZalreLia.Network.Proxy.ProxyManager.DescribeDiagnostics(requestUrl, forceLite));
                    // The exception is logged on its own after the diagnostic line, which records
                    // the URL ('-' when none) and ProxyManager's diagnostic description.
                    ClsLog.Error(ex);
                    // All three proxy settings are cleared together, so no partly applied proxy or
                    // credentials from the failed Configure call stay on the handler.
                    handler.UseProxy = false;
                    handler.Proxy = null;
                    handler.DefaultProxyCredentials = null;
                    // Reported to ConnectionTestTransportTrace with both flags false after the
                    // fallback.
                    ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.RouteSelected(false, false);
                }
            }
        }
    }
}
