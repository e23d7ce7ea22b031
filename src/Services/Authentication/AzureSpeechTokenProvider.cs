/*
 * Fetches a speech service token for the signed-in user. The request is sent with headers built
 * from AppContext.User.
 */
using System.Collections.Generic;
using System.Net;
using ZalreLia.Models;

namespace ZalreLia.Services.Authentication;

internal static class AzureSpeechTokenProvider
{
    public static AzureSpeechTokenModel Get(ApiContext apiContext)
    {
        // A null API context gives null without sending a request.
        if (apiContext == null) return null;
        var header = AuthenticatedRequestHeaders.Create(AppContext.User);
        // OK, BadRequest and Unauthorized are passed as the status list for the call, and only the
        // Data of the result is returned.
        var statusCodes = new List<HttpStatusCode>
        {
            HttpStatusCode.OK,
            HttpStatusCode.BadRequest,
            HttpStatusCode.Unauthorized
        };
        return apiContext.AzureSpeechToken.GetWithHeaderCall(header, statusCodes).Data;
    }
}
