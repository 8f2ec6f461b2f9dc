// Stand-in for Prism.Core's ParametersBase (Prism is not served): the key/value parameters that
// navigation and dialogs hand on.
using System.Collections;
using System.Collections.Generic;

namespace Prism.Common
{
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly List<KeyValuePair<string, object>> entries = new List<KeyValuePair<string, object>>();

        public void Add(string key, object value) => entries.Add(new KeyValuePair<string, object>(key, value));

        /// <summary>The value under the key, or default(T) when the key is missing or holds another type.</summary>
        public T GetValue<T>(string key)
        {
            foreach (var entry in entries)
            {
                if (entry.Key == key && entry.Value is T value)
                {
                    return value;
                }
            }
            return default;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
