/*
 * Data holder pairing an instance id with a ChangeType value.
 */
namespace Melretro.SQLEnterpriseJobManager.Core.Collector
{
	public class InstanceChange
	{
		public int InstanceId { get; set; }

		public ChangeType ChangeType { get; set; }
	}
}
