// Stand-in for steps of WCF's dispatcher (.NET Framework System.ServiceModel) that Mono's
// System.ServiceModel (Mono 6.8) leaves out for a webHttp endpoint. Add it to the endpoint last,
// under Mono only. What it does, as WCF does it:
// 1. An exception raised before the operation runs (a message inspector, reading the query or the
//    JSON body) reaches the channel dispatcher's error handlers, and the operation does not run.
//    Mono answers such an exception with an empty 200 OK; it hands only an exception that the
//    operation invoker throws as TargetInvocationException to the error handlers. So the first
//    such exception is kept in the request's properties and thrown again from the invoker.
// 2. The operation for a request is chosen as WCF's UriTemplateTable does: among the operations
//    whose template matches the URL, one of the request's HTTP method, and among those the most
//    specific template (at the first path segment where they differ a literal beats a compound
//    "a{b}", which beats a variable; then fewer variables). Mono takes the first declared
//    operation whose template matches, whatever its method. One difference: WCF refuses at open
//    two templates of one method that differ in their query only; here the first declared wins.
//    A request whose HTTP method no matching operation declares is answered 405 Method Not
//    Allowed, and one whose URL no operation matches 404 Not Found, both with an empty body;
//    Mono runs the operation it selected whatever the method.
// 3. Authorization, first of these steps (WCF runs it before the message inspectors): the host's
//    ServiceAuthorizationManager.CheckAccess (false: "Access is denied." fault), then, with
//    PrincipalPermissionMode.Custom, the external authorization policies are evaluated into an
//    AuthorizationContext whose "Principal" is the thread's principal while the operation runs.
//    An exception of a policy is the request's error. Mono calls neither. One difference: WCF
//    throws InvalidOperationException when the context names no principal; here the thread's
//    principal is then left as it is (CustomAuthorizationPolicy names none for a request that
//    needs no authentication).
// 4. A fault gets the status code and description set on the outgoing response
//    (WebOperationContext.Current.OutgoingResponse) before the exception, as WCF merges the
//    outgoing message properties into every reply; Mono applies them to a result only.
// 5. A request's Via is the URL it was sent to (the message inspectors read it); Mono gives the
//    endpoint's base address instead.
// 6. A request with no body (no content type, or an empty body) reaches the dispatcher as a
//    message with no body, as a GET does: the binding's message encoder is wrapped. Mono's
//    channel reads the body of every request but a GET with the encoder, which throws for a
//    missing content type or an empty body on a thread of its own, ending the process.
// Further steps go into DispatchStepsInvoker.RunDispatchSteps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.IdentityModel.Policy;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Threading;

namespace Stubs.ServiceModelWeb
{
    /// <summary>
    /// Endpoint behaviour that adds to Mono's dispatcher the WCF steps it lacks (see the top of
    /// this file).
    /// </summary>
    public class MonoDispatchBehavior : IEndpointBehavior
    {
        private const string KeptErrorProperty = "Stubs.ServiceModelWeb.KeptError";

        public void Validate(ServiceEndpoint endpoint)
        {
            // Mono validates the endpoints before it builds their listeners from the binding.
            CustomBinding binding = new CustomBinding(endpoint.Binding);
            MessageEncodingBindingElement encoding = binding.Elements.Find<MessageEncodingBindingElement>();
            binding.Elements[binding.Elements.IndexOf(encoding)] = new EmptyBodyEncodingElement(encoding);
            endpoint.Binding = binding;
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            DispatchRuntime runtime = endpointDispatcher.DispatchRuntime;
            ServiceAuthorizationBehavior authorization = endpointDispatcher.ChannelDispatcher.Host.Description.Behaviors.Find<ServiceAuthorizationBehavior>();

            List<IDispatchMessageInspector> inspectors = runtime.MessageInspectors.ToList();
            runtime.MessageInspectors.Clear();
            foreach (IDispatchMessageInspector inspector in inspectors)
                runtime.MessageInspectors.Add(new KeepingInspector(inspector));

            foreach (DispatchOperation operation in runtime.Operations)
            {
                operation.Formatter = new KeepingFormatter(operation.Formatter);
                operation.Invoker = new DispatchStepsInvoker(operation.Invoker, HttpMethodOf(endpoint.Contract.Operations.Find(operation.Name)), authorization);
            }

            runtime.OperationSelector = new SpecificOperationSelector(endpoint);

            // Mono selects this operation for a URL that no operation matches.
            runtime.UnhandledDispatchOperation.Invoker = new DispatchStepsInvoker(runtime.UnhandledDispatchOperation.Invoker, null, authorization);

            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new OutgoingResponseMerger());
        }

        /// <summary>The HTTP method the operation declares (WebGet: GET; WebInvoke: its Method, by default POST).</summary>
        private static string HttpMethodOf(OperationDescription operation)
        {
            if (operation.Behaviors.Find<WebGetAttribute>() != null)
                return "GET";
            WebInvokeAttribute invoke = operation.Behaviors.Find<WebInvokeAttribute>();
            return invoke == null || invoke.Method == null ? "POST" : invoke.Method;
        }

        /// <summary>
        /// Selects the operation for a request as WCF does (step 2 at the top of this file); the
        /// operation of another method is selected when only such one matches the URL, and
        /// answers 405.
        /// </summary>
        private class SpecificOperationSelector : IDispatchOperationSelector
        {
            private readonly UriTemplateTable table;

            public SpecificOperationSelector(ServiceEndpoint endpoint)
            {
                table = new UriTemplateTable(endpoint.Address.Uri);
                foreach (OperationDescription operation in endpoint.Contract.Operations)
                {
                    WebGetAttribute get = operation.Behaviors.Find<WebGetAttribute>();
                    WebInvokeAttribute invoke = operation.Behaviors.Find<WebInvokeAttribute>();
                    string template = get != null ? get.UriTemplate : invoke != null ? invoke.UriTemplate : null;
                    if (template != null)
                        table.KeyValuePairs.Add(new KeyValuePair<UriTemplate, object>(new UriTemplate(template), operation));
                }
            }

            public string SelectOperation(ref Message message)
            {
                if (message.Headers.To == null || table.KeyValuePairs.Count == 0)
                    return string.Empty;
                object value;
                message.Properties.TryGetValue(HttpRequestMessageProperty.Name, out value);
                string requestMethod = value is HttpRequestMessageProperty ? ((HttpRequestMessageProperty)value).Method : null;

                // Sorting is stable: of equal candidates the first declared is kept.
                KeyValuePair<UriTemplate, object> selected = table.Match(message.Headers.To)
                    .Select(match => table.KeyValuePairs.First(pair => pair.Key == match.Template))
                    .OrderBy(pair => HttpMethodOf((OperationDescription)pair.Value) == requestMethod ? 0 : HttpMethodOf((OperationDescription)pair.Value) == "*" ? 1 : 2)
                    .ThenByDescending(pair => Specificity(pair.Key), StringComparer.Ordinal)
                    .ThenBy(pair => pair.Key.PathSegmentVariableNames.Count + pair.Key.QueryValueVariableNames.Count)
                    .FirstOrDefault();
                return selected.Value == null ? string.Empty : ((OperationDescription)selected.Value).Name;
            }

            /// <summary>
            /// One digit a path segment of the template, from the left: 3 literal, 2 compound,
            /// 1 variable, 0 wildcard; the greater text is the more specific template.
            /// </summary>
            private static string Specificity(UriTemplate template)
            {
                return new string(template.ToString().Split('?')[0].Trim('/').Split('/')
                    .Select(s => s.StartsWith("*") || s.StartsWith("{*") ? '0' : !s.Contains("{") ? '3' : s.StartsWith("{") && s.EndsWith("}") ? '1' : '2')
                    .ToArray());
            }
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
                    request.Properties.Via = request.Headers.To;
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
            private readonly ServiceAuthorizationBehavior authorization;

            /// <param name="method">The operation's HTTP method; null for the operation of an unknown URL.</param>
            /// <param name="authorization">The host's authorization settings, or null.</param>
            public DispatchStepsInvoker(IOperationInvoker inner, string method, ServiceAuthorizationBehavior authorization)
            {
                this.inner = inner;
                this.method = method;
                this.authorization = authorization;
            }

            public bool IsSynchronous { get { return true; } }

            public object[] AllocateInputs() { return inner.AllocateInputs(); }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                outputs = new object[0];
                IPrincipal originalPrincipal = Thread.CurrentPrincipal;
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
                finally
                {
                    Thread.CurrentPrincipal = originalPrincipal;
                }
            }

            /// <summary>
            /// The steps before the operation, in WCF's order: throws the kept exception, or
            /// returns the reply that answers the request instead of the operation, or null.
            /// </summary>
            private Message RunDispatchSteps()
            {
                Authorize();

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

            /// <summary>
            /// WCF's authorization step (AuthorizationBehavior), and the custom principal put on
            /// the thread; WCF has no such step when the host names neither a manager nor policies.
            /// </summary>
            private void Authorize()
            {
                if (authorization == null || (authorization.ServiceAuthorizationManager == null && authorization.ExternalAuthorizationPolicies == null))
                    return;

                OperationContext context = OperationContext.Current;
                Message request = context.RequestContext.RequestMessage;
                if (authorization.ServiceAuthorizationManager != null && !authorization.ServiceAuthorizationManager.CheckAccess(context, ref request))
                    throw new FaultException(new FaultReason("Access is denied."), FaultCode.CreateSenderFaultCode("FailedAuthentication", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"));

                if (authorization.PrincipalPermissionMode != PrincipalPermissionMode.Custom)
                    return;

                AuthorizationContext authorizationContext = AuthorizationContext.CreateDefaultAuthorizationContext(
                    authorization.ExternalAuthorizationPolicies ?? new List<IAuthorizationPolicy>().AsReadOnly());
                object principal;
                if (authorizationContext.Properties.TryGetValue("Principal", out principal) && principal is IPrincipal)
                    Thread.CurrentPrincipal = (IPrincipal)principal;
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

        /// <summary>
        /// Gives a fault the status code and description set on the outgoing response of the
        /// operation context (step 4 at the top of this file). Added after the other error handlers.
        /// </summary>
        private class OutgoingResponseMerger : IErrorHandler
        {
            public bool HandleError(Exception error) { return false; }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                if (fault == null || OperationContext.Current == null)
                    return;
                // Mono's OutgoingWebResponseContext keeps what was set; a status never set is 0.
                OutgoingWebResponseContext set = WebOperationContext.Current.OutgoingResponse;
                if (set.StatusCode == default(HttpStatusCode) && set.StatusDescription == null)
                    return;

                object value;
                HttpResponseMessageProperty reply = fault.Properties.TryGetValue(HttpResponseMessageProperty.Name, out value)
                    ? (HttpResponseMessageProperty)value
                    : new HttpResponseMessageProperty();
                if (set.StatusCode != default(HttpStatusCode))
                    reply.StatusCode = set.StatusCode;
                if (set.StatusDescription != null)
                    reply.StatusDescription = set.StatusDescription;
                fault.Properties[HttpResponseMessageProperty.Name] = reply;
            }
        }

        /// <summary>The endpoint's message encoding, whose encoder reads a request with no body as an empty message (step 6).</summary>
        private class EmptyBodyEncodingElement : MessageEncodingBindingElement
        {
            private readonly MessageEncodingBindingElement _inner;

            public EmptyBodyEncodingElement(MessageEncodingBindingElement inner) { _inner = inner; }

            public override MessageVersion MessageVersion { get { return _inner.MessageVersion; } set { _inner.MessageVersion = value; } }

            public override BindingElement Clone() { return new EmptyBodyEncodingElement((MessageEncodingBindingElement)_inner.Clone()); }

            public override T GetProperty<T>(BindingContext context) { return _inner.GetProperty<T>(context); }

            public override MessageEncoderFactory CreateMessageEncoderFactory() { return new EmptyBodyEncoderFactory(_inner.CreateMessageEncoderFactory()); }
        }

        private class EmptyBodyEncoderFactory : MessageEncoderFactory
        {
            private readonly MessageEncoderFactory _inner;
            private readonly MessageEncoder _encoder;

            public EmptyBodyEncoderFactory(MessageEncoderFactory inner)
            {
                _inner = inner;
                _encoder = new EmptyBodyEncoder(inner.Encoder);
            }

            public override MessageEncoder Encoder { get { return _encoder; } }

            public override MessageVersion MessageVersion { get { return _inner.MessageVersion; } }
        }

        /// <summary>The web encoder, but a request with no content type or an empty body is read as a message with no body.</summary>
        private class EmptyBodyEncoder : MessageEncoder
        {
            private readonly MessageEncoder _inner;

            public EmptyBodyEncoder(MessageEncoder inner) { _inner = inner; }

            public override string ContentType { get { return _inner.ContentType; } }

            public override string MediaType { get { return _inner.MediaType; } }

            public override MessageVersion MessageVersion { get { return _inner.MessageVersion; } }

            public override bool IsContentTypeSupported(string contentType)
            {
                return contentType == null || _inner.IsContentTypeSupported(contentType);
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                return contentType == null || buffer.Count == 0 ? Message.CreateMessage(MessageVersion, null) : _inner.ReadMessage(buffer, bufferManager, contentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                MemoryStream body = new MemoryStream();
                if (contentType != null)
                    stream.CopyTo(body);
                body.Position = 0;
                return body.Length == 0 ? Message.CreateMessage(MessageVersion, null) : _inner.ReadMessage(body, maxSizeOfHeaders, contentType);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                return _inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }

            public override void WriteMessage(Message message, Stream stream) { _inner.WriteMessage(message, stream); }
        }
    }
}
