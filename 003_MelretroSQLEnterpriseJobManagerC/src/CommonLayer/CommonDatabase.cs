/*
 * Data contracts for database requests and results: CreateDatabase carries a requested name and
 * owner, and CreateDatabaseResult pairs an action string with the resulting database's id and
 * name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [DataContract]
    public class CommonDatabase
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class CreateDatabaseResult
    {
        [DataMember]
        public string Action { get; set; }
        [DataMember]
        public CommonDatabase Database { get; set; }
    }

    /// <summary>
    /// Plain list of results; with no constructors declared it has only the default one.
    /// </summary>
    [CollectionDataContract(Name = "CreateDatabases", ItemName = "CreateDatabase")]
    public class CreateDatabaseResults : List<CreateDatabaseResult>
    { }

    [CollectionDataContract(Name = "CreateDatabases", ItemName = "CreateDatabase")]
    public class CreateDatabases : List<CreateDatabase>
    {
        public CreateDatabases() : base()
        { }
        public CreateDatabases(IEnumerable<CreateDatabase> databases) : base(databases)
        { }
    }

    [DataContract]
    public class CreateDatabase
    {
        /// <summary>
        /// Required, so deserialization fails when a request has no Name, while Owner may be left
        /// out.
        /// </summary>
        [DataMember(IsRequired = true, Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public string Owner { get; set; }
    }
}
