/*
 * Declares a name-keyed configuration store that accepts any object as a value but returns a
 * string.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.DAO
{
    public interface IProductConfigurationDAO
    {
        string GetProductConfiguration(string name);

        void SetProductConfiguration(string name, object value);
    }
}
