/*
 * Adds dictionary lookups that return a fallback instead of throwing when the key is missing:
 * default(TValue) in one overload, a caller-supplied value in the other.
 */
using System.Collections.Generic;

namespace WombatCommon
{
	public static class CollectionExtensions
	{
		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
		{
			TValue value;
			// A missed lookup leaves value at default(TValue), so it can be returned without
			// checking the result.
			dictionary.TryGetValue(key, out value);
			return value;
		}

		public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
		{
			TValue value;
			if (dictionary.TryGetValue(key, out value))
			{
				return value;
			}

			return defaultValue;
		}
	}
}
