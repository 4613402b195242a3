/*
 * Client-side session contract; Connect must succeed before AddSessionHeader has a session id to
 * send.
 */
using System.Net;
using System.Net.Http;

namespace Mimera.UNICORN.Security.Http
{
    public interface IHttpClientSupport
    {
        void AddSessionHeader(WebRequest request);

        void AddSessionHeader(HttpRequestMessage request);

        void Connect();

        void Disconnect();
    }
}
