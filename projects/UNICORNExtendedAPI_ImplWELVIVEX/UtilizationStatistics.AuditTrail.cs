using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace UNICORNExtended
{
    /// <summary>
    /// Reading of the system audit trail the utilization statistics are calculated from.
    /// </summary>
    internal partial class UtilizationStatistics
    {
        #region privatemethods

        /// <summary>
        /// Reads the audit trail of the session's system between startTime and endTime, oldest entry first.
        /// Each entry is an element named after its group name (encoded as an XML name, "Record" when it has none)
        /// whose children are, in this order: groupname (the operation state),
        /// Computeranalystid, logBookTypeId, OccurredAtServer (local time as text, UTC in its DateTime attribute)
        /// and Performed_By_Name.
        /// </summary>
        /// <param name="startTime">Time of the first entry to read</param>
        /// <param name="endTime">Time of the last entry to read</param>
        /// <returns>The audit trail document</returns>
        private XmlDocument GetSystemAuditTrail( DateTimeOffset startTime, DateTimeOffset endTime )
        {
            var xmlDoc = new XmlDocument();
            XmlElement auditTrail = xmlDoc.CreateElement( "AuditTrail" );
            xmlDoc.AppendChild( auditTrail );

            var records = this.mSession.DmcSession.GetAuditTrailRecords( this.mSession.SystemName, startTime, endTime );
            // Sorting here makes the entries oldest first whatever order the records arrive in;
            // OrderBy is stable, so records with equal times keep their returned order.
            foreach( var record in records.OrderBy( r => r.OccurredAtServer ) )
            {
                // Element names cannot be empty and may not hold spaces or most punctuation, so
                // the group name is encoded (e.g. "Run Started" gives "Run_x0020_Started"), and a
                // null or empty one falls back to "Record".
                XmlElement entry = xmlDoc.CreateElement( string.IsNullOrEmpty( record.GroupName ) ? "Record" : XmlConvert.EncodeLocalName( record.GroupName ) );
                AppendText( entry, "groupname", record.GroupName );
                AppendText( entry, "Computeranalystid", record.ComputerName );
                // This is always written empty, so every entry still has all five children in the
                // documented order.
                AppendText( entry, "logBookTypeId", string.Empty );
                // The local text depends on this machine's time zone, while the attribute does
                // not: 12:00:00.000 +02:00 read on a UTC+1 machine gives "11:00:00.000" and
                // "10:00:00.000Z".
                XmlElement occurredAtServer = AppendText( entry, "OccurredAtServer",
                    record.OccurredAtServer.LocalDateTime.ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ) );
                occurredAtServer.SetAttribute( "DateTime", record.OccurredAtServer.UtcDateTime.ToString( "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture ) );
                AppendText( entry, "Performed_By_Name", record.PerformedByName );
                auditTrail.AppendChild( entry );
            }

            return xmlDoc;
        }

        private static XmlElement AppendText( XmlElement parent, string name, string text )
        {
            XmlElement element = parent.OwnerDocument.CreateElement( name );
            // A null value gives an empty element, so the child is never missing.
            element.InnerText = text ?? string.Empty;
            parent.AppendChild( element );
            return element;
        }
        #endregion
    }
}
