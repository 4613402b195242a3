/*
 * Carries one gateway notification (its kind, message and help text) to Notification handlers. The
 * private setters mean the constructor fixes every value.
 */
using System;

namespace Mimera.GatewayCore.Api.Gateway
{
    public class GatewayNotificationEventArgs : EventArgs
    {
        public GatewayNotificationEventArgs(GatewayNotification type, string message, string helpText)
        {
            Notification = type;
            Message = message;
            HelpText = helpText;
        }

        public GatewayNotificationEventArgs(GatewayNotification type, string message)
        {
            Notification = type;
            Message = message;
            // The shorter constructor sets HelpText to empty rather than null.
            HelpText = string.Empty;
        }

        public GatewayNotification Notification { get; private set; }

        public string Message { get; private set; }

        public string HelpText { get; private set; }
    }
}
