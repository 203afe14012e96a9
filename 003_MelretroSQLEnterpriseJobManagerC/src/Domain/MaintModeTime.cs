/*
 * Represents one maintenance window as nullable start and end times, exposed to serializers as
 * startDateTime and endDateTime strings. The getters write invariant yyyy-MM-ddTHH:mm:ss.fffZ
 * text, or null for an unset or default time. The setters parse with TryParse and convert each
 * parsed time to UTC, while the two-argument constructor stores its times as given.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class MaintModeTime
    {

        public DateTime? MaintStartTime
        { get; set; }
        
        [DataMember(Name = "startDateTime")]
        public string MaintStartTimeSerializer
        {
            get
            {
                if (MaintStartTime != null && MaintStartTime != new DateTime())
                {
                    return MaintStartTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
            // An unparsable string yields default(DateTime), stored as is, so it is not
            // stored as null. Local input is shifted to UTC.
            set
            {
                DateTime temp = new DateTime();
                // A Z-suffixed string from the getter parses to local time and is converted back,
                // so T08:00:00.000Z reads back as 08:00 UTC; null input also fails TryParse and
                // stores default.
                MaintStartTime= DateTime.TryParse(value, out temp) ? temp.ToUniversalTime() : temp;
            }
        }

        public DateTime? MaintEndTime
        { get; set; }

        [DataMember(Name = "endDateTime")]
        public string MaintEndTimeSerializer
        {
            get
            {
                if (MaintEndTime != null && MaintEndTime != new DateTime())
                {
                    return MaintEndTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                                                   System.Globalization.CultureInfo.InvariantCulture);
                }
                return null;
            }
            set
            {
                DateTime temp = new DateTime();
                MaintEndTime = DateTime.TryParse(value, out temp) ? temp.ToUniversalTime() : temp;
            }
        }

        /// <summary>
        /// Times passed here get no UTC conversion, and the getters write their clock values
        /// unchanged with the Z suffix.
        /// </summary>
        public MaintModeTime(DateTime start , DateTime end)
        {
           MaintStartTime=start;
           MaintEndTime=end;
        }

        public MaintModeTime()
        { }
    }
}
