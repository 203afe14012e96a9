/*
 * Describes which applications a user can reach and the claims granted in each, as data contracts
 * in one shared XML namespace. Each contract class implements IExtensibleDataObject, so during
 * deserialization, elements not defined here are kept in ExtensionData and written back when the
 * object is serialized again. The UserApplications collection sets a ten-hour UTC validity window
 * when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplication : IExtensibleDataObject
    {
        /// <summary>
        /// Claims starts as an empty collection, so claims can be added without a null check.
        /// </summary>
        public UserApplication() 
        {
            this.Claims = new UserApplicationClaims();
        }

        [DataMember(Order = 1)]
        public int ApplicationId { get; set; }

        [DataMember(Order = 2)]
        public UserApplicationClaims Claims { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplicationClaim : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public string ClaimType { get; set; }

        [DataMember(Order = 2)]
        public string Resource { get; set; }

        [DataMember(Order = 3)]
        public string Right { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Name = "Claims", ItemName = "Claim", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplicationClaims : List<UserApplicationClaim>
    {
        public UserApplicationClaims() : base() { }
        public UserApplicationClaims(IEnumerable<UserApplicationClaim> claims) : base(claims) { }
    }

    [CollectionDataContract(Name = "UserApplications", ItemName = "UserApplication", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class UserApplications : List<UserApplication>
    {
        /// <summary>
        /// Both constructors call init, so each new collection gets a window that starts at its own
        /// construction time.
        /// </summary>
        public UserApplications() : base() { init(); }
        public UserApplications(IEnumerable<UserApplication> apps) : base(apps) { init(); }
        private DateTime _validFrom;
        private DateTime _validTo;
        private void init ()
        {
            // UtcNow already has Kind Utc, and SpecifyKind keeps it that way. ValidTo is ten hours
            // later; for example, a collection built at 08:00 UTC has a ValidTo of 18:00 UTC.
            this._validFrom = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Utc);
            this._validTo = DateTime.SpecifyKind(this._validFrom + new TimeSpan(10, 0, 0),DateTimeKind.Utc );
        }

        [DataMember(Order = 1)]
        public DateTime ValidFrom
        {
            get { return this._validFrom; }
            // SpecifyKind relabels the value without converting its clock time, so a local 09:00
            // passed in is stored as 09:00 UTC. Callers must therefore pass UTC values, and the
            // same holds for ValidTo.
            set { this._validFrom = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }

        [DataMember(Order = 2)]
        public DateTime ValidTo
        {
            get { return this._validTo; }
            set { this._validTo = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }
    }
}
