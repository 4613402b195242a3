/*
 * The exception thrown for bad user configuration, failed handshake steps and unknown message
 * types.
 */
using System;

namespace Mimera.UNICORN.Security.WebSocket
{
    [Serializable]
    public class WsException : Exception
    {
        public WsException(string message = "") : base(message)
        {
        }
    }
}
