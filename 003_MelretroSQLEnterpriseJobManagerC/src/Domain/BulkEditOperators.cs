/*
 * Describes an operator for bulk editing: id, name, contact addresses and an instance count. The
 * only constructor sets the id, count and name, leaving Email, Pager and Net null.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class BulkEditOperators
    {
        [DataMember(Name = "operatorId")]
        public int OperatorId { get; set; }

        [DataMember(Name = "operatorName")]
        public string OperatorName { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "pager")]
        public string Pager { get; set; }

        [DataMember(Name = "net")]
        public string Net { get; set; }

        /// <summary>
        /// InstanceCount has no DataMember, so it is never written out and a deserialized object
        /// keeps 0.
        /// </summary>
        public int InstanceCount { get; set; }

        public BulkEditOperators(int id, int instcount, string operatorname)
        {
            OperatorId = id;
            InstanceCount = instcount;
            OperatorName = operatorname;
        }
    }
}
