using System.Collections;
using System.Collections.Generic;

namespace Melretro.SQLEnterpriseJobManager.Common.Helpers
{
    /// <summary>
    /// Sparse array keyed by int: only assigned indexes are stored, any other index reads as the
    /// default. Enumeration yields stored values only, in ascending index order, so gaps are
    /// skipped rather than filled with the default.
    /// </summary>
    public sealed class SmartArray<T> : IEnumerable<T>
    {
        #region private fields

        private readonly SortedDictionary<int, T> list;
        private readonly T defaultValue;

        #endregion

        #region constructor

        public SmartArray() : this(default(T)) { }

        public SmartArray(T defaultValue)
        {
            list = new SortedDictionary<int, T>();
            this.defaultValue = defaultValue;
        }

        #endregion

        #region public properties

        public T this[int index]
        {
            get
            {
                T v;
                // Reading a missing index never adds it, so lookups do not grow the dictionary;
                // negative indexes behave like any other key.
                if (!list.TryGetValue(index, out v))
                {
                    // return a default value and do not insert new item to the dictionary
                    return defaultValue;
                }

                return v;
            }
            set
            {
                // insert new item to the dictionary or replace existing value
                list[index] = value;
            }
        }
        #endregion

        #region public methods

        public void Remove(int index)
        {
            // this will return false if index did not exist, or true if the item was removed
            list.Remove(index);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return list.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return list.Values.GetEnumerator();
        }
        #endregion

    }
}
