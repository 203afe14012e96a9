/*
 * Turns exceptions thrown by WCF web operations into JSON fault responses with matching HTTP
 * status codes, and offers two ways to install that handler. ProvideFault sends a FaultException's
 * Detail object as the body when it can, with the status taken from ResourceException or set to
 * 400. Anything else becomes a JsonExceptionWrapper with status 500, or 404 for a set of not-found
 * error codes. HandleError logs every exception. WebHttpBehaviorEx replaces the web behavior's
 * error handlers, while ErrorHandlerBehavior adds the handler as an endpoint behavior, a service
 * behavior or a class attribute.
 */
using System;
using System.Net;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Melretro.SQLEnterpriseJobManager.Common.Exceptions;
using TracerX;


namespace Melretro.SQLEnterpriseJobManager.Service.Web.Errors
{
    /// <summary>
    /// Error handler for webservice
    /// </summary>
    internal class ErrorHandler : IErrorHandler
    {
        private static Logger _logX = Logger.GetLogger("ErrorHandler");

        /// <summary>
        /// Returning true tells WCF the error is handled, so it does not abort the session or
        /// instance context.
        /// </summary>
        public bool HandleError(Exception x)
        {
            using (_logX.ErrorCall($"HandleError({(x == null ? "null exception!" : x.Message)})"))
            {
                Common.ExceptionLogger.Log(_logX, "Exception:", x);
                return true;
            }
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            HttpResponseMessageProperty respProp = new HttpResponseMessageProperty();

            // The detail is read by reflection because the generic detail type is not known here.
            if (error is FaultException)
            {
                object details;
                try
                {
                    // A non-generic FaultException has no Detail property, and a null detail, as
                    // from ResourceException(HttpStatusCode), fails at GetType. Both cases throw
                    // into the catch below and take the wrapper path instead.
                    details = error.GetType().GetProperty("Detail").GetGetMethod().Invoke(error, null);
                    fault = Message.CreateMessage(version, String.Empty, details,
                        new DataContractJsonSerializer(details.GetType()));
                    fault.Properties.Add("WebBodyFormatMessageProperty",
                        new WebBodyFormatMessageProperty(WebContentFormat.Json));
                    
                    // ResourceException carries its own status; every other typed fault gets 400.
                    if (error is ResourceException)
                        respProp.StatusCode = (error as ResourceException).StatusCode;
                    else
                        respProp.StatusCode = HttpStatusCode.BadRequest;

                    respProp.StatusDescription = $"{error.Message}  See fault object for more information.";
                    fault.Properties.Add(HttpResponseMessageProperty.Name, respProp);

                    return;
                }
                catch
                {
                    // Fall back to wrapping the exception below.
                }
            }

            // Fallback body: the exception wrapped for JSON serialization, used both for non-fault
            // exceptions and for faults whose detail could not be sent.
            fault = Message.CreateMessage(
             version,
             string.Empty,
             new JsonExceptionWrapper(error),
             new DataContractJsonSerializer(typeof(JsonExceptionWrapper)));

            fault.Properties.Add("WebBodyFormatMessageProperty",
                new WebBodyFormatMessageProperty(WebContentFormat.Json));

            respProp = new HttpResponseMessageProperty();
            // Start out assuming 500 INTERNAL SERVER ERROR
            respProp.StatusCode = HttpStatusCode.InternalServerError;
            // Only ErrorCodeException codes are mapped. For example,
            // SVC_GLOBAL_OBJECT_DOESNT_EXISTS becomes 404, while every other code and every other
            // exception type stays at 500.
            if (error is ErrorCodeException ece)
            {
                switch (ece.ErrorCode)
                {
                    case (int)SQLEJMErrors.SVC_GLOBAL_OBJECT_DOESNT_EXISTS:
                    case (int)SQLEJMErrors.SVC_GLOBAL_SQLONLINE_OBJECT_DOESNT_EXISTS:
                    case (int)SQLEJMErrors.SVC_GLOBAL_SQLONLINE_JOB_DOESNT_EXISTS:
                    case (int)SQLEJMErrors.SVC_GLOBAL_OBJECT_WITH_FILTERS_DOESNT_EXISTS:
                        // 404 NOT FOUND
                        respProp.StatusCode = HttpStatusCode.NotFound;
                        break;
                    default:
                        // Leave it as 500 INTERNAL SERVER ERROR for now.
                        break;
                }
            }

            // CR and LF cannot appear in an HTTP status line, so they are replaced with character
            // references. For example, a two-line message is sent as "first&#10;second".
            respProp.StatusDescription = error.Message.Replace("\n", "&#10;").Replace("\r", "&#13;");
            fault.Properties.Add(HttpResponseMessageProperty.Name, respProp);
        }
    }

    /// <summary>
    /// Class to implement IErrorHandler interface to catch exceptions on service behavior level and convert these
    /// exceptions to HTTP status codes
    /// </summary>
    public class WebHttpBehaviorEx : WebHttpBehavior
    {
        /// <summary>
        /// Overrides rather than extends the base method: clearing first drops any handlers already
        /// added, leaving ErrorHandler as the only one on this channel dispatcher.
        /// </summary>
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Clear();
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new ErrorHandler());
        }
    }

    /// <summary>
    /// Usable as an attribute on a service class or as an endpoint behavior; only the two
    /// ApplyDispatchBehavior methods do anything.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ErrorHandlerBehavior : Attribute, IEndpointBehavior, IServiceBehavior
    {
        #region IEndpointBehavior Members
        public void Validate(ServiceEndpoint endpoint) { }
        public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new ErrorHandler());
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime) { }
        #endregion


        #region IServiceBehavior Members
        public void Validate(System.ServiceModel.Description.ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
        public void AddBindingParameters(System.ServiceModel.Description.ServiceDescription serviceDescription, ServiceHostBase serviceHostBase,
            System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        { }

        public void ApplyDispatchBehavior(System.ServiceModel.Description.ServiceDescription serviceDescription,
            ServiceHostBase serviceHostBase)
        {
            // Adds a handler to every channel dispatcher of the host, alongside any handlers
            // already there.
            foreach (ChannelDispatcher cDispatcher in serviceHostBase.ChannelDispatchers)
            {
                cDispatcher.ErrorHandlers.Add(new ErrorHandler());
            }
        }
        #endregion
    }
}
