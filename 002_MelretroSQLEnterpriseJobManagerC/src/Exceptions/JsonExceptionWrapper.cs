using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;


namespace Melretro.SQLEnterpriseJobManager.Common.Exceptions
{
    /// <summary>
    /// The DataMember orders fix the member order in the serialized form sent to service clients.
    /// </summary>
    [DataContract]
    public class JsonExceptionWrapper
    {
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

        public JsonExceptionWrapper(Exception ex)
        {
            // Set before the null check, so a null exception still yields a wrapper with
            // ApplicationID 3 and all other members at their defaults.
            ApplicationID = 3;
            if (ex == null) { return; }

            // Source and StackTrace stay null: the wrapper is sent to service clients, and the
            // server's stack trace and assembly names are for its log (ExceptionLogger) only.
            Message = ex.Message;

            if (ex is ErrorCodeException)
            {
                ApplicationErrorCode = ((ErrorCodeException)ex).ErrorCode;
            }
            else
            {
                // Exceptions that are not ErrorCodeException get 10001.
                ApplicationErrorCode = (int)SQLEJMErrors.SVC_GENERIC_INSTANCE_ERROR;
            }

            // SqlException derives from ExternalException through DbException, so it fills both
            // ExtendedErrorCode and ExtendedErrorNumber.
            if (ex is ExternalException)
            {
                ExtendedErrorCode = ((ExternalException)ex).ErrorCode;
            }

            if (ex is SqlException)
            {
                ExtendedErrorNumber = ((SqlException)ex).Number;
            }

            // Recurses once per nesting level, so the wrapper chain is as deep as the inner
            // exception chain.
            if (ex.InnerException != null)
            {
                InnerException = new JsonExceptionWrapper(ex.InnerException);
            }
        }
    }
}
