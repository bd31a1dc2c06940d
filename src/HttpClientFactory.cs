using System.Net.Http;

namespace PushNotificationsClient
{
    /// <summary>
    /// Default factory handing out a fresh client per call, so each poll owns and disposes its own
    /// client.
    /// </summary>
    public class HttpClientFactory : IHttpClientFactory
    {
        public HttpClient Create()
        {
            return new HttpClient(new WebRequestHandler());
        }
    }
}
