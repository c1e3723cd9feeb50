// Stand-in for Swan (not served here): the dictionary extension the agent calls.
using System.Collections.Generic;

namespace Swan
{
	public static class DictionaryExtensions
	{
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
			=> dictionary.TryGetValue(key, out var value) ? value : defaultValue;
	}
}
