/*
 * Holds one log entry: its ids, event time, type, user, server and text, serialized with the event
 * time as a formatted string. A copy constructor duplicates every property of another record.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class LogRecord
    {
        /// <summary>
        /// Id has no DataMember, so only LogId crosses serialization and Id stays 0 on a
        /// deserialized record.
        /// </summary>
        public int Id { get; set; }

        [DataMember(Name = "logId")]
        public Int32 LogId { get; set; }

        public DateTime? EventTime { get; set; }
        [DataMember(Name = "eventTime")]
        public string EventTimeSerializer
        {
            get
            {
                // An unset or default EventTime is written as null; otherwise the value is
                // formatted as stored, with Z appended as literal text and no conversion.
                if(EventTime != null && EventTime != new DateTime())
                {
                    return EventTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   CultureInfo.InvariantCulture);
                }
                return null;
            }
            // Unlike the other date members this uses Parse, so an invalid string throws; null leaves no time.
            // No UTC conversion is applied.
            set
            {
                EventTime = value == null ? (DateTime?)null : DateTime.Parse(value);
            }

        }

        
        [DataMember(Name = "logType")]
        public string LogType { get; set; }

        [DataMember(Name = "logUser")]
        public string LogUser { get; set; }

        [DataMember(Name = "logSqlServer")]
        public string LogSqlServer { get; set; }
        [DataMember(Name = "logInfo")]
        public string LogInfo { get; set; }

        public LogRecord()
        { }
        /// <summary>
        /// Copies all seven properties, Id included though it is not serialized; a null logRecord
        /// throws NullReferenceException.
        /// </summary>
        public LogRecord(LogRecord logRecord)
        {
            Id = logRecord.Id;
            LogId = logRecord.LogId;
            EventTime = logRecord.EventTime;
            LogType = logRecord.LogType;
            LogUser = logRecord.LogUser;
            LogSqlServer = logRecord.LogSqlServer;
            LogInfo = logRecord.LogInfo;
        }
    }
}
