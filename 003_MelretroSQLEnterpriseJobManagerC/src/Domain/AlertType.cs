/*
 * Serializable alert category; Task is fixed at 4, so values 2 and 3 have no member.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public enum AlertType
	{
		[EnumMember]
		Job,
		[EnumMember]
		Instance,
        [EnumMember]
        Task = 4
	}
}
