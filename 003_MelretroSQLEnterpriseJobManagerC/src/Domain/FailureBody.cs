/*
 * An error payload carrying a message and a numeric application error code, serialized as
 * "Message" and "ApplicationErrorCode". Details has no DataMember and stays out of the contract.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract]
    public class FailureBody
    {
        private string message;
        
        [DataMember(Name="Message")]
        public string Message { get { return message; } set { message = value; } } 
        public string Details { get; set; }
        [DataMember(Name="ApplicationErrorCode")]
        public int ErrorCode { get; set; }

        public FailureBody(string message)
        {
            // ErrorCode stays 0 with this constructor.
            Message = message;
        }

        public FailureBody(string message, int errorCode)
        {
            Message = message;
            ErrorCode = errorCode;
        }
    }
}
