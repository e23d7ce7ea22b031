/*
 * Opens a duplex streaming recognition call over a gRPC channel and returns the address, channel,
 * client and call together. BuildAddress makes the URL, and Create builds the channel through the
 * proxy setup, then starts the call with the given metadata as request headers. The caller owns
 * the returned channel and call and must release them.
 */
using Grpc.Core;
using Grpc.Net.Client;
using System.Net.Http;
using ZalreLia.Network;
using ZalreLia.Network.Proxy;

namespace ZalreLia.Speech.Streaming
{
    internal sealed class GrpcStreamingConnection
    {
        public string Address { get; set; }
        public GrpcChannel Channel { get; set; }
        public Obnoza.DalveTec.DalveTecClient Client { get; set; }
        public AsyncDuplexStreamingCall<Obnoza.StreamRequest, Obnoza.StreamResponse> Call { get; set; }
    }

    internal static class GrpcStreamingConnectionFactory
    {
        internal const string DefaultEndpoint = "api-grpc-2.speech-service.example";
        internal const string DefaultPort = "443";

        /// <summary>
        /// Secure address built from the default endpoint and port.
        /// </summary>
        internal static string DefaultAddress => BuildAddress(true, DefaultEndpoint, DefaultPort);

        public static GrpcStreamingConnection Create(bool useSsl, string endpoint, string port, Metadata metadata)
        {
            return Create(BuildAddress(useSsl, endpoint, port), metadata);
        }

        public static string BuildAddress(bool useSsl, string endpoint, string port)
        {
            string scheme = useSsl ? "https" : "http";
            return ServiceOrigin.ApplySpeech(scheme + "://" + endpoint + ":" + port);
        }

        public static GrpcStreamingConnection Create(string address, Metadata metadata)
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();
            // ProxyManager.Configure is applied to the handler before the channel is created, so
            // the channel uses whatever it sets.
            ProxyManager.Configure(httpClientHandler, address, false);

            GrpcChannel channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions
            {
                HttpHandler = httpClientHandler,
                DisposeHttpClient = true
            });
            Obnoza.DalveTec.DalveTecClient client = new Obnoza.DalveTec.DalveTecClient(channel);
            // The call starts here, so the metadata must already hold the authorization and config
            // headers.
            AsyncDuplexStreamingCall<Obnoza.StreamRequest, Obnoza.StreamResponse> call =
                client.RecognizeStream(metadata);

            return new GrpcStreamingConnection
            {
                Address = address,
                Channel = channel,
                Client = client,
                Call = call
            };
        }
    }
}
