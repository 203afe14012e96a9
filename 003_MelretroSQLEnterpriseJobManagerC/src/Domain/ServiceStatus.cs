/*
 * Reports service health. ServiceStatus stores a ServiceState as its numeric code with its
 * description text, plus an optional wrapped exception. ServiceStatusWrapper bundles a list of
 * these with a version and an overall can-run flag.
 */
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class ServiceStatus
    {
        [DataMember]
        public int State { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string Url { get; set; }
        [DataMember]
        public JsonExceptionWrapper Error { get; set; }

        public ServiceStatus(ServiceState state)
        {
            // State and Message are set from the same enum value, so at construction they always
            // describe one state.
            State = (int)state;
            Message = state.GetDescription();
        }

        /// <summary>
        /// Chains to the state constructor first, so State and Message are already set before the
        /// exception is wrapped.
        /// </summary>
        public ServiceStatus(ServiceState state, Exception ex):this(state)
        {
            Error = new JsonExceptionWrapper(ex);
        }

        public ServiceStatus()
        {
        }
    }

    /// <summary>
    /// Wrapper for Service status updates.
    /// Towards the entire service.
    /// </summary>
    [DataContract]
    public class ServiceStatusWrapper
    {

        [DataMember]
        public bool? CanRun { get; set;}
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public List<ServiceStatus> ServiceStatuses { get; set; }

        public ServiceStatusWrapper()
        { }
    }
}
