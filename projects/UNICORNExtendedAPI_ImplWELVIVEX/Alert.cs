/*
 * Builds one alert shape from three kinds of UNICORN event arguments, copying id, text,
 * acknowledgement state and timestamp, and deriving the alert type from each source.
 */
using UNICORNExtendedAPI;
using GE.Healthcare.UNICORN.Common.Events.EventArguments;
using GE.Healthcare.UNICORN.Common.Data;

namespace UNICORNExtended
{
    public class Alert : IAlert
    {
        public Alert(ErrorEventArgs alert)
        {
            Id = alert.ErrorID;
            Info = alert.ErrorText;
            IsAcked = alert.Acknowledged;
            TimeStamp = alert.TimeStamp;

            // Errors that carry a pause action are reported as Error, and all others as Message.
            Type = alert.PauseAction ? TypeOfAlert.Error : TypeOfAlert.Message;
        }

        public Alert(AlertEventArgs alert)
        {
            Id = alert.AlertID;
            Info = alert.AlertText;
            IsAcked = alert.Acknowledged;
            TimeStamp = alert.TimeStamp;

            // The numeric type is formatted through AlertTypeName and then parsed
            // case-insensitively as TypeOfAlert; when parsing fails, Type keeps its default value.
            if (System.Enum.TryParse(System.Enum.Format(typeof(AlertTypeName), System.Convert.ToInt32(alert.Type), "G"), true, out TypeOfAlert t))
            {
                Type = t;
            }
        }

        public Alert(UnciornErrorEventArgs alert)
        {
            // Id is fixed at 0 for this source.
            Id = 0;
            Info = alert.ErrorText;
            IsAcked = alert.Acknowledged;
            TimeStamp = alert.TimeStamp;
            Type = TypeOfAlert.Error;
        }

        public int Id { get; set; }
        public string Info { get; set; }
        public bool IsAcked { get; set; }
        public TypeOfAlert Type { get; set; }
        public System.DateTimeOffset TimeStamp { get; set; }
    }
}
