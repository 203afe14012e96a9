/*
 * Serializable severity scale in rising order, from OK at zero to Critical.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public enum Severity
	{
		[EnumMember]
		OK,
		[EnumMember]
		Informational,
		[EnumMember]
		Warning,
		[EnumMember]
		Critical
	}
}
