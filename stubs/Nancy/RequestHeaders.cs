// Stand-in for Nancy 1.x (Nancy.RequestHeaders): header values by case-insensitive name.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The headers of a request.
    /// </summary>
    public class RequestHeaders
    {
        private readonly Dictionary<string, IEnumerable<string>> mHeaders;

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestHeaders"/> class.
        /// </summary>
        /// <param name="headers">The header values by name.</param>
        public RequestHeaders(IDictionary<string, IEnumerable<string>> headers)
        {
            mHeaders = new Dictionary<string, IEnumerable<string>>(headers, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the first Authorization header value, or an empty string when there is none.
        /// </summary>
        public string Authorization => this["Authorization"].FirstOrDefault() ?? string.Empty;

        /// <summary>
        /// Gets the values of the named header; empty when the request has no such header.
        /// </summary>
        /// <param name="name">The header name.</param>
        public IEnumerable<string> this[string name] =>
            mHeaders.TryGetValue(name, out IEnumerable<string> values) ? values : Enumerable.Empty<string>();
    }
}
