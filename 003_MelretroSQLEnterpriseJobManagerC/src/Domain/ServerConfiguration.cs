/*
 * Names a server with its database and database user. All three values are serialized, and
 * SpArguments maps them to the @server, @database_name and @database_user_name parameters as
 * nVarChar.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class ServerConfiguration
    {
        [DataMember(Name = "name")]
        [SpArguments(Name = "@server", Type = ArgumentType.nVarChar)]
        public string Name { get; set; }
        
        [SpArguments(Name = "@database_name", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "dataBaseName")]
        public string DataBaseName { get; set; }

        [SpArguments(Name = "@database_user_name", Type = ArgumentType.nVarChar)]
        [DataMember(Name = "dataBaseUser")]
        public string DataBaseUser { get; set; }
    }

}
