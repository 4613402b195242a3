/*
 * The client side of the session handshake: connect, disconnect and the current session id.
 */
namespace Mimera.UNICORN.Security.WebSocket
{
    public interface IWsClientSupport
    {
        void Connect();

        void Disconnect();

        string GetSessionId();
    }
}
