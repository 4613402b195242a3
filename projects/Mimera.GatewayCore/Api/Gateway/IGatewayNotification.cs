/*
 * Lets subscribers receive gateway notifications as GatewayNotificationEventArgs.
 */
using System;

namespace Mimera.GatewayCore.Api.Gateway
{
    public interface IGatewayNotification
    {
        event EventHandler<GatewayNotificationEventArgs> Notification;
    }
}
