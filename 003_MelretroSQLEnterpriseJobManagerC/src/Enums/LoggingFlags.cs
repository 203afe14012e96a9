/*
 * Bit flags, combinable with OR, choosing which REST API request and response parts are logged;
 * Default sets none.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.Enums
{
    [Flags]
    public enum LoggingFlags : long
    {
        Default = 0,
        RestAPIRequest = 1,
        RestAPIResponse = 2,
        RestAPIRequestBody = 4,
        RestAPIResponseBody = 8
    }
}
