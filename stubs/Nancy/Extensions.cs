// Stand-in for Nancy 1.x (Nancy.IO.RequestStream and Nancy.Extensions' AsString): the request body as the files read it.
namespace Nancy.IO
{
    using System.IO;

    /// <summary>
    /// The body of a request, held in memory.
    /// </summary>
    public class RequestStream : MemoryStream
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RequestStream"/> class over the received bytes.
        /// </summary>
        /// <param name="content">The body bytes.</param>
        public RequestStream(byte[] content)
            : base(content, false)
        {
        }
    }
}

namespace Nancy.Extensions
{
    using System.IO;
    using System.Text;

    /// <summary>
    /// Reading a request body as text.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the stream from its current position to its end as text; the stream stays open and positioned at its end.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="encoding">The encoding; UTF-8 when null.</param>
        /// <returns>The text read.</returns>
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
