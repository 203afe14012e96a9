/*
 * Web fault exception whose typed detail is a FailureBody, so the error handler can serialize it
 * as the JSON body and take the HTTP status from StatusCode. The constructors differ only in which
 * FailureBody fields they fill: message, details and error code.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Net;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    public class ResourceException : WebFaultException<FailureBody>
    {
        /// <summary>
        /// Passes a null detail, so the error handler falls back to its generic exception body and
        /// status.
        /// </summary>
        public ResourceException(HttpStatusCode statusCode) 
            : base (null, statusCode)
        {}

        public ResourceException(string message, HttpStatusCode statusCode)
            : base(new FailureBody(message), statusCode)
        {}

        public ResourceException(string message, string details,  HttpStatusCode statusCode)
            : base(new FailureBody(message) { Details = details}, statusCode)
        {}
        public ResourceException(string message, string details, int errorCode, HttpStatusCode statusCode)
            : base(new FailureBody(message) { Details = details, ErrorCode = errorCode }, statusCode)
        { }

        public ResourceException(FailureBody detail, HttpStatusCode statusCode)
            : base(detail, statusCode)
        {}

        /// <summary>
        /// knownTypes lets the serializer handle FailureBody subclasses passed as the detail.
        /// </summary>
        public ResourceException(FailureBody detail, HttpStatusCode statusCode, IEnumerable<Type> knownTypes)
            : base(detail, statusCode, knownTypes)
        {}

        /// <summary>
        /// Serialization constructor that rebuilds the exception from serialized data.
        /// </summary>
        protected ResourceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {}

    }
}
