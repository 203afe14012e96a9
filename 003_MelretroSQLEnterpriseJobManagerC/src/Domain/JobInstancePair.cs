/*
 * Pairs a job id with the id of the instance it belongs to, for serialization.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public class JobInstancePair
	{
		[DataMember(Name = "jobId")]
		public int JobId
		{ get; set; }

		[DataMember(Name = "instanceId")]
		public int InstanceId
		{ get; set; }
	}
}
