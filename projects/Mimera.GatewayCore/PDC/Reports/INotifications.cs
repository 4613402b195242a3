/*
 * Raises typed gateway notifications, with or without help text, and exposes an event for
 * subscribers.
 */
using System;
using Mimera.GatewayCore.Api.Gateway;

namespace Mimera.GatewayCore.PDC.Reports
{
    public interface INotifications
    {
        void RaiseNotification(GatewayNotification type, string text, string helpText);

        void RaiseNotification(GatewayNotification type, string text);

        event EventHandler<GatewayNotificationEventArgs> Notification;
    }
}
