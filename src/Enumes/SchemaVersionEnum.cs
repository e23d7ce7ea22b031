/*
 * The server editions the client talks to. Each edition's [Url] carries the API template of
 * ApiConst (three slots: name, controller, action) and, as UrlsF, its socket URL and the socket URL
 * used over HTTPS. The stored user info keeps the number, so Full, Lite and ObnoZa2019 are 0, 1
 * and 2. The other names are the same editions under the names other callers use: V0, V1 and V2
 * (the password reissue request), __ and ObnoZa303 (the corporate checks, which are Full or
 * ObnoZa2019). _ means no version was chosen, and ApiContext then takes the stored user's version;
 * Online asks for the same.
 */
using ZalreLia.Contanst;
using ZalreLia.Models;

namespace ZalreLia.Enumes;

public enum SchemaVersionEnum
{
    _ = -1,
    Online = _,
    [Url(ApiConst.FullVersion.URL, new[] { ApiConst.FullVersion.SocketUrl, ApiConst.FullVersion.SocketUrlHttps })]
    Full = 0,
    [Url(ApiConst.FullVersion.URL, new[] { ApiConst.FullVersion.SocketUrl, ApiConst.FullVersion.SocketUrlHttps })]
    V0 = Full,
    [Url(ApiConst.FullVersion.URL, new[] { ApiConst.FullVersion.SocketUrl, ApiConst.FullVersion.SocketUrlHttps })]
    __ = Full,
    [Url(ApiConst.FullVersion.URL, new[] { ApiConst.FullVersion.SocketUrl, ApiConst.FullVersion.SocketUrlHttps })]
    ObnoZa303 = Full,
    [Url(ApiConst.LiteVersion.URL, new[] { ApiConst.LiteVersion.SocketUrl, ApiConst.LiteVersion.SocketUrlHttps })]
    Lite = 1,
    [Url(ApiConst.LiteVersion.URL, new[] { ApiConst.LiteVersion.SocketUrl, ApiConst.LiteVersion.SocketUrlHttps })]
    V1 = Lite,
    [Url(ApiConst.ObnoZa2019.URL, new[] { ApiConst.ObnoZa2019.SocketUrl, ApiConst.ObnoZa2019.SocketUrlHttps })]
    ObnoZa2019 = 2,
    [Url(ApiConst.ObnoZa2019.URL, new[] { ApiConst.ObnoZa2019.SocketUrl, ApiConst.ObnoZa2019.SocketUrlHttps })]
    V2 = ObnoZa2019,
}
