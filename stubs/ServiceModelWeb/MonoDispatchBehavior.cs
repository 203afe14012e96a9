// Stand-in for steps of WCF's dispatcher (.NET Framework System.ServiceModel) that Mono's
// System.ServiceModel (Mono 6.8) leaves out for a webHttp endpoint. Add it to the endpoint last,
// under Mono only. What it does, as WCF does it:
// 1. An exception raised before the operation runs (a message inspector, reading the query or the
//    JSON body) reaches the channel dispatcher's error handlers, and the operation does not run.
//    Mono answers such an exception with an empty 200 OK; it hands only an exception that the
//    operation invoker throws as TargetInvocationException to the error handlers. So the first
//    such exception is kept in the request's properties and thrown again from the invoker.
// 2. A request whose HTTP method the selected operation does not declare is answered
//    405 Method Not Allowed, and one whose URL no operation matches 404 Not Found, both with an
//    empty body; Mono runs the operation whatever the method.
// Further steps (e.g. authorization) go into DispatchStepsInvoker.RunDispatchSteps.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Stubs.ServiceModelWeb
{
    /// <summary>
    /// Endpoint behaviour that adds to Mono's dispatcher the WCF steps it lacks (see the top of
    /// this file).
    /// </summary>
    public class MonoDispatchBehavior : IEndpointBehavior
    {
        private const string KeptErrorProperty = "Stubs.ServiceModelWeb.KeptError";

        public void Validate(ServiceEndpoint endpoint) { }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            DispatchRuntime runtime = endpointDispatcher.DispatchRuntime;

            List<IDispatchMessageInspector> inspectors = runtime.MessageInspectors.ToList();
            runtime.MessageInspectors.Clear();
            foreach (IDispatchMessageInspector inspector in inspectors)
                runtime.MessageInspectors.Add(new KeepingInspector(inspector));

            foreach (DispatchOperation operation in runtime.Operations)
            {
                operation.Formatter = new KeepingFormatter(operation.Formatter);
                operation.Invoker = new DispatchStepsInvoker(operation.Invoker, HttpMethodOf(endpoint.Contract.Operations.Find(operation.Name)));
            }

            // Mono selects this operation for a URL that no operation matches.
            runtime.UnhandledDispatchOperation.Invoker = new DispatchStepsInvoker(runtime.UnhandledDispatchOperation.Invoker, null);
        }

        /// <summary>The HTTP method the operation declares (WebGet: GET; WebInvoke: its Method, by default POST).</summary>
        private static string HttpMethodOf(OperationDescription operation)
        {
            if (operation.Behaviors.Find<WebGetAttribute>() != null)
                return "GET";
            WebInvokeAttribute invoke = operation.Behaviors.Find<WebInvokeAttribute>();
            return invoke == null || invoke.Method == null ? "POST" : invoke.Method;
        }

        /// <summary>Keeps the first exception raised for the current request.</summary>
        private static void Keep(Exception error)
        {
            MessageProperties properties = OperationContext.Current.IncomingMessageProperties;
            if (!properties.ContainsKey(KeptErrorProperty))
                properties[KeptErrorProperty] = error;
        }

        private static Exception KeptError()
        {
            object error;
            OperationContext.Current.IncomingMessageProperties.TryGetValue(KeptErrorProperty, out error);
            return error as Exception;
        }

        /// <summary>
        /// Runs a message inspector, keeping its exception; after an exception the later inspectors
        /// do not run.
        /// </summary>
        private class KeepingInspector : IDispatchMessageInspector
        {
            private readonly IDispatchMessageInspector inner;

            public KeepingInspector(IDispatchMessageInspector inner) { this.inner = inner; }

            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                if (KeptError() != null)
                    return null;
                try
                {
                    return inner.AfterReceiveRequest(ref request, channel, instanceContext);
                }
                catch (Exception ex)
                {
                    Keep(ex);
                    return null;
                }
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                inner.BeforeSendReply(ref reply, correlationState);
            }
        }

        /// <summary>
        /// Reads the request's parameters, keeping the exception of a bad query value or body; a
        /// reply the invoker built itself is sent as it is.
        /// </summary>
        private class KeepingFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter inner;

            public KeepingFormatter(IDispatchMessageFormatter inner) { this.inner = inner; }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                try
                {
                    inner.DeserializeRequest(message, parameters);
                }
                catch (Exception ex)
                {
                    Keep(ex);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return result as Message ?? inner.SerializeReply(messageVersion, parameters, result);
            }
        }

        /// <summary>
        /// Runs the dispatcher's steps, then the operation. Exceptions leave as
        /// TargetInvocationException, which Mono hands to the error handlers.
        /// </summary>
        private class DispatchStepsInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;
            private readonly string method;

            /// <param name="method">The operation's HTTP method; null for the operation of an unknown URL.</param>
            public DispatchStepsInvoker(IOperationInvoker inner, string method)
            {
                this.inner = inner;
                this.method = method;
            }

            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs() { return inner.AllocateInputs(); }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                outputs = new object[0];
                try
                {
                    Message reply = RunDispatchSteps();
                    if (reply != null)
                        return reply;
                    return inner.Invoke(instance, inputs, out outputs);
                }
                catch (TargetInvocationException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new TargetInvocationException(ex);
                }
            }

            /// <summary>
            /// The steps before the operation, in WCF's order: throws the kept exception, or
            /// returns the reply that answers the request instead of the operation, or null.
            /// </summary>
            private Message RunDispatchSteps()
            {
                Exception error = KeptError();
                if (error != null)
                    throw new TargetInvocationException(error);

                if (method == null)
                    return EmptyReply(HttpStatusCode.NotFound);

                string requestMethod = WebOperationContext.Current.IncomingRequest.Method;
                if (method != "*" && !string.Equals(method, requestMethod, StringComparison.Ordinal))
                    return EmptyReply(HttpStatusCode.MethodNotAllowed);

                return null;
            }

            private static Message EmptyReply(HttpStatusCode statusCode)
            {
                Message reply = Message.CreateMessage(OperationContext.Current.IncomingMessageVersion, (string)null);
                reply.Properties[HttpResponseMessageProperty.Name] = new HttpResponseMessageProperty { StatusCode = statusCode, SuppressEntityBody = true };
                return reply;
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }
        }
    }
}
