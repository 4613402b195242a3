/*
 * Converts three kinds of instrument event arguments into one IAlert shape. Each constructor
 * copies the id, text, acknowledgement and timestamp, then works out Type in its own way.
 */
using System;
using UNICORNExtendedAPI;
using Mimera.UNICORN.Common.Events.EventArguments;

namespace UNICORNExtended
{
    public class Alert : IAlert
    {
        public Alert(AlertEventArgs alert)
        {
            Id = alert.AlertID;
            Info = alert.AlertText;
            IsAcked = alert.Acknowledged;
            TimeStamp = alert.TimeStamp;
            // Formats the numeric alert type as its name in AlertTypeName, then parses that name
            // case-insensitively into TypeOfAlert. If no TypeOfAlert member has that name, Type
            // keeps its default value.
            if (Enum.TryParse(Enum.Format(typeof(Mimera.UNICORN.Common.Data.AlertTypeName), Convert.ToInt32(alert.Type), "G"), true, out TypeOfAlert alertType))
            {
                Type = alertType;
            }
        }
        public Alert(UnciornErrorEventArgs alert)
        {
            // This event supplies no id, so every such alert has Id 0.
            Id = 0;
            Info = alert.ErrorText;
            IsAcked = alert.Acknowledged;
            TimeStamp = alert.TimeStamp;
            Type = UNICORNExtendedAPI.TypeOfAlert.Error;
        }
        public Alert(ErrorEventArgs alert)
        {
            Id = alert.ErrorID;
            Info = alert.ErrorText;
            IsAcked = alert.Acknowledged;
            TimeStamp = alert.TimeStamp;
            // Errors that set PauseAction become Error and all others become Warning.
            Type = alert.PauseAction ? UNICORNExtendedAPI.TypeOfAlert.Error : UNICORNExtendedAPI.TypeOfAlert.Warning;
        }

        public int Id { get; set; }
        public string Info { get; set; }
        public bool IsAcked { get; set; }
        public TypeOfAlert Type { get; set; }
        public DateTimeOffset TimeStamp { get; set; }
    }
}
