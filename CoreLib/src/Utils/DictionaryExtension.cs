/*
 * Looks up a key and, when it is absent, returns the value computed by the fallback function
 * without storing it in the dictionary.
 */
using System;
using System.Collections.Generic;

namespace CoreLib.Utils
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// 获取字典值，若不存在，则使用Func补正后然后获取补正值
        /// </summary>
        /// <returns>值</returns>
        public static TResult GetValueWithDefault<TKey, TResult>(this IDictionary<TKey, TResult> source, TKey key, Func<TKey, TResult> func)
        {
            if (source.TryGetValue(key, out var value))
            {
                return value;
            }
            else
            {
                // The fallback receives the missing key.
                return func.Invoke(key);
            }
        }
    }
}
