// Stand-in for Nancy 1.x (Nancy.Request): the incoming request as the repository's files read it.
namespace Nancy
{
    using System.Collections.Generic;
    using Nancy.IO;

    /// <summary>
    /// An incoming HTTP request: its method, path, headers, body and the address of the client that sent it.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Request"/> class for a GET of "/" without a body.
        /// </summary>
        /// <param name="headers">The request headers (names are matched case-insensitively).</param>
        /// <param name="ip">The client's IP address.</param>
        public Request(IDictionary<string, IEnumerable<string>> headers, string ip)
            : this("GET", "/", headers, null, ip)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Request"/> class.
        /// </summary>
        /// <param name="method">The HTTP method.</param>
        /// <param name="path">The path of the URL, without its query.</param>
        /// <param name="headers">The request headers (names are matched case-insensitively).</param>
        /// <param name="body">The request body; empty when null.</param>
        /// <param name="ip">The client's IP address.</param>
        public Request(string method, string path, IDictionary<string, IEnumerable<string>> headers, RequestStream body, string ip)
        {
            Method = method;
            Path = path;
            Headers = new RequestHeaders(headers ?? new Dictionary<string, IEnumerable<string>>());
            Body = body ?? new RequestStream(new byte[0]);
            UserHostAddress = ip;
        }

        /// <summary>Gets the HTTP method.</summary>
        public string Method { get; }

        /// <summary>Gets the path of the URL.</summary>
        public string Path { get; }

        /// <summary>
        /// Gets the request headers.
        /// </summary>
        public RequestHeaders Headers { get; }

        /// <summary>Gets the request body.</summary>
        public RequestStream Body { get; }

        /// <summary>
        /// Gets the IP address of the client.
        /// </summary>
        public string UserHostAddress { get; }
    }
}
