/*
 * Reports per SQL instance the result of a connection attempt as an error code, a message and a
 * wrapped exception. The collection type lets a batch of these be serialized as one list. Order
 * fixes the element sequence as name, code, message, error.
 */
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class SQLInstanceConnectionStatus
    {
        public SQLInstanceConnectionStatus()
        {
        }

        [DataMember(Order = 1, Name= "instanceName")]
        public string InstanceName { get; set; }

        [DataMember(Order =2, Name= "errorCode")]
        public int ErrorCode { get; set; }

        [DataMember(Order = 3, Name= "errorMsg")]
        public string ErrorMsg { get; set; }

        [DataMember(Order = 4, Name= "error")]
        public JsonExceptionWrapper Error { get; set; }
    }

    /// <summary>
    /// Batch operation for instances connection status
    /// </summary>
    [CollectionDataContract]
    public class SQLInstanceConnectionStatusCollection : List<SQLInstanceConnectionStatus>
    {
        /// <summary>
        /// Only the parameterless base constructor is exposed, so items are added after creation.
        /// </summary>
        public SQLInstanceConnectionStatusCollection() : base() { }
    }
}
