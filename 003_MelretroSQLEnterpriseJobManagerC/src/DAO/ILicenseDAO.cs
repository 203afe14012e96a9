/*
 * Declares storage of the License: add by key string, read, and delete by id, plus string reads of
 * the repository, instance and host names.
 */
using Melretro.SQLEnterpriseJobManager.Core.Domain;

namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface ILicenseDAO
    {
        void DeleteLicense(int license_id);

        License GetLicense();

        License AddLicense(string license_key);

        /// <summary>
        /// For getting repository name.
        /// </summary>
        string GetRepositoryName();

        string GetInstanceName();

        string GetHostName();
    }
}
