using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;

namespace Melretro.SQLEnterpriseJobManager.Service.Web.Errors
{
    /// <summary>
    /// Special exception to serve as the JSON response to any ResourceException.
    /// </summary>
    [DataContract]
    public class DefaultFaultException
    {
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Resolution { get; set; }
    }
    /// <summary>
    /// Wrapper for Exceptions so they can be serialized for the client.
    /// </summary> 
    [DataContract]
    public class JsonExceptionWrapper
    {
        public JsonExceptionWrapper(Exception ex)
        {
            ApplicationID = 3;
            
            if (ex == null)
                return;

            Message = ex.Message;
            Source = ex.Source;
            StackTrace = ex.StackTrace;

            // If this isn't one of our exceptions, map it to a known SJM exception code.
            if (ex is ErrorCodeException)
                ApplicationErrorCode = (ex as ErrorCodeException).ErrorCode;
            else
                ApplicationErrorCode = (int)SQLEJMErrors.SVC_GENERIC_INSTANCE_ERROR;

            if (ex is ExternalException) // Store the system error, where available, in the Extended property.
                ExtendedErrorCode = (ex as ExternalException).ErrorCode;

            // If Sql Error then pass extended SQL error number
            if (ex is SqlException) // Store the SQL error, where available, in the Extended property.
                ExtendedErrorNumber = (ex as SqlException).Number;

            if (ex.InnerException != null)
                InnerException = new JsonExceptionWrapper(ex.InnerException); // Wrap inner exceptions.
        }

        [DataMember(Order = 1)]
        public int ApplicationID { get; set; }
        [DataMember(Order = 2)]
        public int ApplicationErrorCode { get; set; }
        [DataMember(Order = 3)]
        public int ExtendedErrorCode { get; set; }
        [DataMember(Order = 4)]
        public int ExtendedErrorNumber { get; set; }

        [DataMember(Order = 5)]
        public string Message { get; set; }
        [DataMember(Order = 6)]
        public string Source { get; set; }
        [DataMember(Order = 7)]
        public string StackTrace { get; set; }

        [DataMember(Order = 8)]
        public JsonExceptionWrapper InnerException { get; set; }
    }
}
