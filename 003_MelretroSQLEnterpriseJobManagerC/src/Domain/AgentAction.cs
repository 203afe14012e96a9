/*
 * Start, Stop or Restart command, marked as a data contract for serialization.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public enum AgentAction
	{
		[EnumMember]
		Start,
		[EnumMember]
		Stop,
		[EnumMember]
		Restart
	}
}
