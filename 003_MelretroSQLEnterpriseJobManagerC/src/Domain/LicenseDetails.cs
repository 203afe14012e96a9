/*
 * Serializable snapshot of a license's state, filled from a LicenseSummary and compared by value.
 * The copying constructor and Equals cover the same twelve properties, so two snapshots are equal
 * only when every copied field matches. GetHashCode uses only KeyString, which stays consistent
 * with Equals because equal snapshots share that key.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.Services.Licensing;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class LicenseDetails
    {
        public LicenseDetails(){}
        /// <summary>
        /// A null summary does not throw; every property keeps its default, such as a null
        /// KeyString and a zero DaysToExpire.
        /// </summary>
        public LicenseDetails(LicenseSummary l)
        {
            if (l == null) return;

            KeyString = l.KeyString;
            Repository = l.Repository;
            Status = l.Status;
            IsTrial = l.IsTrial;
            IsPermanent = l.IsPermanent;
            Expiration = l.Expiration;
            DaysToExpire = l.DaysToExpire;
            LicensedServers = l.LicensedServers;
            MonitoredServers = l.MonitoredServers;
            LicenseAboutToExpire = l.LicenseAboutToExpire;
            Comment = l.Comment;
            IsEnterprise = l.IsEnterprise;
        }

        [DataMember]
        public string KeyString { get; set; }

        [DataMember]
        public string Repository { get; set; }

        [DataMember]
        public LicenseStatus Status { get; set; }

        [DataMember]
        public bool IsTrial { get; set; }

        [DataMember]
        public bool IsPermanent { get; set; }

        [DataMember]
        public DateTime Expiration { get; set; }

        [DataMember]
        public int DaysToExpire { get; set; }

        [DataMember]
        public int LicensedServers { get; set; }

        [DataMember]
        public int MonitoredServers { get; set; }

        [DataMember]
        public bool LicenseAboutToExpire { get; set; }

        [DataMember]
        public string Comment { get; set; }

        [DataMember]
        public bool IsEnterprise { get; set; }

        public override bool Equals(Object obj)
        {
            // The as cast turns any argument that is not a LicenseDetails into null, and the typed
            // overload treats null as unequal.
            return Equals(obj as LicenseDetails);
        }

        public bool Equals(LicenseDetails obj)
        {
             // base.Equals(null) compares references, so it yields false, because this instance is
             // not null.
             if (obj == null) return base.Equals(obj);

             // Strings compare by ordinal value and Expiration compares by ticks. Two snapshots
             // that differ only in DaysToExpire, such as 5 and 4, are therefore unequal.
             return KeyString == obj.KeyString &&
                    Repository == obj.Repository &&
                    Status == obj.Status &&
                    IsTrial == obj.IsTrial &&
                    IsPermanent == obj.IsPermanent &&
                    Expiration == obj.Expiration &&
                    DaysToExpire == obj.DaysToExpire &&
                    LicensedServers == obj.LicensedServers &&
                    MonitoredServers == obj.MonitoredServers &&
                    LicenseAboutToExpire == obj.LicenseAboutToExpire &&
                    Comment == obj.Comment &&
                    IsEnterprise == obj.IsEnterprise;
        }

        public override int GetHashCode()
        {
            return KeyString.GetHashCode();
        }
    }
}
