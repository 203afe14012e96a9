/*
 * One server entry with its edit status. The copy constructor copies both fields, and the single
 * server string is serialized under the plural name "servers".
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class ServerTarget
    {
        [DataMember(Name = "servers")]
        public string Server { get; set; }

        [DataMember(Name = "status")]
        public EditStatus status { get; set; }

        public ServerTarget() { }
        public ServerTarget(ServerTarget servertarget)
        {
            Server = servertarget.Server;
            status = servertarget.status;
        }

    }
}
