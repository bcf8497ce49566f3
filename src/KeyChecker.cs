/*
 * Records the keys seen so far and reports, under a lock, whether a key is new. TryAdd returns
 * true only on the first call for each key and false on every repeat.
 */
using System.Collections.Generic;

namespace Lib.Log
{
    public class KeyChecker<T>
    {
        private readonly Dictionary<T, object> _dic = new Dictionary<T, object>();

        private readonly object _lockObj = new object();

        public bool TryAdd(T key)
        {
            lock (_lockObj)
            {
                if (!_dic.ContainsKey(key))
                {
                    _dic.Add(key, null);
                    return true;
                }

                return false;
            }
        }
    }
}
