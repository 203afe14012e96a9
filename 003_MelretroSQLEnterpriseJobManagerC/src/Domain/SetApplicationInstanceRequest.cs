/*
 * Carries requests that mark instances as managed or ignored, sent together as one serialized
 * list. The list is typed on the base request. The KnownType attributes let the DataContract
 * serializer write and read the two derived kinds inside it, and each element holds an InstanceId
 * plus one flag.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;


namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Collection wrapper for all requests.
    /// </summary>
    [CollectionDataContract(
       Name = "SetApplicationInstanceRequests",
       ItemName="SetApplicationInstanceRequest",
       Namespace = "http://schemas.vendor.example/commonlayer")]
    [KnownType(typeof(SetApplicationInstanceManaged))]
    [KnownType(typeof(SetApplicationInstanceIgnored))]
    public class SetApplicationInstanceRequests : List<SetApplicationInstanceRequest>
    {
        public SetApplicationInstanceRequests() : base() { }

        /// <summary>
        /// Copies the items of the given sequence into the new list; a null sequence throws
        /// ArgumentNullException from List&lt;T&gt;.
        /// </summary>
        public SetApplicationInstanceRequests(IEnumerable<SetApplicationInstanceRequest> setappinstance) : base(setappinstance) { }
    }

    /// <summary>
    /// Parent class for all requests.
    /// </summary>
    [DataContract(Namespace = "http://schemas.vendor.example/commonlayer")]
    public class SetApplicationInstanceRequest
    {
        /// <summary>
        /// The instance to change.
        /// </summary>
        [DataMember(Order = 2)]
        public int InstanceId { get; set; }
    }

	/// <summary>
	/// Request set ignored.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/commonlayer")]
	public class SetApplicationInstanceIgnored : SetApplicationInstanceRequest
	{
		/// <summary>
		/// With EmitDefaultValue true, false is written explicitly instead of being omitted, so a
		/// request that clears the flag still carries it.
		/// </summary>
		[DataMember(Order = 3, EmitDefaultValue = true)]
		public bool IsIgnored { get; set; }
	}

	/// <summary>
	/// Request set managed.
	/// </summary>
	[DataContract(Namespace = "http://schemas.vendor.example/commonlayer")]
	public class SetApplicationInstanceManaged : SetApplicationInstanceRequest
	{
		[DataMember(Order = 3, EmitDefaultValue = true)]
		public bool IsManaged { get; set; }
	}
}
