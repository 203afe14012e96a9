/*
 * Query contract for tag members where the getters enforce a precedence among the three options: a
 * non-empty tag list wins, then a non-zero Top, then IncludeUntagged. Setters store values as
 * given, but anything read back, including by the serializer, reflects that precedence.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.CommonLayer
{
    [DataContract(Namespace = "http://schemas.melretro.com/commonlayer")]
    public class GetTagMembers : IExtensibleDataObject
    {
        [DataMember(Order=1)]
        public List<string> Tags
        {
            get
            {
                return tags;
            }
            set
            {
                tags = value;
            }
        }

        [DataMember(Order = 2)]
        public int Top
        {
            get
            {
                // Example: tags ['a'] with top set to 5 reads as Top 0; a null or empty list lets
                // the stored top through.
                if (tags != null && tags.Count > 0)
                {
                    return 0;
                }
                return top;
            }
            set
            {
                top = value;
            }
        }

        [DataMember(Order = 3)]
        public bool IncludeUntagged
        {
            get
            {
                if (Top != 0 || (tags != null && tags.Count > 0))
                {
                    return false;
                }

                return includeUntagged;
            }
            set
            {
                includeUntagged = value;
            }
        }

        public ExtensionDataObject ExtensionData { get; set; }

        #region fields
        private bool includeUntagged;
        private int top;
        private List<string> tags;
        #endregion
    }
}
