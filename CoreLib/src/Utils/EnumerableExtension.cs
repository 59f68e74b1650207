/*
 * Extension helpers over sequences: lazy pass-through visitors that run an action on each item as
 * it is yielded, and folds that combine per-item predicate results into one AND or OR value. The
 * ForEach variants defer all work until the result is enumerated, while And, Or and NullOrEmpty
 * enumerate at once.
 */
namespace CoreLib.Utils;

public static class EnumerableExtension
{
    /// <summary>
    /// 遍历集合的 ForEach 方法
    /// </summary>
    /// <param name="source">源集合</param>
    /// <param name="action">委托</param>
    /// <returns>集合</returns>
    public static IEnumerable<TSource> ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource> action)
    {
        // Iterator method: nothing runs until the returned sequence is enumerated, and the action
        // runs again on every re-enumeration.
        foreach (var item in source)
        {
            action(item);
            yield return item;
        }
    }
    
    /// <summary>
    /// 遍历集合的 ForEach 方法
    /// </summary>
    /// <param name="source">源集合</param>
    /// <param name="action">委托</param>
    /// <returns>集合</returns>
    public static IEnumerable<TSource> ForEach<TSource>(this IEnumerable<TSource> source, Action<TSource,int> action)
    {
        // Select supplies the zero-based position, so for items a, b the action sees (a,0) then
        // (b,1), again only when enumerated.
        return source.Select((e, i) =>
        {
            action(e, i);
            return e;
        });
    }
    
    public static IEnumerable<TSource> ForEach2<TSource>(this IList<TSource> source, Action<TSource> action)
    {
        foreach (var item in source)
        {
            action(item);
            yield return item;
        }
    }

    /// <summary>
    /// 验证集合中的所有项是否都满足某个条件
    /// </summary>
    /// <param name="source">数据源</param>
    /// <param name="func">条件序列</param>
    /// <typeparam name="TSource">数据源类型</typeparam>
    /// <returns>如果数据源中的所有项都与条件序列的项匹配则返回true</returns>
    public static bool And<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> func)
    {
        var b = true;
        foreach (var item in source)
        {
            // Once b is false the && skips calling func, but the loop still walks the rest of the
            // source; an empty source returns true.
            b = b && func(item);
        }

        return b;
    }

    /// <summary>
    /// 验证集合是不是全部为true
    /// </summary>
    /// <param name="func">null会被忽略</param>
    public static bool? And<TSource>(this IEnumerable<TSource> source, Func<TSource, bool?> func)
    {
        bool? b = null;
        foreach (var item in source)
        {
            var b1 = func(item);
            if (b1.HasValue)
            {
                // Null results are skipped and the first non-null one seeds b, so results null,
                // true, false give false, while all-null or empty input gives null.
                if (!b.HasValue)
                {
                    b = b1.Value;
                }
                else
                {
                    b = b.Value && b1.Value;
                }
            }
        }

        return b;
    }

    /// <summary>
    /// 验证集合中的任意一项是否满足某个条件
    /// </summary>
    /// <param name="source">数据源</param>
    /// <param name="func">条件序列</param>
    /// <typeparam name="TSource">数据源类型</typeparam>
    /// <returns>只要数据源中存在任意一项与任何条件序列的项匹配则返回true</returns>
    public static bool Or<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> func)
    {
        var b = false;
        foreach (var item in source)
        {
            // After the first true, func is no longer called but enumeration continues; an empty
            // source returns false.
            b = b || func(item);
        }

        return b;
    }

    /// <summary>
    /// 判断序列是否为null或者具有0项
    /// </summary>
    public static bool NullOrEmpty<TSource>(this IEnumerable<TSource> source)
    {
        return source == null || !source.Any();
    }
}
