/*
 * Request bodies that name an item action, either applied to a set of targets given as strings
 * (ActionInItems) or with no targets at all (ActionInItem).
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class ActionInItems
    {
        [DataMember(Name = "action")]
        public ItemAction Action { get; set; }

        [DataMember(Name = "targets")]
        public ICollection<string> Targets { get; set; }

        public ActionInItems()
        {
            // The parameterless constructor starts with an empty collection so targets can be
            // added straight away.
            Targets = new Collection<string>();
        }

        public ActionInItems(ItemAction itemAction, ICollection<string> targets)
        {
            Action = itemAction;
            // The given collection is stored as it is, not copied, so later changes by the caller
            // show here; null is accepted.
            Targets = targets;
        }
    }

    [DataContract()]
    public class ActionInItem
    {
        [DataMember(Name = "action")]
        public ItemAction Action { get; set; }

        public ActionInItem() {}

        public ActionInItem(ItemAction action)
        {
            Action = action;
        }
    }
}
