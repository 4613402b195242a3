/*
 * The server side of the handshake: it answers typed messages for each client id and checks a
 * session's role and privilege.
 */
using Mimera.UNICORN.Security.AccessControl;

namespace Mimera.UNICORN.Security.WebSocket
{
    public interface IWsServerSupport
    {
        IAccessControl AccessControl { get; }

        IMessage AccessControlRequest(IMessage request, string clientId);

        bool ValidateRequest(string sessionId, string clientId, string requiredRole, string requiredPrivilege);
    }
}
