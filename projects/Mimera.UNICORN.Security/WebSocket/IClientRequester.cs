/*
 * One request/response round trip; WsClientSupport sends every handshake message through it.
 */
namespace Mimera.UNICORN.Security.WebSocket
{
    public interface IClientRequester
    {
        IMessage Request(IMessage theRequest);
    }
}
