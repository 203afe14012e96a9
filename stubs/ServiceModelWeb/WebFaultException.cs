// Stand-in for System.ServiceModel.Web.WebFaultException and WebFaultException<T> of .NET's
// System.ServiceModel.Web, which Mono's System.ServiceModel.Web lacks (a method naming them can't be
// JIT-compiled there). Compiled into the assembly that uses them, they take the place of the
// framework types (warning CS0436). Only the members this program calls: the fault carries the HTTP
// status code that the reply is to have.
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;

namespace System.ServiceModel.Web
{
    /// <summary>A fault without a detail object, answered with the given HTTP status code.</summary>
    [Serializable]
    public class WebFaultException : FaultException
    {
        public WebFaultException(HttpStatusCode statusCode)
            : base(new FaultReason(statusCode.ToString()))
        {
            StatusCode = statusCode;
        }

        protected WebFaultException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            StatusCode = (HttpStatusCode)info.GetInt32("statusCode");
        }

        /// <summary>The HTTP status code of the reply.</summary>
        public HttpStatusCode StatusCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("statusCode", (int)StatusCode);
        }
    }

    /// <summary>A fault whose detail object is the reply body, answered with the given HTTP status code.</summary>
    [Serializable]
    public class WebFaultException<T> : FaultException<T>
    {
        public WebFaultException(T detail, HttpStatusCode statusCode)
            : this(detail, statusCode, null)
        {
        }

        public WebFaultException(T detail, HttpStatusCode statusCode, IEnumerable<Type> knownTypes)
            : base(detail, new FaultReason(statusCode.ToString()))
        {
            // knownTypes are not kept: the error handler picks the serializer for the detail.
            StatusCode = statusCode;
        }

        protected WebFaultException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            StatusCode = (HttpStatusCode)info.GetInt32("statusCode");
        }

        /// <summary>The HTTP status code of the reply.</summary>
        public HttpStatusCode StatusCode { get; private set; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("statusCode", (int)StatusCode);
        }
    }
}
