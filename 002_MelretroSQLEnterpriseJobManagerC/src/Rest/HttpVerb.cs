/*
 * Names four HTTP request methods as GET, POST, PUT and DELETE.
 */
namespace Melretro.SQLEnterpriseJobManager.Common.Rest
{
    public enum HttpVerb { GET, POST, PUT, DELETE }
}
