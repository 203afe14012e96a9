/*
 * One filter value with a key, a value and a display text. StubUtils matches elements against Key
 * alone.
 */
using System.Runtime.Serialization;

namespace Melretro.SQLEnterpriseJobManager.Core.Domain
{
    [DataContract()]
    public class FilterTuple
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }

        [DataMember(Name = "display")]
        public string Display { get; set; }

        public FilterTuple(string key, string value, string display)
        {
            Key = key;
            Value = value;
            Display = display;
        }

        public FilterTuple(string key, string display)
        {
            Key = key;
            // This constructor leaves Value null.
            Display = display;
        }
    }
}
