/*
 * One row of a top-instances-by-alert-count widget, pairing an instance name with its alert count.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    using Melretro.SQLEnterpriseJobManager.Core.Enums;
    using Melretro.SQLEnterpriseJobManager.Core.Exceptions;
    using Melretro.SQLEnterpriseJobManager.Core.Extensions;
    using System.Runtime.Serialization;

    [DataContract]
    public class WidgetsTopInstanceByAlertCount
    {
        /// <summary>
        /// DataMember names give camelCase wire names to the lowercase properties.
        /// </summary>
        [DataMember(Name = "instanceName")]
        public string instancename { get; set; }
        [DataMember(Name = "alertCount")]
        public int alertcount { get; set; }
    }
}
