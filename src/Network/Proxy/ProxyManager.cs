/*
 * Resolves, per request URL, whether traffic goes direct, through a manual proxy taken from the
 * persisted recording settings, or through the Windows system proxy. It then pushes that choice
 * into HttpClientHandler instances, WebSocket options, WebRequest.DefaultWebProxy, the static
 * ProxyInfo fields and the grpc_proxy, http_proxy and https_proxy variables. Every public entry
 * point goes through ResolveProxy, which returns null (lite edition or no settings) or a
 * ProxyResolution, and BuildWebProxy then attaches credentials. Per-proxy session state, keyed by
 * the proxy URI authority, holds an in-memory credential, an auth mode and the last 407 failure,
 * and it takes precedence over persisted settings. SyncRoot guards both the session map and a
 * scoped runtime override that forces manual or system mode. After either changes,
 * ApplyGlobalProxySettings must run again for the process-wide state to follow.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Windows;
using ZalreLia.Models;

namespace ZalreLia.Network.Proxy
{
    /// <summary>
    /// Proxy policy is process-level global setting.
    /// Runtime components should resolve proxy policy from this manager instead of duplicating logic.
    /// </summary>
    public static class ProxyManager
    {
        /// <summary>
        /// In-memory state for one proxy, stored in SessionStates under the proxy's authority. Once
        /// an entry exists for a manual proxy, its AuthMode replaces the mode derived from
        /// persisted settings, and its ManualCredential is used before the persisted user name and
        /// password. Every SetSession* call resets the failure fields.
        /// </summary>
        private sealed class ProxySessionState
        {
            public ManualProxyAuthMode AuthMode { get; set; }

            public NetworkCredential ManualCredential { get; set; }

            public bool LastProxyAuthFailed { get; set; }

            /// <summary>
            /// Local time from DateTime.Now of the most recent MarkProxyAuthenticationFailed call;
            /// null when none is recorded or it was cleared.
            /// </summary>
            public DateTime? LastProxyAuthFailedAt { get; set; }
        }

        /// <summary>
        /// Snapshot returned by GetDiagnostics, built from one ProxyResolution and the session
        /// entry for its proxy, so it describes a single request URL at the moment of the call.
        /// </summary>
        public sealed class ProxyDiagnostics
        {
            public bool UsesProxy { get; set; }

            public bool IsManual { get; set; }

            public bool IsManualConfiguredButInvalid { get; set; }

            public bool IsOperatingSystemDefault { get; set; }

            public bool HasPacConfiguration { get; set; }

            /// <summary>
            /// Set whenever the OS-default path produced no proxy URI, whether or not a PAC
            /// configuration exists.
            /// </summary>
            public bool PacResolvedDirect { get; set; }

            public bool IsLiteDisabled { get; set; }

            public Uri ProxyUri { get; set; }

            /// <summary>
            /// One of none, session, manual-saved, manual-empty or windows-default, as produced by
            /// DescribeCredentialSource.
            /// </summary>
            public string CredentialSource { get; set; }

            public string ManualAuthMode { get; set; }

            public bool LastProxyAuthFailed { get; set; }

            public DateTime? LastProxyAuthFailedAt { get; set; }
        }
        
        /// <summary>
        /// Result of ResolveProxy. A null ProxyUri means traffic goes direct, and IsManual and
        /// IsOperatingSystemDefault are never both set. An unusable manual configuration still sets
        /// IsManual, together with IsManualConfiguredButInvalid, and carries no URI.
        /// </summary>
        private sealed class ProxyResolution
        {
            public Uri ProxyUri { get; set; }

            public bool IsManual { get; set; }

            public bool IsManualConfiguredButInvalid { get; set; }

            public bool IsOperatingSystemDefault { get; set; }

            /// <summary>
            /// True once the system proxy object was obtained and the target URL parsed, even when
            /// the lookup ended in a direct route.
            /// </summary>
            public bool SystemProxyResolved { get; set; }
        }

        /// <summary>
        /// Target used to query the system proxy when no request URL is given, so bypass and
        /// auto-config rules are evaluated against some HTTPS URL.
        /// </summary>
        private const string DefaultProbeUrl = "https://stream-probe.example/";
        /// <summary>
        /// Guards SessionStates and RuntimeUseInAppProxyOverride; ProxyOverrideScope.Dispose takes
        /// the same lock.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<string, ProxySessionState> SessionStates = new Dictionary<string, ProxySessionState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// When non-null, replaces recording.IsProxyEnable in ResolveProxy: true forces the manual
        /// proxy and false forces the system proxy, while null defers to the persisted flag.
        /// </summary>
        private static bool? RuntimeUseInAppProxyOverride;

        /// <summary>
        /// Drops every session credential and failure flag, then pushes the resolved policy into
        /// the process-wide state.
        /// </summary>
        public static void Initialize()
        {
            lock (SyncRoot)
            {
                SessionStates.Clear();
            }

            ApplyGlobalProxySettings();
        }

        /// <summary>
        /// Afterwards, manual proxies fall back to the auth mode and credentials in the persisted
        /// settings, and system proxies fall back to Windows default credentials. Process-wide
        /// state is not reapplied here.
        /// </summary>
        public static void ClearAllSessionStates()
        {
            lock (SyncRoot)
            {
                SessionStates.Clear();
            }
        }

        /// <summary>
        /// Sets the override and returns a scope that restores the value seen at push time, so
        /// nested scopes restore correctly when disposed in reverse order. Process-wide state is
        /// not reapplied; callers that need WebRequest.DefaultWebProxy or the environment variables
        /// to follow must call ApplyGlobalProxySettings.
        /// </summary>
        public static IDisposable PushInAppProxyOverride(bool? isProxyEnable)
        {
            lock (SyncRoot)
            {
                var previous = RuntimeUseInAppProxyOverride;
                RuntimeUseInAppProxyOverride = isProxyEnable;
                return new ProxyOverrideScope(previous);
            }
        }

        /// <summary>
        /// Drops any override, including ones pushed by outstanding scopes. A later Dispose of such
        /// a scope still writes its saved value back.
        /// </summary>
        public static void ClearRuntimeProxyOverride()
        {
            lock (SyncRoot)
            {
                RuntimeUseInAppProxyOverride = null;
            }
        }

        /// <summary>
        /// Stores the credential choice for the proxy that ResolveProxy picks from the persisted
        /// IsProxyEnable flag, not from isProxyEnabled. When that flag is off, the choice is
        /// therefore keyed to the system proxy. A non-blank user name wins over
        /// useWindowsDefaultCredentials.
        /// </summary>
        public static void ApplyManualProxySessionCredentials(
            bool isProxyEnabled,
            bool useWindowsDefaultCredentials,
            string userName,
            string password,
            string requestUrl = null,
            bool forceLite = false)
        {
            // Cleared first so that resolution follows the persisted flag, not a scope pushed
            // elsewhere.
            ClearRuntimeProxyOverride();

            // Disabling wipes the session state of every proxy, not only the current one.
            if (!isProxyEnabled)
            {
                ClearAllSessionStates();
                ApplyGlobalProxySettings(requestUrl, forceLite);
                return;
            }

            if (!string.IsNullOrWhiteSpace(userName))
            {
                SetSessionCredentials(userName, password, requestUrl, forceLite);
            }
            else if (useWindowsDefaultCredentials)
            {
                SetSessionUseWindowsDefaultCredentials(requestUrl, forceLite);
            }
            else
            {
                SetSessionUseNoCredentials(requestUrl, forceLite);
            }

            // Runs even when the Set call returned false because no proxy URI resolved, for
            // example with a blank host or bad port; in that case the direct state is applied.
            ApplyGlobalProxySettings(requestUrl, forceLite);
        }

        public static string NormalizeManualProxyHost(string host)
        {
            host = (host ?? string.Empty).Trim();

            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return host.Substring("http://".Length);
            }

            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return host.Substring("https://".Length);
            }

            return host;
        }

        /// <summary>
        /// Writes the form values into the recording settings without applying them;
        /// ApplyGlobalProxySettings or ApplyManualProxySessionCredentials must follow. The port is
        /// only trimmed here, and TryBuildManualProxyUri validates it during resolution.
        /// </summary>
        public static void UpdateManualProxySettings(
            RecordingSetting recording,
            bool isProxyEnabled,
            string host,
            string port,
            string userName,
            string password,
            bool useWindowsDefaultCredentials)
        {
            if (recording == null)
            {
                throw new ArgumentNullException(nameof(recording));
            }

            recording.IsProxyEnable = isProxyEnabled;

            var normalizedHost = NormalizeManualProxyHost(host);
            var normalizedPort = (port ?? string.Empty).Trim();
            // Unlike host and port, the user name and password are not trimmed, so surrounding
            // spaces are stored.
            var normalizedUserName = userName ?? string.Empty;
            var normalizedPassword = password ?? string.Empty;

            recording.ProxyHost = normalizedHost;
            recording.ProxyPort = normalizedPort;
            recording.ProxyUser = normalizedUserName;

            // While PreserveEncryptedProxyPassword is set, an empty password keeps the stored one,
            // so saving the form without retyping does not erase it. A non-empty password, or any
            // save with the flag clear, overwrites the password and resets the fallback and
            // warning fields. Example: flag true and password "" leaves all four fields untouched.
            if (!recording.PreserveEncryptedProxyPassword || !string.IsNullOrEmpty(normalizedPassword))
            {
                recording.ProxyPassword = normalizedPassword;
                recording.PreserveEncryptedProxyPassword = false;
                recording.EncryptedProxyPasswordFallback = null;
                recording.ProxyPasswordDecryptionWarningShown = false;
            }

            recording.IsUseDefaultCredentialsForManualProxy = useWindowsDefaultCredentials;
        }

        /// <summary>
        /// Leaves IsProxyEnable unchanged. With it still true, the next resolution is manual but
        /// has no URI, so traffic goes direct.
        /// </summary>
        public static void ClearManualProxyValues(RecordingSetting recording)
        {
            if (recording == null)
            {
                throw new ArgumentNullException(nameof(recording));
            }

            recording.ProxyHost = string.Empty;
            recording.ProxyPort = string.Empty;
            recording.ProxyUser = string.Empty;
            recording.ProxyPassword = string.Empty;
            recording.IsUseDefaultCredentialsForManualProxy = false;
            recording.PreserveEncryptedProxyPassword = false;
            recording.EncryptedProxyPasswordFallback = null;
            recording.ProxyPasswordDecryptionWarningShown = false;
        }

        /// <summary>
        /// Pushes one resolution into the process-wide state. In OS-default mode the Windows proxy
        /// object itself is installed and the URI resolved for requestUrl is not used. Otherwise
        /// the manual proxy is installed, or nothing is. Any exception is logged and leaves the
        /// direct state.
        /// </summary>
        public static void ApplyGlobalProxySettings(string requestUrl = null, bool forceLite = false)
        {
            try
            {
                var resolution = ResolveProxy(requestUrl, forceLite);

                if (resolution?.IsOperatingSystemDefault == true)
                {
                    ApplyOperatingSystemLegacyState();
                    return;
                }

                ApplyLegacyState(resolution);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                ApplyLegacyState(null);
            }
        }

        /// <summary>
        /// False for the lite edition, missing settings, an unusable manual proxy, or a system
        /// lookup that resolved direct.
        /// </summary>
        public static bool HasResolvedProxy(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            return resolution?.ProxyUri != null;
        }

        /// <summary>
        /// The lite check is repeated here so the result can carry IsLiteDisabled; ResolveProxy
        /// alone would just return null.
        /// </summary>
        public static ProxyDiagnostics GetDiagnostics(string requestUrl = null, bool forceLite = false)
        {
            if (forceLite || AppContext.User?.Version == SchemaVersionEnum.Lite)
            {
                return new ProxyDiagnostics
                {
                    IsLiteDisabled = true,
                    UsesProxy = false,
                    CredentialSource = "none",
                    ManualAuthMode = ManualProxyAuthMode.None.ToString()
                };
            }

            var resolution = ResolveProxy(requestUrl, forceLite);
            // The WinHTTP query for auto-config settings runs only in OS-default mode.
            var hasPacConfiguration = resolution?.IsOperatingSystemDefault == true &&
                                      HasPacConfiguration();
            var pacResolvedDirect = resolution?.IsOperatingSystemDefault == true &&
                                    resolution.ProxyUri == null;
            // Failure flags come from the session entry for the resolved proxy. With no proxy or
            // no entry they read false and null.
            var sessionState = resolution?.ProxyUri != null
                                   ? GetSessionState(resolution.ProxyUri)
                                   : null;
            var authMode = resolution?.IsManual == true
                               ? ResolveEffectiveManualAuthMode(resolution)
                               : ManualProxyAuthMode.None;

            return new ProxyDiagnostics
            {
                UsesProxy = resolution?.ProxyUri != null,
                IsManual = resolution?.IsManual == true,
                IsManualConfiguredButInvalid = resolution?.IsManualConfiguredButInvalid == true,
                IsOperatingSystemDefault = resolution?.IsOperatingSystemDefault == true,
                HasPacConfiguration = hasPacConfiguration,
                PacResolvedDirect = pacResolvedDirect,
                ProxyUri = resolution?.ProxyUri,
                CredentialSource = DescribeCredentialSource(resolution),
                ManualAuthMode = authMode.ToString(),
                LastProxyAuthFailed = sessionState?.LastProxyAuthFailed == true,
                LastProxyAuthFailedAt = sessionState?.LastProxyAuthFailedAt
            };
        }

        /// <summary>
        /// Returns null when traffic should go direct. In OS-default mode the proxy is fixed to the
        /// URI resolved for requestUrl and uses either the session credential or Windows default
        /// credentials.
        /// </summary>
        public static WebProxy CreateWebProxy(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            return resolution?.ProxyUri == null ? null : BuildWebProxy(resolution);
        }

        /// <summary>
        /// Chooses one of three routes. In OS-default mode with a session credential for the
        /// resolved proxy, it sets a WebProxy carrying that credential. In OS-default mode without
        /// one, it sets UseProxy with a null Proxy so the handler uses the platform default proxy
        /// with Windows default credentials. Otherwise it sets the manual WebProxy, or UseProxy
        /// false when nothing resolved. A null handler is ignored.
        /// </summary>
        public static void Configure(HttpClientHandler handler, string requestUrl = null, bool forceLite = false)
        {
            if (handler == null)
            {
                return;
            }

            // The start and end trace calls bracket only the resolution, and the finally block
            // keeps them paired if ResolveProxy throws.
            long proxyPolicyStart = ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.ProxyPolicyStarted();
            ProxyResolution resolution;
            try
            {
                resolution = ResolveProxy(requestUrl, forceLite);
            }
            finally
            {
                ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.ProxyPolicyEnded(proxyPolicyStart);
            }
            if (resolution?.IsOperatingSystemDefault == true)
            {
                var credentialProxy = CreateSessionCredentialProxy(resolution);
                if (credentialProxy != null)
                {
                    handler.UseProxy = true;
                    handler.Proxy = credentialProxy;
                    // The handler's proxy credentials are read from the same WebProxy, so both
                    // hold the session credential.
                    handler.DefaultProxyCredentials = GetHandlerProxyCredentials(credentialProxy);
                    ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.RouteSelected(proxy: true, pathMatch: false);
                    return;
                }

                handler.UseProxy = true;
                handler.Proxy = null;
                handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
                // The route is traced here only when the system proxy was obtained and a request
                // URL was given; otherwise this path records no route.
                if (resolution.SystemProxyResolved && !string.IsNullOrWhiteSpace(requestUrl))
                {
                    ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.RouteSelected(
                        proxy: resolution.ProxyUri != null,
                        pathMatch: true);
                }
                return;
            }

            // Reached for manual, lite, missing-settings and null resolutions. An unusable manual
            // proxy has no URI and goes direct rather than falling back to the system proxy.
            var webProxy = resolution?.ProxyUri == null ? null : BuildWebProxy(resolution);
            if (webProxy == null)
            {
                handler.UseProxy = false;
                handler.Proxy = null;
                handler.DefaultProxyCredentials = null;
                ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.RouteSelected(proxy: false, pathMatch: false);
                return;
            }

            handler.UseProxy = true;
            handler.Proxy = webProxy;
            handler.DefaultProxyCredentials = GetHandlerProxyCredentials(webProxy);
            ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.RouteSelected(proxy: true, pathMatch: false);
        }

        /// <summary>
        /// Unlike the handler overload, OS-default mode here gets a fixed WebProxy for the URI
        /// resolved from requestUrl. The ws and wss schemes are mapped to http and https before
        /// that lookup.
        /// </summary>
        public static void Configure(ClientWebSocketOptions options, string requestUrl = null, bool forceLite = false)
        {
            if (options == null)
            {
                return;
            }

            long proxyPolicyStart = ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.ProxyPolicyStarted();
            try
            {
                options.Proxy = CreateWebProxy(requestUrl, forceLite);
            }
            finally
            {
                ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.ProxyPolicyEnded(proxyPolicyStart);
            }
            ZalreLia.Network.Diagnostics.ConnectionTestTransportTrace.RouteSelected(
                proxy: options.Proxy != null,
                pathMatch: false);
        }

        /// <summary>
        /// Stores an in-memory credential for the proxy resolved now, creating its entry if needed,
        /// then reapplies the global state. Returns false without storing anything when no proxy
        /// URI resolves. A blank user name clears the credential and sets mode None instead of
        /// falling back to persisted credentials. Either way the failure flags reset.
        /// </summary>
        public static bool SetSessionCredentials(string userName, string password, string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.ProxyUri == null)
            {
                return false;
            }

            var proxyKey = GetProxyKey(resolution.ProxyUri);

            lock (SyncRoot)
            {
                if (!SessionStates.TryGetValue(proxyKey, out var state))
                {
                    state = new ProxySessionState();
                    SessionStates[proxyKey] = state;
                }

                if (string.IsNullOrWhiteSpace(userName))
                {
                    state.ManualCredential = null;
                    state.AuthMode = ManualProxyAuthMode.None;
                }
                else
                {
                    // A null password is stored as empty.
                    state.ManualCredential = new NetworkCredential(userName, password ?? string.Empty);
                    state.AuthMode = ManualProxyAuthMode.ManualCredentials;
                }

                state.LastProxyAuthFailed = false;
                state.LastProxyAuthFailedAt = null;
            }

            ApplyGlobalProxySettings(requestUrl, forceLite);
            return true;
        }

        /// <summary>
        /// Sets WindowsDefaultCredentials on the proxy's entry and drops any session credential.
        /// BuildWebProxy then uses the logged-on user's credentials even when persisted settings
        /// hold a user name.
        /// </summary>
        public static bool SetSessionUseWindowsDefaultCredentials(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.ProxyUri == null)
            {
                return false;
            }

            var proxyKey = GetProxyKey(resolution.ProxyUri);

            lock (SyncRoot)
            {
                if (!SessionStates.TryGetValue(proxyKey, out var state))
                {
                    state = new ProxySessionState();
                    SessionStates[proxyKey] = state;
                }

                state.ManualCredential = null;
                state.AuthMode = ManualProxyAuthMode.WindowsDefaultCredentials;
                state.LastProxyAuthFailed = false;
                state.LastProxyAuthFailedAt = null;
            }

            ApplyGlobalProxySettings(requestUrl, forceLite);
            return true;
        }

        /// <summary>
        /// Records an explicit None, which also overrides persisted credentials for a manual proxy.
        /// For a system proxy it only drops the session credential, because BuildWebProxy ignores
        /// AuthMode outside manual mode and falls back to Windows default credentials.
        /// </summary>
        public static bool SetSessionUseNoCredentials(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.ProxyUri == null)
            {
                return false;
            }

            var proxyKey = GetProxyKey(resolution.ProxyUri);

            lock (SyncRoot)
            {
                if (!SessionStates.TryGetValue(proxyKey, out var state))
                {
                    state = new ProxySessionState();
                    SessionStates[proxyKey] = state;
                }

                state.ManualCredential = null;
                state.AuthMode = ManualProxyAuthMode.None;
                state.LastProxyAuthFailed = false;
                state.LastProxyAuthFailedAt = null;
            }

            ApplyGlobalProxySettings(requestUrl, forceLite);
            return true;
        }

        /// <summary>
        /// Records a 407 against the proxy resolved now. A new entry is seeded with the persisted
        /// manual mode, or WindowsDefaultCredentials for a system proxy, so the effective mode does
        /// not change at that moment. Because an entry now exists, later edits to the persisted
        /// mode no longer affect a manual proxy until session states are cleared.
        /// </summary>
        public static void MarkProxyAuthenticationFailed(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.ProxyUri == null)
            {
                return;
            }

            var proxyKey = GetProxyKey(resolution.ProxyUri);
            lock (SyncRoot)
            {
                if (!SessionStates.TryGetValue(proxyKey, out var state))
                {
                    state = new ProxySessionState
                    {
                        AuthMode = resolution.IsManual
                            ? ResolvePersistentManualAuthMode()
                            : ManualProxyAuthMode.WindowsDefaultCredentials
                    };
                    SessionStates[proxyKey] = state;
                }

                state.LastProxyAuthFailed = true;
                state.LastProxyAuthFailedAt = DateTime.Now;
            }
        }

        /// <summary>
        /// Does nothing when no entry exists, so it never creates state.
        /// </summary>
        public static void ClearProxyAuthenticationFailed(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.ProxyUri == null)
            {
                return;
            }

            var proxyKey = GetProxyKey(resolution.ProxyUri);
            lock (SyncRoot)
            {
                if (!SessionStates.TryGetValue(proxyKey, out var state))
                {
                    return;
                }

                state.LastProxyAuthFailed = false;
                state.LastProxyAuthFailedAt = null;
            }
        }

        /// <summary>
        /// Returns None for anything but a manual proxy with a URI. Otherwise it returns the
        /// session mode, falling back to the mode derived from persisted settings.
        /// </summary>
        public static ManualProxyAuthMode GetManualProxyAuthMode(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.IsManual != true || resolution.ProxyUri == null)
            {
                return ManualProxyAuthMode.None;
            }

            return ResolveEffectiveManualAuthMode(resolution);
        }

        /// <summary>
        /// For a manual proxy the effective mode decides: ManualCredentials yields the session
        /// credential, else the persisted one, and other modes yield nothing. For a system proxy
        /// only a session credential counts. Missing values come back as two empty strings, never
        /// null.
        /// </summary>
        public static (string UserName, string Password) GetSessionCredentials(string requestUrl = null, bool forceLite = false)
        {
            var resolution = ResolveProxy(requestUrl, forceLite);
            if (resolution?.ProxyUri == null)
            {
                return (string.Empty, string.Empty);
            }

            var credential = resolution.IsManual
                                 ? ResolveEffectiveManualAuthMode(resolution) switch
                                 {
                                     ManualProxyAuthMode.WindowsDefaultCredentials => null,
                                     ManualProxyAuthMode.ManualCredentials =>
                                         GetCachedManualCredential(resolution.ProxyUri) ?? GetPersistentManualCredential(),
                                     _ => null
                                 }
                                 : GetCachedManualCredential(resolution.ProxyUri);
            if (credential == null)
            {
                return (string.Empty, string.Empty);
            }

            return (credential.UserName ?? string.Empty, credential.Password ?? string.Empty);
        }

        /// <summary>
        /// Walks the exception and its InnerException chain and stops at the first match. A match
        /// is an HttpRequestException with status 407, or a message containing "407" or "proxy
        /// authentication required" in any case. Example: an exception wrapping an
        /// HttpRequestException with status 407 returns true. A null exception returns false.
        /// </summary>
        public static bool IsProxyAuthenticationFailure(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is HttpRequestException httpRequestException &&
                    httpRequestException.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    return true;
                }

                var message = current.Message ?? string.Empty;
                if (message.IndexOf("407", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("proxy authentication required", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        public static string DescribeDiagnostics(string requestUrl = null, bool forceLite = false)
        {
            var diag = GetDiagnostics(requestUrl, forceLite);
            if (diag == null)
            {
                return "ProxyDiagnostics=<null>";
            }

            return $"ProxyDiagnostics[UsesProxy={diag.UsesProxy}, Mode={GetModeLabel(diag)}, " +
                   $"Proxy={diag.ProxyUri?.ToString() ?? "-"}, CredentialSource={diag.CredentialSource ?? "-"}, " +
                   $"ManualAuthMode={diag.ManualAuthMode ?? "-"}, Last407={diag.LastProxyAuthFailed}]";
        }

        /// <summary>
        /// Checks run in a fixed order. Lite edition or forceLite returns null, and missing
        /// settings return null. Then the runtime override, or else the persisted flag, picks
        /// manual or system mode. A manual choice never falls back to the system proxy; an unusable
        /// host or port yields a manual resolution without a URI.
        /// </summary>
        private static ProxyResolution ResolveProxy(string requestUrl, bool forceLite)
        {
            if (forceLite ||
                AppContext.User?.Version == SchemaVersionEnum.Lite)
            {
                return null;
            }

            var recording = AppContext.Settings?.RecordingSetting;
            if (recording == null)
            {
                return null;
            }

            bool useInAppProxy;
            // The override is read under the lock because scopes on other threads can change it.
            lock (SyncRoot)
            {
                useInAppProxy = RuntimeUseInAppProxyOverride ?? recording.IsProxyEnable;
            }

            if (useInAppProxy)
            {
                var manualUri = TryBuildManualProxyUri(recording.ProxyHost, recording.ProxyPort);
                return manualUri != null
                           ? new ProxyResolution
                           {
                               ProxyUri = manualUri,
                               IsManual = true
                           }
                           : new ProxyResolution
                           {
                               IsManual = true,
                               IsManualConfiguredButInvalid = true
                           };
            }

            return new ProxyResolution
            {
                ProxyUri = TryResolveSystemProxyUri(requestUrl, out var systemProxyResolved),
                IsOperatingSystemDefault = true,
                SystemProxyResolved = systemProxyResolved
            };
        }

        private static Uri TryBuildManualProxyUri(string host, string portText)
        {
            host = (host ?? string.Empty).Trim();
            portText = (portText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(portText))
            {
                return null;
            }

            if (!int.TryParse(portText, out var port))
            {
                ClsLog.Warn("Proxy port is invalid: " + portText);
                return null;
            }

            if (port < 1 || port > 65535)
            {
                ClsLog.Warn($"Proxy port is out of range: {port}");
                return null;
            }

            // A bare host such as proxy.local is not an absolute URI, so http is assumed before
            // parsing.
            if (!host.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !host.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                host = "http://" + host;
            }

            if (!Uri.TryCreate(host, UriKind.Absolute, out var baseUri))
            {
                ClsLog.Warn("Proxy host is invalid: " + host);
                return null;
            }

            if (!string.Equals(baseUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(baseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                ClsLog.Warn("Proxy scheme is invalid: " + baseUri.Scheme);
                return null;
            }

            var builder = new UriBuilder(baseUri)
            {
                Port = port
            };

            return builder.Uri;
        }

        /// <summary>
        /// Asks the Windows proxy settings which proxy serves requestUrl, or the probe URL when
        /// none is given. Returns null for direct routes, meaning a null answer or one with the
        /// target's own scheme, host and port. resolved becomes true once the system proxy exists
        /// and the target parsed, even when the answer is direct. Errors are logged and give null.
        /// </summary>
        private static Uri TryResolveSystemProxyUri(string requestUrl, out bool resolved)
        {
            resolved = false;

            try
            {
                var normalizedRequestUrl = NormalizeRequestUrl(string.IsNullOrWhiteSpace(requestUrl) ? DefaultProbeUrl : requestUrl);
                var systemProxy = WebRequest.GetSystemWebProxy();

                if (!Uri.TryCreate(normalizedRequestUrl, UriKind.Absolute, out var targetUri))
                {
                    return null;
                }

                var proxyUri = systemProxy?.GetProxy(targetUri);
                resolved = systemProxy != null;
                if (proxyUri == null || IsDirectProxy(targetUri, proxyUri))
                {
                    return null;
                }

                return proxyUri;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the current user's Internet settings through WinHTTP; automatic detection or an
        /// auto-config URL counts as a PAC configuration. A failed call or an exception returns
        /// false.
        /// </summary>
        private static bool HasPacConfiguration()
        {
            try
            {
                var config = default(NativeMethods.WINHTTP_CURRENT_USER_IE_PROXY_CONFIG);
                if (!NativeMethods.WinHttpGetIEProxyConfigForCurrentUser(ref config))
                {
                    return false;
                }

                return config.fAutoDetect ||
                       !string.IsNullOrWhiteSpace(config.lpszAutoConfigUrl);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Setting BypassProxyOnLocal to false sends local addresses through the proxy too. Manual
        /// proxies take credentials from the effective mode: session then persisted credential for
        /// ManualCredentials, default credentials for WindowsDefaultCredentials, and none
        /// otherwise. Non-manual proxies use a session credential when one exists, else Windows
        /// default credentials.
        /// </summary>
        private static WebProxy BuildWebProxy(ProxyResolution resolution)
        {
            var proxyUri = resolution?.ProxyUri;
            var webProxy = new WebProxy(proxyUri)
            {
                BypassProxyOnLocal = false
            };

            if (resolution?.IsManual == true)
            {
                switch (ResolveEffectiveManualAuthMode(resolution))
                {
                    case ManualProxyAuthMode.ManualCredentials:
                        // This is null when neither a session nor a persisted user name exists,
                        // which leaves the proxy without credentials.
                        var credential = GetCachedManualCredential(proxyUri) ?? GetPersistentManualCredential();
                        webProxy.UseDefaultCredentials = false;
                        webProxy.Credentials = credential;
                        break;
                    case ManualProxyAuthMode.WindowsDefaultCredentials:
                        webProxy.UseDefaultCredentials = true;
                        webProxy.Credentials = CredentialCache.DefaultCredentials;
                        break;
                    default:
                        webProxy.UseDefaultCredentials = false;
                        webProxy.Credentials = null;
                        break;
                }

                return webProxy;
            }

            var sessionCredential = GetCachedManualCredential(proxyUri);
            if (sessionCredential != null)
            {
                webProxy.UseDefaultCredentials = false;
                webProxy.Credentials = sessionCredential;
            }
            else
            {
                webProxy.UseDefaultCredentials = true;
                webProxy.Credentials = CredentialCache.DefaultCredentials;
            }
            return webProxy;
        }

        /// <summary>
        /// Builds a proxy only when a session credential exists for the resolved URI. The
        /// OS-default handler path therefore keeps the platform proxy unless credentials were
        /// supplied this session.
        /// </summary>
        private static WebProxy CreateSessionCredentialProxy(ProxyResolution resolution)
        {
            if (resolution?.ProxyUri == null)
            {
                return null;
            }

            return GetCachedManualCredential(resolution.ProxyUri) != null
                       ? BuildWebProxy(resolution)
                       : null;
        }

        /// <summary>
        /// Mirrors the credential choice made in BuildWebProxy. Example: a manual proxy in
        /// ManualCredentials mode with no session credential but a saved user name gives
        /// manual-saved; with no saved user name it gives manual-empty.
        /// </summary>
        private static string DescribeCredentialSource(ProxyResolution resolution)
        {
            if (resolution?.ProxyUri == null)
            {
                return "none";
            }

            if (resolution.IsManual)
            {
                var authMode = ResolveEffectiveManualAuthMode(resolution);
                if (authMode == ManualProxyAuthMode.WindowsDefaultCredentials)
                {
                    return "windows-default";
                }

                return authMode == ManualProxyAuthMode.ManualCredentials
                           ? GetCachedManualCredential(resolution.ProxyUri) != null
                                 ? "session"
                                 : GetPersistentManualCredential() != null
                                     ? "manual-saved"
                                     : "manual-empty"
                           : "none";
            }

            return GetCachedManualCredential(resolution.ProxyUri) != null
                       ? "session"
                       : "windows-default";
        }

        /// <summary>
        /// Tests the flags in a fixed order and returns the first match, so lite overrides
        /// everything and IsManual is tested before IsManualConfiguredButInvalid. Anything left
        /// over is labelled direct.
        /// </summary>
        private static string GetModeLabel(ProxyDiagnostics diagnostics)
        {
            if (diagnostics == null)
            {
                return "unknown";
            }

            if (diagnostics.IsLiteDisabled)
            {
                return "lite-direct";
            }

            if (diagnostics.IsManual && !diagnostics.IsManualConfiguredButInvalid)
            {
                return "manual";
            }

            if (diagnostics.IsManualConfiguredButInvalid)
            {
                return "manual-direct";
            }

            if (diagnostics.IsOperatingSystemDefault)
            {
                return diagnostics.UsesProxy ? "os-proxy" : "os-direct";
            }

            return "direct";
        }

        /// <summary>
        /// The handler receives exactly the credentials carried by the proxy, which may be null.
        /// </summary>
        private static ICredentials GetHandlerProxyCredentials(IWebProxy proxy)
        {
            return proxy?.Credentials;
        }

        /// <summary>
        /// Returns null when no user name is saved. A saved user with no password gives an empty
        /// password.
        /// </summary>
        private static NetworkCredential GetPersistentManualCredential()
        {
            var recording = AppContext.Settings?.RecordingSetting;
            if (recording == null || string.IsNullOrWhiteSpace(recording.ProxyUser))
            {
                return null;
            }

            return new NetworkCredential(recording.ProxyUser, recording.ProxyPassword ?? string.Empty);
        }

        /// <summary>
        /// Returns the stored entry itself; a null URI, or a proxy with no entry, gives null.
        /// </summary>
        private static ProxySessionState GetSessionState(Uri proxyUri)
        {
            if (proxyUri == null)
            {
                return null;
            }

            lock (SyncRoot)
            {
                SessionStates.TryGetValue(GetProxyKey(proxyUri), out var state);
                return state;
            }
        }

        private static NetworkCredential GetCachedManualCredential(Uri proxyUri)
        {
            return GetSessionState(proxyUri)?.ManualCredential;
        }

        private static string GetProxyKey(Uri proxyUri)
        {
            return proxyUri?.Authority ?? string.Empty;
        }

        private static string NormalizeRequestUrl(string requestUrl)
        {
            if (string.IsNullOrWhiteSpace(requestUrl))
            {
                return DefaultProbeUrl;
            }

            if (requestUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                return "https://" + requestUrl.Substring("wss://".Length);
            }

            if (requestUrl.StartsWith("ws://", StringComparison.OrdinalIgnoreCase))
            {
                return "http://" + requestUrl.Substring("ws://".Length);
            }

            return requestUrl;
        }

        private static bool IsDirectProxy(Uri targetUri, Uri proxyUri)
        {
            if (targetUri == null || proxyUri == null)
            {
                return true;
            }

            if (!string.Equals(targetUri.Scheme, proxyUri.Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(targetUri.Host, proxyUri.Host, StringComparison.OrdinalIgnoreCase) &&
                   targetUri.Port == proxyUri.Port;
        }

        /// <summary>
        /// Updates the shared ProxyInfo fields, WebRequest.DefaultWebProxy and this process's proxy
        /// environment variables from one resolution. With no proxy URI all of them are cleared;
        /// Environment.SetEnvironmentVariable with an empty value deletes the variable.
        /// </summary>
        private static void ApplyLegacyState(ProxyResolution resolution)
        {
            var proxyUri = resolution?.ProxyUri;
            if (proxyUri == null)
            {
                ZalreLia.Models.ProxyInfo.host = string.Empty;
                ZalreLia.Models.ProxyInfo.port = string.Empty;
                ZalreLia.Models.ProxyInfo.user = string.Empty;
                ZalreLia.Models.ProxyInfo.password = string.Empty;
                WebRequest.DefaultWebProxy = null;
                Environment.SetEnvironmentVariable("grpc_proxy", string.Empty);
                Environment.SetEnvironmentVariable("http_proxy", string.Empty);
                Environment.SetEnvironmentVariable("https_proxy", string.Empty);
                return;
            }

            var webProxy = BuildWebProxy(resolution);
            // The cast supplies user and password when the proxy's credentials are a
            // NetworkCredential; otherwise ProxyInfo and the environment value get empty strings.
            var credential = webProxy.Credentials as NetworkCredential;

            ZalreLia.Models.ProxyInfo.host = proxyUri.Host;
            ZalreLia.Models.ProxyInfo.port = proxyUri.Port.ToString();
            ZalreLia.Models.ProxyInfo.user = credential?.UserName ?? string.Empty;
            ZalreLia.Models.ProxyInfo.password = credential?.Password ?? string.Empty;

            WebRequest.DefaultWebProxy = webProxy;

            var proxyEnvValue = BuildProxyEnvironmentValue(resolution, credential);
            Environment.SetEnvironmentVariable("grpc_proxy", proxyEnvValue);
            Environment.SetEnvironmentVariable("http_proxy", proxyEnvValue);
            Environment.SetEnvironmentVariable("https_proxy", proxyEnvValue);
        }

        /// <summary>
        /// Used in OS-default mode. It installs the Windows proxy object as the default web proxy
        /// instead of a fixed URI, and clears ProxyInfo and the environment variables so no fixed
        /// proxy is advertised through them.
        /// </summary>
        private static void ApplyOperatingSystemLegacyState()
        {
            ZalreLia.Models.ProxyInfo.host = string.Empty;
            ZalreLia.Models.ProxyInfo.port = string.Empty;
            ZalreLia.Models.ProxyInfo.user = string.Empty;
            ZalreLia.Models.ProxyInfo.password = string.Empty;

            var systemProxy = WebRequest.GetSystemWebProxy();
            // Default credentials are attached only when the returned object is a WebProxy.
            if (systemProxy is WebProxy webProxy)
            {
                webProxy.UseDefaultCredentials = true;
                webProxy.Credentials = CredentialCache.DefaultCredentials;
            }

            WebRequest.DefaultWebProxy = systemProxy;
            Environment.SetEnvironmentVariable("grpc_proxy", string.Empty);
            Environment.SetEnvironmentVariable("http_proxy", string.Empty);
            Environment.SetEnvironmentVariable("https_proxy", string.Empty);
        }

        /// <summary>
        /// Returns the proxy URI, with credentials embedded only when a user name is available and
        /// the mode is not WindowsDefaultCredentials. User and password are percent-escaped so a
        /// character such as @ or : cannot split the user-info part; for example, p@ss is written
        /// as p%40ss.
        /// </summary>
        private static string BuildProxyEnvironmentValue(ProxyResolution resolution, NetworkCredential credential)
        {
            var proxyUri = resolution?.ProxyUri;
            if (proxyUri == null)
            {
                return string.Empty;
            }

            if (resolution.IsManual &&
                ResolveEffectiveManualAuthMode(resolution) == ManualProxyAuthMode.WindowsDefaultCredentials)
            {
                return proxyUri.OriginalString;
            }

            if (credential == null || string.IsNullOrWhiteSpace(credential.UserName))
            {
                return proxyUri.OriginalString;
            }

            var builder = new UriBuilder(proxyUri)
            {
                UserName = Uri.EscapeDataString(credential.UserName),
                Password = Uri.EscapeDataString(credential.Password ?? string.Empty)
            };

            return builder.Uri.OriginalString;
        }

        /// <summary>
        /// A session entry for the proxy decides whenever it exists, even when its mode is None;
        /// persisted settings decide only without one. Non-manual resolutions, and resolutions
        /// without a URI, always give None.
        /// </summary>
        private static ManualProxyAuthMode ResolveEffectiveManualAuthMode(ProxyResolution resolution)
        {
            if (resolution?.ProxyUri == null || !resolution.IsManual)
            {
                return ManualProxyAuthMode.None;
            }

            var sessionState = GetSessionState(resolution.ProxyUri);
            if (sessionState != null)
            {
                return sessionState.AuthMode;
            }

            return ResolvePersistentManualAuthMode();
        }

        /// <summary>
        /// A saved user name wins over the default-credentials flag: user alice with the flag set
        /// still gives ManualCredentials.
        /// </summary>
        private static ManualProxyAuthMode ResolvePersistentManualAuthMode()
        {
            var recording = AppContext.Settings?.RecordingSetting;
            if (recording == null)
            {
                return ManualProxyAuthMode.None;
            }

            if (!string.IsNullOrWhiteSpace(recording.ProxyUser))
            {
                return ManualProxyAuthMode.ManualCredentials;
            }

            return recording.IsUseDefaultCredentialsForManualProxy
                       ? ManualProxyAuthMode.WindowsDefaultCredentials
                       : ManualProxyAuthMode.None;
        }

        public enum ManualProxyAuthMode
        {
            None = 0,
            ManualCredentials = 1,
            WindowsDefaultCredentials = 2
        }

        /// <summary>
        /// Restores the override value captured at push time; a second Dispose is ignored.
        /// </summary>
        private sealed class ProxyOverrideScope : IDisposable
        {
            private readonly bool? _previous;
            private bool _disposed;

            public ProxyOverrideScope(bool? previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                lock (SyncRoot)
                {
                    RuntimeUseInAppProxyOverride = _previous;
                }

                _disposed = true;
            }
        }
    }
}
