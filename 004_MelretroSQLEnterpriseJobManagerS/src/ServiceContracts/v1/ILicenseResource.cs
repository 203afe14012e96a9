using Melretro.SQLEnterpriseJobManager.Core.Domain;
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// License resource contract definition
    /// </summary>
    [ServiceContract]
    public interface ILicenseResource
    {
        /// <summary>
        /// Get current license details
        /// </summary>
        /// <returns>currently configured license details</returns>
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/license/GetLicense",
            RequestFormat = WebMessageFormat.Json,
            ResponseFormat = WebMessageFormat.Json)]
        [Description("Get details of the current license.")]
        LicenseDetails GetLicenseDetails();

        /// <summary>
        /// Sets a license
        /// </summary>
        /// <param name="license_key">the license key</param>
        /// <returns>newly configured license details</returns>
        [Description("Set the license.")]
        [OperationContract]
        [WebInvoke(Method = "PUT", UriTemplate = "License/SetLicense/?licenseKey={license_key}",
            BodyStyle = WebMessageBodyStyle.WrappedRequest,
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        LicenseDetails SetLicense(string license_key);

        /// <summary>
        /// Decodes a license key
        /// </summary>
        /// <param name="license_key">the license key</param>
        /// <returns>the license details</returns>
        [Description("Get details of the specified license key.")]
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/license/DecodeLicense?licenseKey={license_key}",
            RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        LicenseDetails DecodeLicense(string license_key);
    }
}
