/*
 * A concrete message, plus the three type codes (1 digest, 2 authentication, 3 kill session) that
 * both client and server dispatch on.
 */
namespace Mimera.UNICORN.Security.WebSocket
{
    public class Message : IMessage
    {
        public static readonly int DIGEST_TYPE = 1;
        public static readonly int AUTHENTICATION_TYPE = 2;
        public static readonly int KILL_SESSION_TYPE = 3;

        public int Type { get; }
        public byte[] Data { get; }

        public Message(int type, byte[] data)
        {
            Type = type;
            Data = data;
        }
    }
}
