using System.ServiceModel;

namespace Melretro.SQLEnterpriseJobManager.Service.ServiceContracts.v1
{
    /// <summary>
    /// WCF service resource for the product. No operation of it is known.
    /// </summary>
    [ServiceContract]
    public interface IProduct
    {
    }
}
