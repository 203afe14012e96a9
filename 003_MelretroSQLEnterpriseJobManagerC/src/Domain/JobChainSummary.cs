/*
 * Counts of job chains for a summary view: how many failed, the total, and how many are disabled.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
	[DataContract]
	public class JobChainSummary
	{
		[DataMember(Name = "failed")]
		public int Failed
		{ get; set; }

		[DataMember(Name = "total")]
		public int Total
		{ get; set; }

		[DataMember(Name = "disabledJobChain")]
		public int DisabledJobChain
		{ get; set; }
	}
}
