/*
 * Base exception that pairs a message with an integer ErrorCode. The code is written to and read
 * back from the serialization data, so it survives binary serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Common.Exceptions
{
    [Serializable]
    public class ErrorCodeException : ApplicationException
    {
        public int ErrorCode { get; private set; }

        /// <summary>
        /// This overload passes no message, so the base class default message applies.
        /// </summary>
        public ErrorCodeException(int errorcode)
        {
            this.ErrorCode = errorcode;
        }

        public ErrorCodeException(int errorcode, string message)
            : base(message)
        {
            this.ErrorCode = errorcode;
        }

        public ErrorCodeException(int errorcode, string message, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorCode = errorcode;
        }

        /// <summary>
        /// Reads the "ErrorCode" entry written by GetObjectData. The two key strings must stay
        /// identical, or GetInt32 throws during deserialization.
        /// </summary>
        protected ErrorCodeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            this.ErrorCode = info.GetInt32("ErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base exception data is stored first, then the code is added under its own key.
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", this.ErrorCode);
        }
    }
}
