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
        /// Reads the whole stream as text, from position 0, as Nancy does; the stream stays open and keeps its position.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="encoding">The encoding; UTF-8 when null.</param>
        /// <returns>The text read.</returns>
        public static string AsString(this Stream stream, Encoding encoding = null)
        {
            var position = stream.Position;
            stream.Position = 0;
            using (var reader = new StreamReader(stream, encoding ?? Encoding.UTF8, true, 4096, true))
            {
                var content = reader.ReadToEnd();
                stream.Position = position;
                return content;
            }
        }
    }
}
