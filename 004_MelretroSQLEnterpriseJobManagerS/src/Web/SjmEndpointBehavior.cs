using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Melretro.SQLEnterpriseJobManager.Common.Extensions;

namespace Melretro.SQLEnterpriseJobManager.Service.Web {
    /// <summary>
    /// This class provides functionality for SQLEJM custom endpoint behavior
    /// </summary>
    public class SjmEndpointBehavior : IEndpointBehavior {
        /// <summary>
        /// Method appended to the validate is not needed
        /// </summary>
        public void Validate( ServiceEndpoint endpoint ) { }

        /// <summary>
        /// Method appended to the extend binding parameters is not needed
        /// </summary>
        public void AddBindingParameters( ServiceEndpoint endpoint, BindingParameterCollection bindingParameters ) { }

        /// <summary>
        /// Method applies dispatch behavior to the message inspector
        /// </summary>
        public void ApplyDispatchBehavior( ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher ) {
            // Every request reaching this endpoint passes through ProcessMessage before dispatch.
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(
                new Common.WCF.IncomingMessageLogger(ProcessMessage)
            );
        }
        
        /// <summary>
        /// Method applies client behavior is not needed
        /// </summary>
        public void ApplyClientBehavior( ServiceEndpoint endpoint, ClientRuntime clientRuntime ) { }

        /// <summary>
        /// This method denies the incoming message when the license has expired,
        /// except for read-only requests to the allowed resources
        /// </summary>
        private void ProcessMessage( Message message ) {
            bool denyMessage = false;

            // Licence expiry is checked on each message, so it takes effect without restarting the
            // service.
            if( Core.Facade.ServiceFacade.Instance.LicenseService.IsExpired() ) {
                // A request with no message, properties or target address is refused outright once
                // the licence has expired.
                if( null == message ||
                    null == message.Properties ||
                    null == message.Properties.Via ||
                    message.Properties.Via.Segments.IsNullOrEmpty() ) {
                    denyMessage = true;
                }
                else {
                    // A non-HTTP message has no request property, so it never counts as a GET.
                    var httpRequest = message.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
                    var segments = message.Properties.Via.Segments;

                    var isViaGet = null != httpRequest && httpRequest.Method.ToLower().Equals( "get" );
                    // Uri segments keep their trailing slash, so the resource reads "jobs/" when
                    // more path follows and "jobs" when it ends the path. A path with fewer than
                    // four segments counts as a match here and for isServiceStatus.
                    var isSafeUri = ( segments.GetLength( 0 ) < 4 ||
                        0 == String.Compare( segments[3], "instances", true ) ||
                        0 == String.Compare( segments[3], "instances/", true ) ||
                        0 == String.Compare( segments[3], "jobs", true ) ||
                        0 == String.Compare( segments[3], "jobs/", true ) ||
                        0 == String.Compare( segments[3], "notifications", true ) ||
                        0 == String.Compare( segments[3], "notifications/", true ) ||
                        0 == String.Compare( segments[3], "rules", true ) ||
                        0 == String.Compare( segments[3], "rules/", true )
                    );
                    var isServiceStatus = ( segments.GetLength( 0 ) < 4 ||
                        0 == String.Compare( segments[3], "collector", true ) ||
                        0 == String.Compare( segments[3], "collector/", true )
                    );

                    // With an expired licence, a POST to /a/b/jobs/5 is refused while a GET to it
                    // passes. Any method to /a/b/collector is refused, /a/b/other is allowed, and
                    // /a/b is always refused.
                    denyMessage = isServiceStatus || ( isSafeUri && !isViaGet );
                }
            }

            if( denyMessage ) {
                // The Forbidden status is passed with the exception so the request fails as 403.
                throw new ResourceException( "The license has expired.", System.Net.HttpStatusCode.Forbidden );
            }
        }
    }
}
