// Stand-in for Nancy 1.x (Nancy.Request): the incoming request as the repository's files read it.
namespace Nancy
{
    using System.Collections.Generic;

    /// <summary>
    /// An incoming HTTP request: its headers and the address of the client that sent it.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Request"/> class.
        /// </summary>
        /// <param name="headers">The request headers (names are matched case-insensitively).</param>
        /// <param name="ip">The client's IP address.</param>
        public Request(IDictionary<string, IEnumerable<string>> headers, string ip)
        {
            Headers = new RequestHeaders(headers ?? new Dictionary<string, IEnumerable<string>>());
            UserHostAddress = ip;
        }

        /// <summary>
        /// Gets the request headers.
        /// </summary>
        public RequestHeaders Headers { get; }

        /// <summary>
        /// Gets the IP address of the client.
        /// </summary>
        public string UserHostAddress { get; }
    }
}
