using System;
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Service.Web
{
    /// <summary>
    /// The operations of ILicenseResource not implemented yet.
    /// </summary>
    public partial class SjmResources
    {
        public LicenseDetails GetLicenseDetails() { throw new NotImplementedException(); }
        public LicenseDetails SetLicense(string license_key) { throw new NotImplementedException(); }
        public LicenseDetails DecodeLicense(string license_key) { throw new NotImplementedException(); }
    }
}
