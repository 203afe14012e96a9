/*
 * Defines the data contracts for users and their application memberships. User holds the account
 * record, and ApplicationUser ties a User and its Roles to one application. CreateUser and
 * CreateApplicationUser are the smaller shapes used to add them. All share one XML namespace and
 * implement IExtensibleDataObject, so unknown elements survive a round trip. Both date properties
 * on User force their Kind to UTC on every assignment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Core.CommonLayer;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class User : IExtensibleDataObject
    {
        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public string Type { get; set; }

        [DataMember(Order = 3)]
        public string Name { get; set; }

        [DataMember(Order = 4)]
        public string Password { get; set; }

        [DataMember(Order = 5)]
        public bool IsActive { get; set; }

        private DateTime _utcRegistered;
        /// <summary>
        /// IsRequired false lets a message leave the element out; the field then keeps its default,
        /// DateTime.MinValue.
        /// </summary>
        [DataMember(Order = 6, IsRequired = false)]
        public DateTime UtcRegistered
        {
            get { return this._utcRegistered; }
            // SpecifyKind only relabels the value, so a local time assigned here is kept unchanged
            // and treated as UTC.
            set { this._utcRegistered = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
        }

        private DateTime? _utcDeleted;
        [DataMember(Order = 7, IsRequired = false)]
        public DateTime? UtcDeleted
        {
            get { return this._utcDeleted; }
            // Checking HasValue first avoids reading .Value on null, which would throw. A null
            // stays null, and any other value is relabeled UTC as in UtcRegistered.
            set 
            { 
                if (value.HasValue)
                    this._utcDeleted = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                else
                    _utcDeleted = null;
            }
        }

        [DataMember(Order = 8, IsRequired = false)]
        public string EmailAddress { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [CollectionDataContract(Name = "ApplicationUsers", ItemName = "ApplicationUser", Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationUsers : List<ApplicationUser>
    {
        public ApplicationUsers() : base() { }
        public ApplicationUsers(IEnumerable<ApplicationUser> users):base(users){}
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class ApplicationUser : IExtensibleDataObject
    {
        /// <summary>
        /// Roles starts as an empty collection, while User stays null until it is assigned.
        /// </summary>
        public ApplicationUser() 
        {
            this.Roles = new Roles();
        }

        [DataMember(Order = 1)]
        public int ApplicationId { get; set; }

        [DataMember(Order = 2)]
        public User User { get; set; }

        [DataMember(Order = 3)]
        public Roles Roles { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateApplicationUser : IExtensibleDataObject
    {
        public CreateApplicationUser() 
        {
            this.Roles = new List<string>();
        }
        /// <summary>
        /// Chains to the parameterless constructor first, so the Roles list exists before Add. Only
        /// each role's Name is copied, which gives a list of strings. A null roles argument throws
        /// when the loop enumerates it.
        /// </summary>
        public CreateApplicationUser(CommonLayer.Roles roles):this()
        {
            foreach (Role r in roles)
            {
                this.Roles.Add(r.Name);
            }
        }

        [DataMember(Order = 1)]
        public int UserId { get; set; }

        [DataMember(Order = 2)]
        public List<string> Roles { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }

    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class CreateUser : IExtensibleDataObject
    {
        /// <summary>
        /// Type defaults to "U", the same default CWFUser uses.
        /// </summary>
        public CreateUser()
        {
            this.Type = "U";
        }

        [DataMember(Order = 1)]
        public string Type { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Email { get; set; }

        public ExtensionDataObject ExtensionData { get; set; }
    }
}
