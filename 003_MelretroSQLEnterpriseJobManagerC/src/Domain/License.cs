/*
 * Plain record of a license key, its ID and the UTC time it was added.
 */
using System;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    public class License
    {
        public int ID { get; set; }
        public string Key { get; set; }
        public DateTime DateAddedUtc { get; set; }
    }
}
