/*
 * A typed message: Type selects the handler, and Data holds the ISO-8859-1 JSON body.
 */
namespace Mimera.UNICORN.Security.WebSocket
{
    public interface IMessage
    {
        int Type { get; }
        byte[] Data { get; }
    }
}
