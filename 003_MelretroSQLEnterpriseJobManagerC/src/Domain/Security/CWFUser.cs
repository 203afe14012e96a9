/*
 * Models users with their per-product role permissions, together with the smaller shapes used to
 * edit them. CWFUsers.FilterByProduct walks each user's UserPermission list to choose who applies
 * to a product. EditUser and EditPermission carry only product and role ID pairs. Two of the list
 * subclasses carry CollectionDataContract names that set the collection and item element names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain.Security
{
    public class CWFUsers : List<CWFUser>
    {
        /// <summary>
        /// Builds and returns a new list and leaves this one unchanged. A user is kept if any
        /// permission matches productId, or failing that, if any permission has ProductID 1 with
        /// RoleID 1 or 2. Because of the else-if, a user who passes both tests is added once. For
        /// example, filtering by 3 keeps a user who holds only product 1 with role 2, and drops one
        /// who holds only product 1 with role 3.
        /// </summary>
        public CWFUsers FilterByProduct(int productId)
        {
            CWFUsers filtered = new CWFUsers();
            foreach (CWFUser u in this)
            {
                if (u.Permissions.Exists(delegate(UserPermission p) { return p.ProductID == productId; }))
                    filtered.Add(u);
                else if (u.Permissions.Exists(delegate(UserPermission p) { return (p.ProductID == 1) && (p.RoleID == 1 || p.RoleID == 2); }))
                    filtered.Add(u);
            }
            return filtered;
        }
    }

    public class CWFUser
    {
        
        /// <summary>
        /// Starts as an empty list, so a new user's Permissions is not null; the setter below still
        /// accepts any value, null included.
        /// </summary>
        private UserPermissions _userPermissions = new UserPermissions();
        
        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public string UserType { get; set; }

        [DataMember(Order = 3)]
        public string Account { get; set; }

        [DataMember(Order = 4)]
        public string SID { get; set; }

        [DataMember(Order = 5)]
        public bool IsEnabled { get; set; }
        
        [DataMember(Order = 6, IsRequired = true)]
        public UserPermissions Permissions
        {
            get { return _userPermissions; }
            set { _userPermissions = value; }
        }

        public CWFUser(string account, string userType, bool isEnabled)
        {
            this.Account = account;
            this.UserType = userType;
            this.IsEnabled = isEnabled;
        }
        /// <summary>
        /// Defaults UserType to "U"; the three-argument constructor takes the type from the caller
        /// instead.
        /// </summary>
        public CWFUser()
        {
            this.UserType = "U";
        }
    }
    
    /// <summary>
    /// Serializes as a UserPermissions element holding UserPermission items.
    /// </summary>
    [KnownType(typeof(UserPermission))]
    [CollectionDataContract(Name = "UserPermissions", ItemName = "UserPermission")]
    public class UserPermissions : List<UserPermission>
    {
        public UserPermissions() : base() { }
        public UserPermissions(IEnumerable<UserPermission> userpermissions):base(userpermissions){}
    }

    /// <summary>
    /// Edit request carrying an account, the product and role pairs to assign, and the enabled
    /// flag. Unlike CWFUser, it has no Id and no role or product names.
    /// </summary>
    public class EditUser
    {
        [DataMember(Order = 1)]
        public string Account { get; set; }

        [DataMember(Order = 2)]
        public EditPermissions Roles { get; set; }

        [DataMember(Order = 3)]
        public bool IsEnabled { get; set; }
    }

    [CollectionDataContract(Name = "EditPermissions", ItemName="EditPermission")]
    public class EditPermissions : List<EditPermission>
    {
        public EditPermissions() : base() { }
        public EditPermissions(IEnumerable<EditPermission> editpermissions):base(editpermissions){}
    }

    public class EditPermission
    {
        [DataMember(Order = 1)]
        public int ProductID { get; set; }

        [DataMember(Order = 2)]
        public int RoleID { get; set; }
    }

    public class UserPermission
    {
        public UserPermission(){}
        [DataMember]
        public int Id { get; set; }

        [DataMember(Order = 1)]
        public int RoleID { get; set; }

        [DataMember(Order = 2)]
        public string RoleName { get; set; }	

        [DataMember(Order = 3)]
        public int ProductID { get; set; }

        [DataMember(Order = 4)]
        public string ProductName { get; set; }

        [DataMember(Order = 5)]
        public string InstanceName { get; set; }
    }    
}
