using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    /// <summary>
    /// Wrapper class to pass a totals with a list of items
    /// </summary>
    /// <typeparam name="T">a list item type</typeparam>
    [DataContract]
    public class PaginationWrapper<T>
    {
        [DataMember(Name = "page")]        
        public IList<T> Page { get; set; }

        /// <summary>
        /// Total over all matching items, not the size of Page, so the client can work out how many
        /// pages there are.
        /// </summary>
        [DataMember(Name = "totalCount")]        
        public int TotalCount { get; set; }

        [DataMember(Name = "metadata")]
        public StringHashMap<string> Metadata { get; set; }

        /// <summary>
        /// Starts with a total of 0; the caller sets TotalCount once the total is known.
        /// </summary>
        public PaginationWrapper(IList<T> page)
            : this(page, 0)
        {
        }

        /// <summary>
        /// Gives a fresh empty metadata map, so serialized results always carry a metadata object
        /// and never a null one.
        /// </summary>
        public PaginationWrapper(IList<T> page, int totalCount)
        {
            Page = page;
            TotalCount = totalCount;
            Metadata = new StringHashMap<string>();
        }

        /// <summary>
        /// Stores the supplied map as given; passing null here produces a null metadata member.
        /// </summary>
        public PaginationWrapper(IList<T> page, int totalCount, StringHashMap<string> metadata)
        {
            Page = page;
            TotalCount = totalCount;
            Metadata = metadata;
        }
    }
}
