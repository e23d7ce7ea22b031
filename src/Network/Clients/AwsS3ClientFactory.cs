/*
 * Creates an S3 client from session credentials obtained through the credential provider. It uses
 * the credentials' region or a fixed default, one retry, path-style addressing, and the proxy that
 * the proxy manager chooses for a fixed S3 URL. The caller owns and disposes the client.
 * Under the ServiceOrigin setting, the client takes that origin as its service URL.
 */
using System;
using System.Net;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using ZalreLia.Network.Proxy;
using ZalreLia.Services.Networking;

namespace ZalreLia.Network.Clients;

internal static class AwsS3ClientFactory
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);
    private const string S3ProbeUrl = "https://s3.ap-northeast-1.amazonaws.com/";

    /// <summary>
    /// minimumCredentialValidity is passed to the credential provider and defaults to zero.
    /// </summary>
    public static AmazonS3Client CreateTemporary(TimeSpan minimumCredentialValidity = default)
    {
        var credentials = AwsS3CredentialProvider.GetCredentials(minimumCredentialValidity);
        var region = string.IsNullOrWhiteSpace(credentials.region)
            ? RegionEndpoint.APNortheast1
            : RegionEndpoint.GetBySystemName(credentials.region);

        var config = new AmazonS3Config
        {
            RegionEndpoint = region,
            Timeout = DefaultTimeout,
            MaxErrorRetry = 1,
            RetryMode = RequestRetryMode.Standard,
            ForcePathStyle = true
        };
        // Under the ServiceOrigin setting every S3 call goes to that origin, path-style.
        if (ServiceOrigin.Origin != null)
        {
            config.ServiceURL = ServiceOrigin.Apply(S3ProbeUrl);
        }

        // Only the proxy host, port and NetworkCredential-typed credentials are copied into the
        // config. Any other credential type is dropped, and with no proxy address the config keeps
        // no proxy.
        var proxy = ProxyManager.CreateWebProxy(S3ProbeUrl);
        if (proxy?.Address is not null)
        {
            config.ProxyHost = proxy.Address.Host;
            config.ProxyPort = proxy.Address.Port;
            if (proxy.Credentials is NetworkCredential proxyCredential)
            {
                config.ProxyCredentials = proxyCredential;
            }
        }

        AWSCredentials awsCredentials = new SessionAWSCredentials(
            credentials.access_key_id,
            credentials.secret_access_key,
            credentials.session_token);

        return new AmazonS3Client(awsCredentials, config);
    }
}
