/*
 * The outcome of one item action: the item itself, a success flag and an error code, serialized as
 * "item", "success" and "errorCode".
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain 
{
	[DataContract()]
	public class ItemActionResponse<T>
	{
		[DataMember(Name = "item")]
		public T Item { get; set; }
		
		[DataMember(Name = "success")]
		public bool Success { get; set; }
		
		[DataMember(Name = "errorCode")]
		public int ErrorCode { get; set; }
	}
}
