using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Common.Exceptions
{
    /// <summary>
    /// Exposes CoreErrorCode values as the integer ErrorCode of the base class.
    /// </summary>
    [Serializable]
    public class CoreException : ErrorCodeException
    {
        public CoreException(CoreErrorCode errorcode, string message) : base((int)errorcode, message) { }
        public CoreException(CoreErrorCode errorcode, string message, Exception innerException) : base((int)errorcode, message, innerException) { }
        protected CoreException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }


    [Serializable]
    public class PingStatusException : CoreException
    {
        /// <summary>
        /// Ping result status, kept alongside the error code.
        /// </summary>
        public IPStatus PingStatus { get; set; }

        public PingStatusException(CoreErrorCode errorcode, IPStatus status, string message) : base(errorcode, message) {
            this.PingStatus = status;
        }

        protected PingStatusException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.PingStatus = (IPStatus)info.GetInt32("PingStatus");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("PingStatus", (int)this.PingStatus);
        }
    }

    [Serializable]
    public class HostUnreachableException : PingStatusException
    {
        /// <summary>
        /// The error code is always CoreErrorCode.HostUnreachable.
        /// </summary>
        public HostUnreachableException(IPStatus status, string message) : base(CoreErrorCode.HostUnreachable, status, message)
        {
        }
        protected HostUnreachableException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class InstanceAlreadyExistsException : CoreException 
    {
        public string AddingInstance { get; set; }
        public string ExistingInstance { get; set; }

        /// <summary>
        /// The message names only the instance being added, e.g. "SRV\A already exists and could
        /// not be added"; the existing one is kept in ExistingInstance.
        /// </summary>
        public InstanceAlreadyExistsException (String instanceAdding, String existingInstance)
            : base(CoreErrorCode.InstanceAlreadyExists, String.Format("{0} already exists and could not be added", instanceAdding))
        {
            this.AddingInstance = instanceAdding;
            this.ExistingInstance = existingInstance;
        }

        protected InstanceAlreadyExistsException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.AddingInstance = info.GetString("AddingInstance");
            this.ExistingInstance = info.GetString("ExistingInstance");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("AddingInstance", this.AddingInstance);
            info.AddValue("ExistingInstance", this.ExistingInstance);
        }
    }
}
