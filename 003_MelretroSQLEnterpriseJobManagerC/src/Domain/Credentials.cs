using System.Runtime.Serialization;
using Melretro.SQLEnterpriseJobManager.Common.SqlServer;
 namespace Melretro.SQLEnterpriseJobManager.Core.Domain 
 {
 	
 	/// <summary>
 	/// Credentials for SQL Server Authentication
 	/// </summary>
     [DataContract]
 	public class Credentials
 	{
 		/// <summary>
 		/// Authentication type
 		/// </summary>
        [DataMember(Name = "accountType")]
 		public SqlServerSecurityModel AuthType { get; set; }
 		
 		/// <summary>
 		/// Login of user
 		/// </summary>
        [DataMember(Name = "login")]
 		public string Login { get; set; }
 		
 		/// <summary>
 		/// Password of Login
 		/// </summary>
        [DataMember(Name = "password")]
 		public string Password { get; set; }
 	}
 }
