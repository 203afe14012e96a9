/*
 * Identifies a database on a SQL Server instance by name and gives it value equality. Each
 * constructor caches a hash code built from the lower-cased instance name and the database name,
 * which is lower-cased only when the info is not case-sensitive. Both Equals overloads compare
 * only these cached hashes, so matching follows the same case rules. Deserialization hooks supply
 * the case flag and rebuild the hash for streams that lack those fields.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.SqlServer
{
   using System;
   using System.Runtime.Serialization;

   using Melretro.SQLEnterpriseJobManager.Common.Helpers;

   [Serializable]
   public sealed class SqlServerDatabaseInfo : IEquatable<SqlServerDatabaseInfo>
   {
      #region Variables, Properties, and Constructors
      /// <summary>
      /// Points at "(local)" with an empty database name.
      /// </summary>
      public static readonly SqlServerDatabaseInfo Default = new SqlServerDatabaseInfo("(local)");

      readonly string instanceName;
      readonly string databaseName;
      /// <summary>
      /// Not trusted from the stream; OnDeserializedMethod rebuilds it from the names.
      /// </summary>
      [OptionalField]
      int hashcode;
      /// <summary>
      /// Field initializers do not run during binary deserialization, so OnDeserializingMethod sets
      /// this default instead.
      /// </summary>
      [OptionalField]
      bool isCaseSensitive = true; //For Backward compatibility turning this ON

      /// <summary>
      /// Leaves the database name empty and treats names as case-sensitive.
      /// </summary>
      public SqlServerDatabaseInfo(string instanceName)
      {
         ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
         this.instanceName = instanceName;
         this.databaseName = string.Empty;
         this.isCaseSensitive = true;
         GenerateHashcode();
      }

      public SqlServerDatabaseInfo(string instanceName, string databaseName)
      {
         ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
         ArgumentHelper.AssertNotNull(databaseName, "databaseName");
         this.instanceName = instanceName;
         this.databaseName = databaseName;
         this.isCaseSensitive = true;
         GenerateHashcode();
      } 
      /// <summary>
      /// With caseSensitive false, "Sales" and "sales" on the same instance compare equal.
      /// </summary>
      public SqlServerDatabaseInfo(string instanceName, string databaseName, bool caseSensitive)
      {
         ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
         ArgumentHelper.AssertNotNull(databaseName, "databaseName");
         this.instanceName = instanceName;
         this.databaseName = databaseName;
         this.isCaseSensitive = caseSensitive; 
         GenerateHashcode();
      }

      /// <summary>
      /// Gets the server name.
      /// </summary>
      public string InstanceName
      {
         get { return instanceName; }
      }

      /// <summary>
      /// Gets the database name.
      /// </summary>
      public string DatabaseName
      {
         get { return databaseName; }
      }
      /// <summary>
      /// Gets the bool value for databaseName or InstanceName Case Sensitive
      /// </summary>
      public bool IsCaseSensitive
      {
         get { return isCaseSensitive; }
      }
      #endregion

      #region Overridden methods
      public override bool Equals(object obj)
      {
         if (!(obj is SqlServerDatabaseInfo))
         {
            return false;
         }

         // Only the cached hashes are compared, and the case flag is not itself hashed. So ("SRV",
         // "Db") equals ("srv", "Db").
         return this.hashcode.Equals(((SqlServerDatabaseInfo) obj).hashcode);
      }

      public override int GetHashCode()
      {
         return this.hashcode;
      }

      public override string ToString()
      {
         return string.Format("SqlServerDatabaseInfo [InstanceName={0}, DatabaseName={1}, CaseSensitive={2}, HashCode={3}]", this.instanceName, this.databaseName, this.isCaseSensitive, this.hashcode);
      }

      /// <summary>
      /// Streams that lack the case-sensitivity field keep it ON.
      /// </summary>
      [OnDeserializing]
      void OnDeserializingMethod(StreamingContext context)
      {
         // Runs before the stream's fields are applied, so a stream that carries the flag still
         // overrides this value.
         this.isCaseSensitive = true;
      }

      [OnDeserialized]
      void OnDeserializedMethod(StreamingContext context)
      {
         // Rebuilds the hash after the names and flag are restored, so equality works on older
         // streams too.
         GenerateHashcode();
      }
      #endregion

      #region IEquatable<SqlServerDatabaseInfo> Members

      public bool Equals(SqlServerDatabaseInfo other)
      {
         if (other == null)
         {
            return false;
         }

         return this.hashcode.Equals(other.hashcode);
      }

      #endregion
      void GenerateHashcode()
      {
         // The instance name is always lower-cased, while the database name keeps its case only
         // when isCaseSensitive is true.
         this.hashcode = ArgumentHelper.GetHashCode(this.instanceName != null ? this.instanceName.ToLower() : string.Empty, this.databaseName != null ? this.isCaseSensitive ? this.databaseName : this.databaseName.ToLower() : string.Empty);
      }
   }
}
