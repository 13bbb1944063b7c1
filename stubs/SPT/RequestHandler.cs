// Replacement of SPT's HTTP module: synchronous JSON requests to the backend with the session id.
using System.Net.Http;
using System.Text;

namespace SPT.Common.Http
{
    public static class RequestHandler
    {
        private static readonly HttpClient Client = new();

        public static string SessionId { get; set; }

        /// <summary>Backend URL, e.g. http://127.0.0.1:6969.</summary>
        public static string Host { get; set; } = "http://127.0.0.1:6969";

        public static string GetJson(string path) => Send(HttpMethod.Get, path, null);

        public static string PostJson(string path, string json) => Send(HttpMethod.Post, path, json);

        /// <summary>
        /// Sent uncompressed here; SPT's handler zlib-compresses bodies and inflates responses.
        /// </summary>
        private static string Send(HttpMethod method, string path, string json)
        {
            using HttpRequestMessage request = new(method, Host.TrimEnd('/') + path);
            request.Headers.Add("SessionId", SessionId);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage response = Client.Send(request);
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
