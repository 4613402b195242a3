// Stand-in for Nancy 1.x (Nancy.Response, NancyContext, StaticConfiguration, IRootPathProvider, IHideObjectMembers and
// Nancy.Responses.GenericFileResponse): only the members the repository's files call.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The response to a request: status code, headers, content type and the writer of its body.
    /// </summary>
    public class Response
    {
        /// <summary>Gets or sets the status code; 200 by default.</summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>Gets or sets the headers (besides Content-Type).</summary>
        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Gets or sets the content type.</summary>
        public string ContentType { get; set; } = "text/html";

        /// <summary>Gets or sets the writer of the body; writes nothing by default.</summary>
        public Action<Stream> Contents { get; set; } = stream => { };

        /// <summary>A response with only the given status code.</summary>
        /// <param name="statusCode">The status code.</param>
        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        /// <summary>A response carrying the given text.</summary>
        internal static Response FromText(string text, string contentType, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            return new Response { StatusCode = statusCode, ContentType = contentType, Contents = s => s.Write(bytes, 0, bytes.Length) };
        }
    }

    /// <summary>
    /// The request being handled and the response made for it.
    /// </summary>
    public class NancyContext
    {
        /// <summary>Gets or sets the request.</summary>
        public Request Request { get; set; }

        /// <summary>Gets or sets the response.</summary>
        public Response Response { get; set; }

        /// <summary>Gets or sets the root path of the application that handles the request.</summary>
        internal string RootPath { get; set; }
    }

    /// <summary>
    /// Process-wide settings.
    /// </summary>
    public static class StaticConfiguration
    {
        /// <summary>Gets or sets a value indicating whether the body of a 500 response leaves out the exception.</summary>
        public static bool DisableErrorTraces { get; set; }
    }

    /// <summary>
    /// Gives the root folder of an application (views, static content, files).
    /// </summary>
    public interface IRootPathProvider
    {
        /// <summary>Returns the root path.</summary>
        string GetRootPath();
    }

    /// <summary>
    /// Marker for types that hide object's members from IntelliSense.
    /// </summary>
    public interface IHideObjectMembers
    {
    }

    /// <summary>
    /// Content types by file extension.
    /// </summary>
    internal static class MimeTypes
    {
        private static readonly Dictionary<string, string> mTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".html"] = "text/html", [".htm"] = "text/html", [".css"] = "text/css", [".js"] = "application/javascript",
            [".json"] = "application/json", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".gif"] = "image/gif",
            [".svg"] = "image/svg+xml", [".ico"] = "image/x-icon", [".pdf"] = "application/pdf", [".der"] = "application/x-x509-ca-cert",
            [".woff"] = "font/woff", [".woff2"] = "font/woff2", [".ttf"] = "font/ttf", [".txt"] = "text/plain",
        };

        internal static string For(string fileName) =>
            mTypes.TryGetValue(Path.GetExtension(fileName), out string type) ? type : "application/octet-stream";
    }
}

namespace Nancy.Responses
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A file from one of the applications' root folders; 404 when no root folder holds it.
    /// </summary>
    public class GenericFileResponse : Response
    {
        /// <summary>
        /// Gets the folders files may come from (each started application adds its root path).
        /// </summary>
        public static IList<string> SafePaths { get; } = new List<string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="GenericFileResponse"/> class.
        /// </summary>
        /// <param name="filePath">The file, relative to a root folder, or a full path inside one.</param>
        public GenericFileResponse(string filePath)
        {
            string[] roots;
            lock (SafePaths)
            {
                roots = SafePaths.ToArray();
            }

            foreach (string root in roots)
            {
                string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(root, filePath ?? string.Empty));
                if (fullPath.StartsWith(fullRoot, StringComparison.Ordinal) && File.Exists(fullPath))
                {
                    ContentType = MimeTypes.For(fullPath);
                    Contents = stream =>
                    {
                        using (var file = File.OpenRead(fullPath))
                        {
                            file.CopyTo(stream);
                        }
                    };
                    return;
                }
            }

            StatusCode = HttpStatusCode.NotFound;
        }
    }
}
