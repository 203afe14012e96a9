/*
 * Holds an immutable set of SQL Server credentials and compares them by value. The constructor
 * keeps a user name and password only for the User and IntegratedWindowsImpersonation models and
 * blanks them for every other model. It then caches a hash code built from the lower-cased user
 * name and the password. Equals compares the model, the user name and the password. The hash is
 * rebuilt after binary deserialization because older streams may lack it.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
   using System;
   using System.Runtime.Serialization;

   using Melretro.SQLEnterpriseJobManager.Common.Helpers;

   [Serializable]
   public sealed class SqlServerAuthToken
   {
      #region Variables, Properties, and Constructors

      /// <summary>
      /// Shared integrated-security token with empty credentials.
      /// </summary>
      public static SqlServerAuthToken DefaultIntegrated = new SqlServerAuthToken(string.Empty, string.Empty, SqlServerSecurityModel.Integrated);
      /// <summary>
      /// Shared SQL-login token for the "sa" user with an empty password.
      /// </summary>
      public static SqlServerAuthToken DefaultUser = new SqlServerAuthToken("sa", string.Empty, SqlServerSecurityModel.User);

      readonly string username;
      readonly string password;
      readonly SqlServerSecurityModel securityModel;
      /// <summary>
      /// Streams written before this field existed do not carry it; OnDeserializedMethod recomputes
      /// it.
      /// </summary>
      [OptionalField]
      int hashcode;

      public SqlServerAuthToken(string username, string password, SqlServerSecurityModel securityModel)
      {
         // Any other model discards the supplied strings, so two Integrated tokens built with
         // different names are equal.
         if (SqlServerSecurityModel.User == securityModel || SqlServerSecurityModel.IntegratedWindowsImpersonation == securityModel)
         {
            ArgumentHelper.AssertNotNull(username, "username");
            ArgumentHelper.AssertNotNull(password, "password");
            this.username = username;
            this.password = password;
         }
         else
         {
            this.username = string.Empty;
            this.password = string.Empty;
         }

         this.securityModel = securityModel;
         GenerateHashcode();
      }

      public string Username
      {
         get { return this.username; }
      }

      public string Password
      {
         get { return this.password; }
      }

      public SqlServerSecurityModel SecurityModel
      {
         get { return this.securityModel; }
      }
      #endregion

      #region Overridden methods
      public override string ToString()
      {
         // Prints the password's hash code in hex instead of the password itself.
         return string.Format("SqlServerAuthToken [SecurityModel={0}, Username={1}, Password Hashcode={2:x8}]", securityModel, username, password != null ? password.GetHashCode() : 0);
      }

      public override bool Equals(object obj)
      {
         return Equals(obj as SqlServerAuthToken);
      }

      public bool Equals(SqlServerAuthToken obj)
      {
         if (obj == null)
         {
            return false;
         }

         // The user name comparison is ordinal and case-sensitive, while the hash lower-cases it,
         // so equal tokens always share a hash.
         return (this.securityModel == obj.securityModel) &&
                (this.username == obj.username) &&
                (this.password == obj.password);
      }

      public override int GetHashCode()
      {
         return this.hashcode;
      }

      [OnDeserialized]
      void OnDeserializedMethod(StreamingContext context)
      {
         // Rebuilds the cached hash from the restored fields.
         GenerateHashcode();
      }

      void GenerateHashcode()
      {
         // The security model is not among the values hashed, so tokens that differ only by model
         // share a hash but are not equal.
         this.hashcode = ArgumentHelper.GetHashCode(this.username != null ? this.username.ToLower() : string.Empty, this.password != null ? this.password : string.Empty);
      }
      #endregion
   }
}
