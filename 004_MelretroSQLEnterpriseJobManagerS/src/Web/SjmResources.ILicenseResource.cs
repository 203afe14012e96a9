using System;
using System.Net;
using Melretro.SQLEnterpriseJobManager.Core.Domain;
using Melretro.SQLEnterpriseJobManager.Core.Facade;
using Melretro.SQLEnterpriseJobManager.Core.Services.Licensing;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ILicenseResource (LicenseService).
    /// </summary>
    public partial class SjmResources
    {
        public LicenseDetails GetLicenseDetails()
        {
            return ToLicenseDetails(ServiceFacade.Instance.LicenseService.CurrentLicense);
        }

        /// <summary>
        /// A key that LicenseService refuses is answered 400 with the reason.
        /// </summary>
        public LicenseDetails SetLicense(string license_key)
        {
            try
            {
                return ToLicenseDetails(ServiceFacade.Instance.LicenseService.AddLicense(license_key));
            }
            catch (ApplicationException ex) when (ex.GetType() == typeof(ApplicationException))
            {
                throw new ResourceException(ex.Message, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>
        /// Summarizes the key without storing it.
        /// </summary>
        public LicenseDetails DecodeLicense(string license_key)
        {
            return ToLicenseDetails(ServiceFacade.Instance.LicenseService.GetLicenseSummary(license_key));
        }

        /// <summary>
        /// LicenseService gives null when the licence can't be read (the error is in its log).
        /// </summary>
        private static LicenseDetails ToLicenseDetails(LicenseSummary summary)
        {
            if (summary == null)
                throw new ResourceException("The license could not be read.", HttpStatusCode.InternalServerError);
            return new LicenseDetails(summary);
        }
    }
}
